/*
 * Drives DeviceDiscoveryControl end to end. Each test starts a StandInDevice and a Host form,
 * pumps the message loop until the control leaves its searching text, and then checks the list,
 * label and browser. Finder callbacks are posted to the WindowsFormsSynchronizationContext set in
 * the constructor, so they reach the control only while WaitFor pumps messages. xUnit builds a new
 * instance for each test, so the constructor sets the filter's registry value back to 1 before
 * every test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using UPNPLib;
using Xunit;

namespace DeviceDiscoveryControl.Tests
{
    /// <summary>
    /// Each test finds the stand-in device's devices through the control and the UPNPLib
    /// replacement on the loopback. The tests share the SSDP group, so this one class runs them one
    /// at a time.
    /// </summary>
    public class DeviceDiscoveryControlTests
    {
        /// <summary>
        /// These are the exact texts of the control's label while a search runs and once devices
        /// are listed. WaitForSearch and the asserts compare against them character for character.
        /// </summary>
        const string SearchingText = "Please be patient. Searching for UPnP devices...";
        const string SelectText = "Select a device from the list on the left to view its user interface.";
        /// <summary>
        /// This is the per-user registry key where the control keeps its filter setting. The tests
        /// write or delete the value here to steer the control.
        /// </summary>
        const string SettingsKey = @"Software\Crestron Electronics Inc.\Toolbox\Plugins\DeviceDiscoveryTool";

        /// <summary>
        /// Fields are friendly name, manufacturer, UDN and presentation path. With the filter on,
        /// the tests expect the first two, whose manufacturer fields differ in case and wording,
        /// but not the third. That gives 2 devices filtered and 3 unfiltered. The second device has
        /// no presentation path, which covers the no-interface case.
        /// </summary>
        static readonly string[] devices =
        {
            "Lobby Touch Panel|Crestron Electronics|uuid:test-lobby-panel|/lobby",
            "Boardroom Control Processor|CRESTRON|uuid:test-boardroom-processor",
            "Hallway Media Player|Another Maker|uuid:test-hallway-player|/hallway",
        };

        public DeviceDiscoveryControlTests()
        {
            // This is installed before any Host exists, so each AsyncFind captures it. Its
            // callbacks are then posted to this thread, where Application.DoEvents in WaitFor runs
            // them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // An earlier test may have set the value to 0 or deleted it, so the filter is turned
            // back on here.
            SetShowOnlyCrestronDevices(1);
        }

        /// <summary>
        /// A form holding the control, as a host program has it.
        /// </summary>
        class Host : IDisposable
        {
            readonly Form form = new Form();
            public readonly DeviceDiscoveryControl Control = new DeviceDiscoveryControl();

            public Host()
            {
                form.Controls.Add(Control);
                form.Show();
            }

            /// <summary>
            /// Parts are found by type rather than by name, through Find.
            /// </summary>
            public ListBox List { get { return Find<ListBox>(Control); } }
            public Label Label { get { return Find<Label>(Control); } }
            public WebBrowser Browser { get { return Find<WebBrowser>(Control); } }
            public Button RefreshButton { get { return Find<Button>(Control); } }
            /// <summary>
            /// Names come from each item's ToString, which is also what the ListBox displays.
            /// </summary>
            public string[] Names { get { return List.Items.Cast<object>().Select(item => item.ToString()).ToArray(); } }

            public void WaitForSearch()
            {
                // The search counts as finished once the label shows anything other than
                // SearchingText.
                WaitFor(() => Label.Text != SearchingText);
            }

            public void Dispose()
            {
                form.Dispose();
            }

            /// <summary>
            /// Searches depth-first and returns the first T in Controls order. If there are two
            /// controls of one type, the earlier one wins, so RefreshButton is simply the first
            /// Button found.
            /// </summary>
            static T Find<T>(Control parent) where T : Control
            {
                foreach (Control child in parent.Controls)
                {
                    T found = child as T ?? Find<T>(child);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls for up to 15 seconds, well beyond the finder's 3-second search window. Each
            // pass pumps messages so posted callbacks can run. The final Assert fails the test if
            // the condition still does not hold, instead of letting it time out silently.
            while (!condition() && waited.Elapsed < TimeSpan.FromSeconds(15))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        static void SetShowOnlyCrestronDevices(int? value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                if (value.HasValue)
                {
                    key.SetValue("ShowOnlyCrestronDevices", value.Value, RegistryValueKind.DWord);
                }
                else
                {
                    // null deletes the value; the false argument stops DeleteValue from throwing
                    // when the value is already absent.
                    key.DeleteValue("ShowOnlyCrestronDevices", false);
                }
            }
        }

        static void AssertSearchStarted(Host host)
        {
            // This runs before any message is pumped, so no callback has reached the control yet.
            // The list must therefore still be empty and disabled.
            Assert.Empty(host.List.Items);
            Assert.False(host.List.Enabled);
            Assert.Equal(SearchingText, host.Label.Text);
        }

        [Fact]
        public void OpeningSearchesAndListsTheFilteredDevicesByFriendlyName()
        {
            // The StandInDevice is created first so its devices can answer the search that opening
            // the Host starts. The using order also disposes the Host before the devices send
            // their goodbyes.
            using (new StandInDevice.StandInDevice(devices))
            using (Host host = new Host())
            {
                AssertSearchStarted(host);
                host.WaitForSearch();
                // The Hallway device is filtered out by manufacturer, leaving the other two in the
                // order the StandInDevice answers.
                Assert.Equal(new[] { "Lobby Touch Panel", "Boardroom Control Processor" }, host.Names);
                Assert.True(host.List.Enabled);
                Assert.Equal(SelectText, host.Label.Text);
            }
        }

        [Fact]
        public void RegistryValueAndPropertySetTheFilter()
        {
            using (new StandInDevice.StandInDevice(devices))
            {
                // 0 turns the filter off, so all 3 devices appear.
                SetShowOnlyCrestronDevices(0);
                using (Host host = new Host())
                {
                    host.WaitForSearch();
                    Assert.Equal(3, host.List.Items.Count);
                }

                // With the value deleted, opening a Host writes 1 back as a DWORD and the property
                // reads true. So the filter defaults to on, and that default is stored.
                SetShowOnlyCrestronDevices(null);
                using (Host host = new Host())
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    Assert.Equal(1, key.GetValue("ShowOnlyCrestronDevices"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("ShowOnlyCrestronDevices"));
                    Assert.True(host.Control.ShowOnlyCrestronDevices);

                    // The property turns the filter off for the next search, which
                    // SearchForDevices then starts.
                    host.Control.ShowOnlyCrestronDevices = false;
                    host.Control.SearchForDevices();
                    host.WaitForSearch();
                    Assert.Equal(3, host.List.Items.Count);
                }
            }
        }

        [Fact]
        public void NothingFoundSaysSoInADisabledList()
        {
            // No StandInDevice is running yet, so the search ends empty.
            using (Host host = new Host())
            {
                host.WaitForSearch();
                Assert.Equal(new[] { "No devices found." }, host.Names);
                Assert.False(host.List.Enabled);
                Assert.Equal("Press the F5 key or click the Refresh button to try again.", host.Label.Text);

                using (StandInDevice.StandInDevice standIn = new StandInDevice.StandInDevice(devices))
                {
                    // The StandInDevice constructor announces all three devices. The find's NOTIFY
                    // listener stays open after the search, and with the filter on it adds the two
                    // matching devices below the placeholder: 1 + 2 = 3 items.
                    WaitFor(() => host.List.Items.Count == 3);
                    standIn.SayGoodbye("uuid:test-lobby-panel");
                    WaitFor(() => host.List.Items.Count == 2);
                    // The goodbye removes only the device with that UDN; the placeholder stays
                    // first.
                    Assert.Equal(new[] { "No devices found.", "Boardroom Control Processor" }, host.Names);
                }
            }
        }

        [Fact]
        public void SelectingShowsThePresentationPageOrSaysThereIsNone()
        {
            using (new StandInDevice.StandInDevice(devices))
            using (Host host = new Host())
            {
                host.WaitForSearch();
                // Index 0 is the Lobby device, which has a presentation path, so the browser shows
                // and the label hides.
                host.List.SelectedIndex = 0;
                Assert.True(host.Browser.Visible);
                Assert.False(host.Label.Visible);
                object item = host.List.SelectedItem;
                // The device is read by reflection from the Device property on the item's runtime
                // type. The description gives /lobby, and the finder resolves it against the
                // description's location, producing an absolute loopback URL on the
                // StandInDevice's random port.
                IUPnPDevice device = (IUPnPDevice)item.GetType().GetProperty("Device").GetValue(item);
                Assert.Matches(@"^http://127\.0\.0\.1:\d+/lobby$", device.PresentationURL);

                // Index 1 is the Boardroom device, which has no presentation path.
                host.List.SelectedIndex = 1;
                Assert.False(host.Browser.Visible);
                Assert.True(host.Label.Visible);
                Assert.Equal("Device Has No User Interface", host.Label.Text);

                // Clearing the selection brings the select prompt back.
                host.List.SelectedIndex = -1;
                Assert.Equal(SelectText, host.Label.Text);
            }
        }

        [Fact]
        public void ADeviceSayingGoodbyeLeavesTheList()
        {
            using (StandInDevice.StandInDevice standIn = new StandInDevice.StandInDevice(devices))
            using (Host host = new Host())
            {
                host.WaitForSearch();
                // The device about to leave is selected first, so this covers removing the
                // selected item: the list drops to 1 and the label returns to the select prompt.
                host.List.SelectedIndex = 0;
                standIn.SayGoodbye("uuid:test-lobby-panel");
                WaitFor(() => host.List.Items.Count == 1);
                Assert.Equal(new[] { "Boardroom Control Processor" }, host.Names);
                Assert.True(host.Label.Visible);
                Assert.Equal(SelectText, host.Label.Text);
            }
        }

        [Fact]
        public void ADeviceAnnouncedAgainStandsOnceAtTheEnd()
        {
            using (StandInDevice.StandInDevice standIn = new StandInDevice.StandInDevice(devices))
            using (Host host = new Host())
            {
                host.WaitForSearch();
                // A repeated ssdp:alive for a listed device moves it to the end instead of adding
                // it twice, so [Lobby, Boardroom] becomes [Boardroom, Lobby].
                standIn.Announce("uuid:test-lobby-panel");
                WaitFor(() => host.List.Items[0].ToString() == "Boardroom Control Processor");
                Assert.Equal(new[] { "Boardroom Control Processor", "Lobby Touch Panel" }, host.Names);

                // This repeats the check with the announced device selected, turning the list back
                // into [Lobby, Boardroom].
                host.List.SelectedIndex = 0;
                standIn.Announce("uuid:test-boardroom-processor");
                WaitFor(() => host.List.Items[0].ToString() == "Lobby Touch Panel");
                Assert.Equal(new[] { "Lobby Touch Panel", "Boardroom Control Processor" }, host.Names);
            }
        }

        [Fact]
        public void RefreshButtonAndF5SearchAgainButShiftF5DoesNot()
        {
            using (new StandInDevice.StandInDevice(devices))
            using (Host host = new Host())
            {
                host.WaitForSearch();
                // A refresh after a finished search lists the same 2 filtered devices again, not
                // 4.
                host.RefreshButton.PerformClick();
                AssertSearchStarted(host);
                host.WaitForSearch();
                Assert.Equal(2, host.List.Items.Count);

                // ProcessCmdKey is protected, so it is called by reflection. Control passes keys
                // it does not handle up to its parent, which lets the control see an F5 pressed
                // inside the list.
                MethodInfo processCmdKey = typeof(Control).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
                // 0x100 is WM_KEYDOWN.
                Message keyDown = Message.Create(host.List.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);
                // true means some control in the chain handled the key.
                Assert.True((bool)processCmdKey.Invoke(host.List, new object[] { keyDown, Keys.F5 }));
                AssertSearchStarted(host);
                host.WaitForSearch();
                Assert.Equal(2, host.List.Items.Count);

                // Shift+F5 must not start a search. A new search would empty and disable the list
                // at once, so it staying enabled with 2 items shows none began.
                processCmdKey.Invoke(host.List, new object[] { keyDown, Keys.Shift | Keys.F5 });
                Assert.Equal(2, host.List.Items.Count);
                Assert.True(host.List.Enabled);
            }
        }
    }
}
