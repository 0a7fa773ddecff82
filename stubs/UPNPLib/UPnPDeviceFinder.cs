// Stand-in for the Windows UPnP library (UPNPLib), which can't be had here: the device finder, with
// only the members that DeviceDiscoveryControl calls. It searches for real, with SSDP on one local
// interface, the UPNP_INTERFACE setting (an IPv4 address of this machine; 127.0.0.1 when unset).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UPNPLib
{
    /// <summary>
    /// Runs each find as an AsyncFind kept under its number. StartAsyncFind sends one M-SEARCH and
    /// collects answers for three seconds before SearchComplete. Meanwhile a listener turns
    /// matching NOTIFY messages into DeviceAdded and DeviceRemoved until CancelAsyncFind closes it.
    /// Callbacks are made by reflection and posted to the creating thread's SynchronizationContext.
    /// </summary>
    public interface UPnPDeviceFinder
    {
        int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback);
        void StartAsyncFind(int lFindData);
        void CancelAsyncFind(int lFindData);
    }

    public class UPnPDeviceFinderClass : UPnPDeviceFinder
    {
        static readonly IPEndPoint ssdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        static readonly Guid callbackGuid = new Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C");

        readonly Dictionary<int, AsyncFind> finds = new Dictionary<int, AsyncFind>();

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            int findData = finds.Count + 1;
            finds[findData] = new AsyncFind(findData, bstrTypeURI, punkDeviceFinderCallback);
            return findData;
        }

        public void StartAsyncFind(int lFindData)
        {
            finds[lFindData].Start();
        }

        public void CancelAsyncFind(int lFindData)
        {
            finds[lFindData].Cancel();
        }

        /// <summary>
        /// One find: a search that ends in SearchComplete, and a listener for NOTIFY messages of its
        /// type until the find is cancelled, after which it calls back no more. Callbacks go through
        /// the callback's interface, found by its Guid as COM does, on the SynchronizationContext of
        /// the thread that created the find.
        /// </summary>
        class AsyncFind
        {
            readonly int findData;
            readonly string typeUri;
            readonly object callback;
            readonly Type callbackInterface;
            readonly SynchronizationContext context = SynchronizationContext.Current;
            readonly IPAddress localInterface = IPAddress.Parse(Environment.GetEnvironmentVariable("UPNP_INTERFACE") ?? "127.0.0.1");
            Socket listener;
            volatile bool cancelled;

            public AsyncFind(int findData, string typeUri, object callback)
            {
                this.findData = findData;
                this.typeUri = typeUri;
                this.callback = callback;
                callbackInterface = Array.Find(callback.GetType().GetInterfaces(), type => type.GUID == callbackGuid);
            }

            public void Start()
            {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(IPAddress.Any, ssdpGroup.Port));
                // Joins on one interface only, whereas the Windows UPnP finder searches on every
                // network adapter.
                listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ssdpGroup.Address, localInterface));
                new Thread(Listen) { IsBackground = true }.Start();

                Socket searcher = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                searcher.Bind(new IPEndPoint(localInterface, 0));
                searcher.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localInterface.GetAddressBytes());
                searcher.SendTo(Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + typeUri + "\r\n\r\n"), ssdpGroup);
                new Thread(() => Search(searcher)) { IsBackground = true }.Start();
            }

            void Search(Socket searcher)
            {
                List<string> answered = new List<string>();
                DateTime end = DateTime.UtcNow.AddSeconds(3);
                for (TimeSpan left; (left = end - DateTime.UtcNow) > TimeSpan.Zero; )
                {
                    if (searcher.Poll((int)left.TotalMilliseconds * 1000, SelectMode.SelectRead))
                    {
                        string answer = Receive(searcher);
                        string usn = Header(answer, "USN");
                        if (!answered.Contains(usn))
                        {
                            answered.Add(usn);
                            AddDevice(Header(answer, "LOCATION"));
                        }
                    }
                }
                searcher.Close();
                Call("SearchComplete", findData);
            }

            public void Cancel()
            {
                cancelled = true;
                listener.Close();
            }

            void Listen()
            {
                try
                {
                    while (true)
                    {
                        string message = Receive(listener);
                        if (message.StartsWith("NOTIFY ") && Header(message, "NT") == typeUri)
                        {
                            if (Header(message, "NTS") == "ssdp:alive")
                            {
                                AddDevice(Header(message, "LOCATION"));
                            }
                            else if (Header(message, "NTS") == "ssdp:byebye")
                            {
                                Call("DeviceRemoved", findData, Header(message, "USN").Split(new[] { "::" }, StringSplitOptions.None)[0]);
                            }
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }

            /// <summary>
            /// A device whose description can't be fetched or read is passed over.
            /// </summary>
            void AddDevice(string location)
            {
                try
                {
                    Call("DeviceAdded", findData, UPnPDeviceClass.Read(location));
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// An exception thrown inside the callback is a failed result, which the finder ignores.
            /// </summary>
            void Call(string method, params object[] args)
            {
                SendOrPostCallback call = delegate
                {
                    if (cancelled)
                    {
                        return;
                    }
                    try
                    {
                        callbackInterface.GetMethod(method).Invoke(callback, args);
                    }
                    catch (TargetInvocationException)
                    {
                    }
                };
                if (context != null)
                {
                    context.Post(call, null);
                }
                else
                {
                    call(null);
                }
            }

            static string Receive(Socket socket)
            {
                byte[] buffer = new byte[8192];
                return Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
            }

            static string Header(string message, string name)
            {
                return Regex.Match(message, "^" + name + @":[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
            }
        }
    }
}
