// Stand-in for the Windows UPnP library (UPNPLib), which can't be had here: only the device members
// that DeviceDiscoveryControl calls, read from a real device description.
using System;
using System.Xml;

namespace UPNPLib
{
    public interface IUPnPDevice
    {
        string FriendlyName { get; }
        string ManufacturerName { get; }
        string UniqueDeviceName { get; }
        string PresentationURL { get; }
    }

    public interface UPnPDevice : IUPnPDevice
    {
    }

    internal class UPnPDeviceClass : UPnPDevice
    {
        static readonly object fetching = new object();

        public string FriendlyName { get; private set; }
        public string ManufacturerName { get; private set; }
        public string UniqueDeviceName { get; private set; }
        public string PresentationURL { get; private set; }

        /// <summary>
        /// Fetches the description at location and reads its root device. A relative presentation
        /// URL is made absolute against URLBase, or the location when there is none. Fetches run one at
        /// a time: Mono's web client stalls for seconds when many threads wait on it at once.
        /// </summary>
        internal static UPnPDeviceClass Read(string location)
        {
            XmlDocument description = new XmlDocument();
            lock (fetching)
            {
                description.Load(location);
            }
            XmlElement root = description.DocumentElement;
            XmlElement device = root["device"];
            Uri baseUri = new Uri(root["URLBase"] != null ? root["URLBase"].InnerText : location);
            UPnPDeviceClass result = new UPnPDeviceClass();
            result.FriendlyName = device["friendlyName"].InnerText;
            result.ManufacturerName = device["manufacturer"].InnerText;
            result.UniqueDeviceName = device["UDN"].InnerText;
            if (device["presentationURL"] != null)
            {
                result.PresentationURL = new Uri(baseUri, device["presentationURL"].InnerText).AbsoluteUri;
            }
            return result;
        }
    }
}
