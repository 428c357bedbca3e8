/*
 * Finds an IPv4 address for this machine or for a named host. GetLocalAddress first asks the UWP
 * network information for the internet connection profile, replaces it with the first connected
 * profile when its adapter reports zero speed both ways, and returns the first IPv4 host name on
 * that adapter. If that path throws, it falls back to a DNS lookup of the machine's own host name.
 * Both DNS lookups block the calling thread until the asynchronous call completes.
 */
using System.Net;
using System.Text.RegularExpressions;
using Windows.Networking.Connectivity;

namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Contains valuable IP handling functions.
    /// </summary>
    public static class IPTools
    {
        /// <summary>
        /// Get the local IP Address of the current active and connected network
        /// </summary>
        /// <returns>IP Addresss of local connected / active network.</returns>
        public static IPAddress GetLocalAddress()
        {
            // Stays null when there is no profile, no adapter or no IPv4 host name on the adapter;
            // callers get null for "not found".
            IPAddress localAddress = null;

            try
            {
                var conProfile = NetworkInformation.GetInternetConnectionProfile();

                if ((conProfile != null) && (conProfile.NetworkAdapter != null))
                {
                    // Zero speed in both directions is treated as an idle adapter. If no other
                    // profile has connectivity and an adapter, the original profile is kept.
                    if ((conProfile.NetworkAdapter.InboundMaxBitsPerSecond == 0) && (conProfile.NetworkAdapter.OutboundMaxBitsPerSecond == 0))
                    {
                        foreach (ConnectionProfile profile in NetworkInformation.GetConnectionProfiles())
                        {
                            if ((profile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None) && (profile.NetworkAdapter != null))
                            {
                                conProfile = profile;
                                break;
                            }
                        }
                    }

                    foreach (Windows.Networking.HostName localAddr in NetworkInformation.GetHostNames())
                    {
                        // Matching adapter ids ties the host name to the chosen profile; host
                        // names without IP information, such as DNS names, are skipped.
                        if ((localAddr.IPInformation != null) && (localAddr.IPInformation.NetworkAdapter.NetworkAdapterId == conProfile.NetworkAdapter.NetworkAdapterId))
                        {
                            if (IsIPv4Address(localAddr.CanonicalName))
                            {
                                localAddress = IPAddress.Parse(localAddr.CanonicalName);
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Runs only when the block above throws, not when it simply finds no address.
                try
                {
                    var host = Dns.GetHostEntryAsync(Dns.GetHostName()).GetAwaiter().GetResult();

                    // A single address is returned even if it is IPv6. With several, the first
                    // IPv4 one wins, and the result stays null if none is IPv4.
                    switch (host.AddressList.Length)
                    {
                        case 0:
                            localAddress = null;
                            break;
                        case 1:
                            localAddress = host.AddressList[0];
                            break;
                        default:
                            foreach (IPAddress address in host.AddressList)
                            {
                                if (IsIPv4Address(address.ToString()))
                                {
                                    localAddress = address;
                                    break;
                                }
                            }
                            break;
                    }
                }
                catch
                {
                    localAddress = null;
                }
            }

            return localAddress;
        }

        /// <summary>
        /// Get remote IP Address properties
        /// </summary>
        public static IPAddress GetRemoteIPAddress(string _hostName)
        {
            // Dotted IPv4 text is parsed directly; anything else, including an IPv6 literal, goes
            // to DNS. Lookup errors are not caught here and reach the caller, and the first
            // resolved address may be IPv6.
            if (!IsIPv4Address(_hostName))
            {
                var host = Dns.GetHostEntryAsync(_hostName).GetAwaiter().GetResult();

                if (host.AddressList.Length > 0)
                {
                    return host.AddressList[0];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return IPAddress.Parse(_hostName);
            }
        }

        /// <summary>
        /// https://stackoverflow.com/questions/11412956/what-is-a-regular-expression-for-a-valid-ip-address
        /// </summary>
        public static bool IsIPv4Address(string ipAddress)
        {
            string regex = @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

            Regex re = new Regex(regex);

            return re.IsMatch(ipAddress);
        }
    }
}
