// A stand-in UPnP device to find, for trying and testing DeviceDiscoveryControl: it serves each
// device's description and a plain presentation page over HTTP on 127.0.0.1, and speaks SSDP on the
// UPNP_INTERFACE setting (an IPv4 address of this machine; 127.0.0.1 when unset).
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandInDevice
{
    /// <summary>
    /// Plays a set of UPnP root devices. The constructor serves each description and presentation
    /// page over HTTP on a free loopback port, joins the SSDP group, and announces every device;
    /// Dispose sends goodbyes before closing.
    /// </summary>
    public class StandInDevice : IDisposable
    {
        static readonly IPEndPoint ssdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        readonly string[][] devices;
        readonly HttpListener http = new HttpListener();
        readonly Socket ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly Uri baseUri;

        /// <summary>
        /// Each device is "friendly name|manufacturer|UDN|presentation URL", the URL left out where
        /// the device has none. Every device is announced once the stand-in serves.
        /// </summary>
        public StandInDevice(params string[] devices)
        {
            this.devices = Array.ConvertAll(devices, device => device.Split('|'));
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            baseUri = new Uri("http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port + "/");
            freePort.Stop();
            http.Prefixes.Add(baseUri.AbsoluteUri);
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            IPAddress localInterface = IPAddress.Parse(Environment.GetEnvironmentVariable("UPNP_INTERFACE") ?? "127.0.0.1");
            ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Bind(new IPEndPoint(IPAddress.Any, ssdpGroup.Port));
            ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ssdpGroup.Address, localInterface));
            ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localInterface.GetAddressBytes());
            new Thread(Answer) { IsBackground = true }.Start();
            foreach (string[] device in this.devices)
            {
                Notify(device, "ssdp:alive");
            }
        }

        public void Announce(string udn)
        {
            Notify(Array.Find(devices, device => device[2] == udn), "ssdp:alive");
        }

        public void SayGoodbye(string udn)
        {
            Notify(Array.Find(devices, device => device[2] == udn), "ssdp:byebye");
        }

        public void Dispose()
        {
            foreach (string[] device in devices)
            {
                Notify(device, "ssdp:byebye");
            }
            ssdp.Close();
            http.Close();
        }

        string Location(string[] device)
        {
            return baseUri.AbsoluteUri + Array.IndexOf(devices, device) + ".xml";
        }

        void Notify(string[] device, string subtype)
        {
            // A real root device sends alive and byebye notices for upnp:rootdevice, its UDN and
            // its device type. This one sends only the upnp:rootdevice notice.
            ssdp.SendTo(Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + Location(device)
                + "\r\nNT: upnp:rootdevice\r\nNTS: " + subtype + "\r\nUSN: " + device[2] + "::upnp:rootdevice\r\n\r\n"), ssdpGroup);
        }

        /// <summary>
        /// Answers an M-SEARCH for ssdp:all, upnp:rootdevice or one device's UDN.
        /// </summary>
        void Answer()
        {
            byte[] buffer = new byte[8192];
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    string message = Encoding.ASCII.GetString(buffer, 0, ssdp.ReceiveFrom(buffer, ref sender));
                    string searchTarget = Regex.Match(message, @"^ST:[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
                    foreach (string[] device in devices)
                    {
                        bool byUdn = searchTarget == device[2];
                        if (message.StartsWith("M-SEARCH ") && (byUdn || searchTarget == "ssdp:all" || searchTarget == "upnp:rootdevice"))
                        {
                            // Replies at once, whereas under UPnP a device waits a random delay of
                            // up to the search's MX seconds.
                            ssdp.SendTo(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + Location(device)
                                + "\r\nST: " + (byUdn ? device[2] : "upnp:rootdevice") + "\r\nUSN: " + device[2] + (byUdn ? "" : "::upnp:rootdevice") + "\r\n\r\n"), sender);
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = http.GetContext();
                    string body = null;
                    foreach (string[] device in devices)
                    {
                        string[] fields = Array.ConvertAll(device, SecurityElement.Escape);
                        if (context.Request.Url.AbsoluteUri == Location(device))
                        {
                            body = "<?xml version=\"1.0\"?>\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n<specVersion><major>1</major><minor>0</minor></specVersion>\n<device>\n"
                                + "<deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>\n<friendlyName>" + fields[0] + "</friendlyName>\n<manufacturer>" + fields[1]
                                + "</manufacturer>\n<modelName>Stand-in Device</modelName>\n<UDN>" + fields[2] + "</UDN>\n"
                                + (device.Length > 3 ? "<presentationURL>" + fields[3] + "</presentationURL>\n" : "") + "</device>\n</root>\n";
                        }
                        else if (device.Length > 3 && context.Request.Url == new Uri(baseUri, device[3]))
                        {
                            body = "<html><head><title>" + fields[0] + "</title></head><body><p>" + fields[0] + "</p></body></html>";
                        }
                    }
                    context.Response.StatusCode = body == null ? 404 : 200;
                    byte[] content = Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
            }
        }

        static void Main(string[] args)
        {
            using (new StandInDevice(args))
            {
                Console.WriteLine("Serving " + args.Length + " devices on 127.0.0.1. Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
