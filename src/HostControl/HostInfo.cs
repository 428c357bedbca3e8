/*
 * Finds the machine's host name by scanning the network host names Windows reports.
 */
using System;
using System.Net.Sockets;

using Windows.Networking;
using Windows.Networking.Connectivity;

namespace caltatra.UwpDevTools.HostControl
{
    public class HostInfo
    {
        /// <summary>
        /// Get Hostname.
        /// </summary>
        /// <returns>Hostname if success. DisplayName for <see cref="HostName"/></returns>
        public static string GetHostName()
        {
            var hostnames = NetworkInformation.GetHostNames();

            foreach (var hn in hostnames)
            {
                // Returns the first entry of DomainName type in enumeration order; if none is of
                // that type the method returns null.
                if (hn.Type == Windows.Networking.HostNameType.DomainName)
                {
                    return hn.DisplayName;
                }
            }

            return null;
        }
    }
}
