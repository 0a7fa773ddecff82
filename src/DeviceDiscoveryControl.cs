/*
 * Lists UPnP root devices found on the network and, when one with a presentation URL is selected,
 * loads that page in an embedded web browser. The constructor builds the layout, reads the filter
 * flag from the registry and, outside the designer, hands a COM callback object to the device
 * finder and starts a search. The finder then reports each added or removed device, and signals
 * once when the search completes; these callbacks edit the list box. Selection changes decide
 * whether the browser or an instruction label fills the right panel. F5 and the Refresh button
 * both restart the search, and findId carries the active find between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UPNPLib;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace DeviceDiscoveryControl
{
    public partial class DeviceDiscoveryControl : UserControl
    {
        /// <summary>
        /// Defaults to true; LoadSettings in the constructor may overwrite it from the registry,
        /// and DeviceAdded reads it per reported device, so a change only affects devices reported
        /// afterwards.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowOnlyCrestronDevices
        {
            get { return showOnlyCrestronDevices; }
            set { showOnlyCrestronDevices = value; }
        }
        private bool showOnlyCrestronDevices = true;
        #region UPnP Devices and Services

        UPnPDeviceFinder deviceFinder;
        /// <summary>
        /// A struct, so the finder receives a boxed copy of it when it is passed to
        /// CreateAsyncFind.
        /// </summary>
        DeviceFinderCallbackObject deviceFinderCallback;
        /// <summary>
        /// Handle of the current asynchronous find; zero means none has been created, which
        /// SearchForDevices and Dispose check before cancelling.
        /// </summary>
        int findId;

        /// <summary>
        /// Declares the finder's callback interface by its COM GUID so a managed object can be
        /// passed to CreateAsyncFind; PreserveSig makes each method return its HRESULT directly.
        /// </summary>
        [ComImport]
        [Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        internal interface IUPnPDeviceFinderCallback
        {
            [PreserveSig]
            int DeviceAdded([In] Int32 findData, [In] IUPnPDevice device);

            [PreserveSig]
            int DeviceRemoved([In] Int32 findData, [In, MarshalAs(UnmanagedType.BStr)] string udn);
           
            [PreserveSig]
            int SearchComplete([In] Int32 findData);
        };

        /// <summary>
        /// Turns the COM callback methods into managed events; each method forwards its argument,
        /// drops findData, and returns 0 (S_OK), so the handlers cannot tell which find raised
        /// them.
        /// </summary>
        struct DeviceFinderCallbackObject : IUPnPDeviceFinderCallback
        {
            public delegate void DeviceAddedHandler(UPnPDevice device);
            public delegate void DeviceRemovedHandler(string udn);
            public delegate void SearchCompletedHandler();

            public event DeviceAddedHandler DeviceAdded;
            public event SearchCompletedHandler SearchCompleted;
            public event DeviceRemovedHandler DeviceRemoved;

            int IUPnPDeviceFinderCallback.DeviceAdded(int findData, IUPnPDevice device)
            {
                // The interface reference is cast to the library's device class that the handler
                // delegate expects.
                DeviceAdded((UPnPDevice)device);
                return 0;
            }

            int IUPnPDeviceFinderCallback.DeviceRemoved(int findData, string udn)
            {
                DeviceRemoved(udn);
                return 0;
            }

            int IUPnPDeviceFinderCallback.SearchComplete(int findData)
            {
                SearchCompleted();
                return 0;
            }
        }

        #endregion

        #region Controls

        private Label noBrowserInstructions;
        private SplitContainer splitContainer1;
        private ListBox discoveredDevicesListBox;
        private WebBrowser upnpPresentationBrowser;
        private Button m_btnRefresh;
        /// <summary>
        /// Wraps a device so the list box shows its friendly name through ToString while the
        /// selection handler can still reach the device itself.
        /// </summary>
        struct DeviceItem
        {
            UPnPDevice m_device;

            public UPnPDevice Device
            {
                get { return m_device; }
            }

            public DeviceItem(UPnPDevice device)
            {
                m_device = device;
            }
            public override string ToString()
            {
                return m_device.FriendlyName;
            }
        }

        #endregion
        
        public DeviceDiscoveryControl()
        {
            InitializeComponent();
            LoadSettings();
            // The browser starts hidden; the label built below is docked to fill the same panel,
            // and the two are toggled so that only one is visible.
            upnpPresentationBrowser.Visible = false;
            noBrowserInstructions = new Label();
            noBrowserInstructions.Visible = false;
            noBrowserInstructions.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            noBrowserInstructions.Dock = DockStyle.Fill;
            splitContainer1.Panel2.Controls.Add(noBrowserInstructions);

            // In the designer no finder is created and no search starts, so deviceFinder stays
            // null there.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                this.discoveredDevicesListBox.SelectedIndexChanged += new EventHandler(upnpDevicesListBox_SelectedIndexChanged);

                deviceFinder = new UPnPDeviceFinderClass();
                deviceFinderCallback = new DeviceFinderCallbackObject();

                // Handlers must be attached before SearchForDevices passes the struct to the
                // finder, because the boxed copy the finder holds would not see handlers added to
                // this field later.
                deviceFinderCallback.DeviceAdded += new DeviceFinderCallbackObject.DeviceAddedHandler(deviceFinderCallback_DeviceAdded);
                deviceFinderCallback.DeviceRemoved += new DeviceFinderCallbackObject.DeviceRemovedHandler(deviceFinderCallback_DeviceRemoved);
                deviceFinderCallback.SearchCompleted += new DeviceFinderCallbackObject.SearchCompletedHandler(deviceFinderCallback_SearchCompleted);

                SearchForDevices();
            }
        }

        /// <summary>
        /// The "No devices found." string item fails the cast and is treated like no selection, as is
        /// a null SelectedItem, which fails the unboxing when the selected item leaves the list.
        /// </summary>
        private void upnpDevicesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UPnPDevice upnpDevice = null;
            try { upnpDevice = ((DeviceItem)discoveredDevicesListBox.SelectedItem).Device; }
            catch (InvalidCastException) { }
            catch (NullReferenceException) { }
            if (upnpDevice != null)
            {
                // A null or empty presentation URL takes the no-interface branch instead.
                if (upnpDevice.PresentationURL != null && upnpDevice.PresentationURL.Length > 0)
                {
                    // A loading message is written into the current document so the previous page
                    // is not left showing while Navigate fetches the new one; before the first
                    // navigation Document may be null, and the write is skipped.
                    HtmlDocument doc = upnpPresentationBrowser.Document;
                    if (doc != null)
                    {
                        string html = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" \"http://www.w3.org/TR/html4/strict.dtd\">"
                            + "<html><head><style type=\"text/css\">body { background-color: lightgrey; }"
                            + "p { color: black; font-family: \"helvetica\", \"arial\", \"sans-serif\"; font-weight: 700; font-size: 1em; }"
                            + "</style><title>Loading Device Presentation Page</title></head><body><p>Please wait while the device&rsquo;s web page loads...</p></body></html>";
                        doc.Write(html);
                    }
                    noBrowserInstructions.Visible = false;
                    upnpPresentationBrowser.Visible = true;
                    // Making the browser the active control sends keyboard input to the page.
                    splitContainer1.Panel2.GetContainerControl().ActiveControl = upnpPresentationBrowser;
                    upnpPresentationBrowser.Navigate(upnpDevice.PresentationURL);
                }
                else
                {
                    upnpPresentationBrowser.Visible = false;
                    noBrowserInstructions.Text = "Device Has No User Interface";
                    noBrowserInstructions.Visible = true;
                    splitContainer1.Panel2.GetContainerControl().ActiveControl = noBrowserInstructions;
                }
            }
            else
            {
                upnpPresentationBrowser.Visible = false;
                noBrowserInstructions.Text = "Select a device from the list on the left to view its user interface.";
                noBrowserInstructions.Visible = true;
            }
        }

        /// <summary>
        /// Clears the list and disables it until SearchComplete fires. "upnp:rootdevice" matches
        /// root devices only, and each call cancels the previous find and starts a new asynchronous
        /// one.
        /// </summary>
        public void SearchForDevices()
        {
            upnpPresentationBrowser.Visible = false;
            noBrowserInstructions.Text = "Please be patient. Searching for UPnP devices...";
            noBrowserInstructions.Visible = true;
            splitContainer1.Panel2.GetContainerControl().ActiveControl = noBrowserInstructions;
            discoveredDevicesListBox.Items.Clear();

            // Cancelling the prior find stops its callbacks from adding devices to the list that
            // was just cleared.
            if (findId != 0)
            {
                deviceFinder.CancelAsyncFind(findId);
            }
            findId = deviceFinder.CreateAsyncFind("upnp:rootdevice", 0, deviceFinderCallback);
            deviceFinder.StartAsyncFind(findId);
            // The list stays disabled until SearchCompleted finds at least one device.
            discoveredDevicesListBox.Enabled = false;
        }

        /// <summary>
        /// Runs once per find: with an empty list it adds a placeholder and leaves the list
        /// disabled; otherwise it enables selection and shows the select prompt.
        /// </summary>
        void deviceFinderCallback_SearchCompleted()
        {
            noBrowserInstructions.Text = "";
            noBrowserInstructions.Visible = true;
            upnpPresentationBrowser.Visible = false;
            splitContainer1.Panel2.GetContainerControl().ActiveControl = noBrowserInstructions;
            if (discoveredDevicesListBox.Items.Count == 0)
            {
                discoveredDevicesListBox.Items.Clear();
                // The placeholder is a plain string, so OfType<DeviceItem> in the add and remove
                // handlers skips it and the selection handler treats it as no selection.
                discoveredDevicesListBox.Items.Add("No devices found.");
                noBrowserInstructions.Text = "Press the F5 key or click the Refresh button to try again.";
            }
            else
            {
                noBrowserInstructions.Text = "Select a device from the list on the left to view its user interface.";
                discoveredDevicesListBox.Enabled = true;
            }
        }

        void deviceFinderCallback_DeviceAdded(UPnPDevice device)
        {
            // With the filter on, a device is listed only if its manufacturer name starts with the
            // fixed prefix, ignoring case, so an all-lower-case name still matches.
            if (!showOnlyCrestronDevices || device.ManufacturerName.StartsWith("Crestron", StringComparison.InvariantCultureIgnoreCase))
            {
                // A device reported again under the same UniqueDeviceName replaces its earlier
                // entry, which moves it to the end of the list.
                foreach (DeviceItem deviceItem in discoveredDevicesListBox.Items.OfType<DeviceItem>())
                {
                    if (deviceItem.Device.UniqueDeviceName == device.UniqueDeviceName)
                    {
                        discoveredDevicesListBox.Items.Remove(deviceItem);
                        // Breaking right after Remove stops the foreach from continuing over the
                        // changed collection.
                        break;
                    }
                }
                discoveredDevicesListBox.Items.Add(new DeviceItem(device));
            }
        }

        void deviceFinderCallback_DeviceRemoved(string udn)
        {
            // Removes at most one entry whose name matches; an unknown udn leaves the list
            // unchanged.
            foreach (DeviceItem deviceItem in discoveredDevicesListBox.Items.OfType<DeviceItem>())
            {
                if (deviceItem.Device.UniqueDeviceName == udn)
                {
                    discoveredDevicesListBox.Items.Remove(deviceItem);
                    break;
                }
            }
        }
        
        /// <summary>
        /// F5 restarts the search and returns true so the key goes no further; every other key gets
        /// the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            bool handled = false;
            switch (keyData)
            {
                case Keys.F5:
                    SearchForDevices();
                    handled = true;
                    break;
                default:
                    handled = base.ProcessCmdKey(ref msg, keyData);
                    break;
            }
            return handled;
        }

        private void DeviceDiscoveryControl_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Opens the per-user key for writing, creating it if absent. A stored integer of 1 sets
        /// the flag true and any other integer sets it false (0 gives false). When the value is
        /// missing, the current flag, true by default, is written back as 1 or 0 so later runs read
        /// it.
        /// </summary>
        public void LoadSettings()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Crestron Electronics Inc.\Toolbox\Plugins\DeviceDiscoveryTool", true);
            if (key == null)
            {
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Crestron Electronics Inc.\Toolbox\Plugins\DeviceDiscoveryTool", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            object showOnlyCrestronDevicesValue = key.GetValue("ShowOnlyCrestronDevices");
            if (showOnlyCrestronDevicesValue != null)
            {
                showOnlyCrestronDevices = (int)showOnlyCrestronDevicesValue == 1;
            }
            else
            {
                key.SetValue("ShowOnlyCrestronDevices", showOnlyCrestronDevices ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            key.Close();
        }

        /// <summary>
        /// Same restart as pressing F5.
        /// </summary>
        private void m_btnRefresh_Click(object sender, EventArgs e)
        {
            SearchForDevices();
        }
    }
}
