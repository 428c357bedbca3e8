// Stand-in for the Windows Runtime's Windows.Networking (HostName) and Windows.Networking.Connectivity
// (NetworkInformation, ConnectionProfile, NetworkAdapter), read from System.Net.NetworkInformation and Dns: one
// profile an interface that is up, the machine's DNS name as the DomainName host name, and one host name an address.
// The environment variable UWP_NETWORK_ADAPTER, when set, names the one interface the host sees (e.g. lo).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NI = System.Net.NetworkInformation;

namespace Windows.Networking
{
    public enum HostNameType
    {
        DomainName,
        Ipv4,
        Ipv6,
        Bluetooth
    }

    public class HostName
    {
        public HostName(string _hostName)
        {
            CanonicalName = DisplayName = _hostName;
            Type = IPAddress.TryParse(_hostName, out IPAddress address)
                ? (address.AddressFamily == AddressFamily.InterNetwork ? HostNameType.Ipv4 : HostNameType.Ipv6)
                : HostNameType.DomainName;
        }

        internal HostName(IPAddress _address, Connectivity.NetworkAdapter _adapter) : this(_address.ToString())
        {
            IPInformation = new Connectivity.IPInformation(_adapter);
        }

        public string CanonicalName { get; }

        public string DisplayName { get; }

        public HostNameType Type { get; }

        public Connectivity.IPInformation IPInformation { get; }
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None,
        LocalAccess,
        ConstrainedInternetAccess,
        InternetAccess
    }

    public class IPInformation
    {
        internal IPInformation(NetworkAdapter _adapter)
        {
            NetworkAdapter = _adapter;
        }

        public NetworkAdapter NetworkAdapter { get; }
    }

    public class NetworkAdapter
    {
        internal NetworkAdapter(NI.NetworkInterface _interface)
        {
            Interface = _interface;
            // the adapter's id is a Guid on the host; here it is made from the interface's name
            NetworkAdapterId = new Guid(global::System.Security.Cryptography.MD5.Create().ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(_interface.Name)));
        }

        internal NI.NetworkInterface Interface { get; }

        public Guid NetworkAdapterId { get; }

        public ulong InboundMaxBitsPerSecond
        {
            get { return Speed; }
        }

        public ulong OutboundMaxBitsPerSecond
        {
            get { return Speed; }
        }

        private ulong Speed
        {
            get
            {
                try { return (ulong)Math.Max(0, Interface.Speed); }
                catch (Exception) { return 0; }
            }
        }
    }

    public class ConnectionProfile
    {
        internal ConnectionProfile(NetworkAdapter _adapter)
        {
            NetworkAdapter = _adapter;
        }

        public NetworkAdapter NetworkAdapter { get; }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            NI.IPInterfaceProperties properties = NetworkAdapter.Interface.GetIPProperties();
            // InternetAccess means only that the interface has a gateway address, and None and
            // ConstrainedInternetAccess are never returned, unlike the Windows Runtime, which
            // reports whether the internet can actually be reached.
            if (NetworkAdapter.Interface.NetworkInterfaceType == NI.NetworkInterfaceType.Loopback)
                return NetworkConnectivityLevel.LocalAccess;
            return properties.GatewayAddresses.Count > 0 ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
        }
    }

    public static class NetworkInformation
    {
        private static IEnumerable<NetworkAdapter> Adapters()
        {
            string only = Environment.GetEnvironmentVariable("UWP_NETWORK_ADAPTER");
            return NI.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == NI.OperationalStatus.Up || i.NetworkInterfaceType == NI.NetworkInterfaceType.Loopback)
                .Where(i => string.IsNullOrEmpty(only) || i.Name == only)
                .Select(i => new NetworkAdapter(i));
        }

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        {
            return Adapters().Select(a => new ConnectionProfile(a)).ToList();
        }

        /// <summary>The profile of the first adapter with internet access, else of the first that is not loopback, else the first.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            IReadOnlyList<ConnectionProfile> profiles = GetConnectionProfiles();
            // Falling back to a profile without internet access differs from the Windows Runtime,
            // which gives null when no profile has internet connectivity.
            return profiles.FirstOrDefault(p => p.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess)
                ?? profiles.FirstOrDefault(p => p.NetworkAdapter.Interface.NetworkInterfaceType != NI.NetworkInterfaceType.Loopback)
                ?? profiles.FirstOrDefault();
        }

        public static IReadOnlyList<HostName> GetHostNames()
        {
            var names = new List<HostName> { new HostName(Dns.GetHostName()) };
            foreach (NetworkAdapter adapter in Adapters())
                foreach (NI.UnicastIPAddressInformation address in adapter.Interface.GetIPProperties().UnicastAddresses)
                    names.Add(new HostName(address.Address, adapter));
            return names;
        }
    }
}
