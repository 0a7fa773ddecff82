// The host program for trying DeviceDiscoveryControl: one form that holds the control.
using System;
using System.Windows.Forms;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            form.Text = "Device Discovery";
            DeviceDiscoveryControl.DeviceDiscoveryControl deviceDiscoveryControl = new DeviceDiscoveryControl.DeviceDiscoveryControl();
            deviceDiscoveryControl.Dock = DockStyle.Fill;
            form.Controls.Add(deviceDiscoveryControl);
            Application.Run(form);
        }
    }
}
