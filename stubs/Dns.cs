// Stand-in for the Fenvevo framework's DNS adaptor: only the member this library calls. It hands
// on to System.Net.Dns.
using System;
using System.Net;
using System.Net.Sockets;

namespace Fenvevo.Core.Adaptors.Dns
{
    public static class Dns
    {
        /// <summary>
        /// The name's IPv4 and IPv6 addresses as text; none when it does not resolve.
        /// </summary>
        public static string[] Resolve(string name)
        {
            try
            {
                return Array.ConvertAll(System.Net.Dns.GetHostAddresses(name), address => address.ToString());
            }
            catch (SocketException)
            {
                return new string[0];
            }
        }
    }
}
