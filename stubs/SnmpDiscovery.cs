// Stand-in for the Fenvevo framework's SNMP discovery: only the members this library calls. Each
// discovery probes every host of its table over UDP on its own thread and raises
// NEW_DEVICE_DEVENT for each distinct responder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using Fenvevo.Core.Services.Messaging;
using Fenvevo.Device.Applications.AddDeviceWizard;

namespace Fenvevo.Device.Services.SnmpDiscovery
{
    public class SnmpDiscovery
    {
        private const string Prefix = "snmp-discovery:";
        private readonly Dictionary<string, Scan> scans = new Dictionary<string, Scan>();

        /// <summary>
        /// Throws ArgumentException for a table without a valid network-address and netmask or
        /// range-start and range-end, and for an IPv6 address when ipv6 is false.
        /// </summary>
        public string StartNetworkDiscovery(Hashtable table, bool ipv6)
        {
            var scan = new Scan(table, ipv6);
            string id;
            lock (scans)
            {
                id = (scans.Count + 1).ToString();
                scans.Add(id, scan);
            }
            scan.Thread.Start();
            return id;
        }

        public bool IsDiscoveryActive(string id)
        {
            lock (scans)
            {
                return scans[id].Thread.IsAlive;
            }
        }

        public void StopNetworkDiscovery(string id)
        {
            Scan scan;
            lock (scans)
            {
                scan = scans[id];
            }
            scan.Stop();
        }

        private class Scan
        {
            internal readonly Thread Thread;
            private readonly Hashtable targetInfo = new Hashtable();
            private readonly List<IPAddress> hosts = new List<IPAddress>();
            private readonly Socket socket;
            private readonly byte[] probe;
            private volatile bool stopped;

            internal Scan(Hashtable table, bool ipv6)
            {
                foreach (DictionaryEntry entry in table)
                {
                    targetInfo[((string)entry.Key).Replace(Prefix, "")] = entry.Value;
                }
                IPAddress first;
                if (targetInfo.ContainsKey("range-start"))
                {
                    first = Parse("range-start");
                    IPAddress last = Parse("range-end");
                    if (last.AddressFamily != first.AddressFamily)
                    {
                        throw new ArgumentException("range-end is not of the family of range-start");
                    }
                    AddHosts(ToNumber(first), ToNumber(last), first);
                }
                else
                {
                    first = Parse("network-address");
                    BigInteger mask = ToNumber(Parse("netmask"));
                    if (first.AddressFamily == AddressFamily.InterNetwork && mask != uint.MaxValue)
                    {
                        // Every host of the subnet, without its network and broadcast addresses.
                        BigInteger network = ToNumber(first) & mask;
                        AddHosts(network + 1, network + (uint.MaxValue ^ mask) - 1, first);
                    }
                    else
                    {
                        hosts.Add(first);
                    }
                }
                if (first.AddressFamily == AddressFamily.InterNetworkV6 && !ipv6)
                {
                    throw new ArgumentException("IPv6 address in an IPv4 discovery: " + first);
                }
                socket = new Socket(first.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(first.AddressFamily == AddressFamily.InterNetwork
                    ? IPAddress.Any : IPAddress.IPv6Any, 0));
                probe = Probe((int)targetInfo["snmp-version"], Convert.ToString(targetInfo["snmp-readcomm"]));
                Thread = new Thread(Run) { IsBackground = true };
            }

            internal void Stop()
            {
                stopped = true;
                if (Thread.CurrentThread != Thread)
                {
                    Thread.Join();
                }
            }

            private IPAddress Parse(string key)
            {
                IPAddress address;
                if (!IPAddress.TryParse(targetInfo[key] as string, out address))
                {
                    throw new ArgumentException("not an IP address: " + key + " " + targetInfo[key]);
                }
                return address;
            }

            private static BigInteger ToNumber(IPAddress address)
            {
                return new BigInteger(address.GetAddressBytes(), true, true);
            }

            private void AddHosts(BigInteger from, BigInteger to, IPAddress like)
            {
                int length = like.GetAddressBytes().Length;
                for (BigInteger n = from; n <= to; n++)
                {
                    byte[] bytes = n.ToByteArray(true, true);
                    hosts.Add(new IPAddress(new byte[length - bytes.Length].Concat(bytes).ToArray()));
                }
            }

            /// <summary>
            /// Sends the probe to every silent host, waits snmp-timeout seconds for answers, and
            /// does so again snmp-retry times.
            /// </summary>
            private void Run()
            {
                var pending = new List<IPAddress>(hosts);
                var responders = new HashSet<IPAddress>();
                var buffer = new byte[65536];
                for (int pass = 0; pass <= (int)targetInfo["snmp-retry"] && pending.Count > 0 && !stopped; pass++)
                {
                    foreach (IPAddress host in pending)
                    {
                        try
                        {
                            socket.SendTo(probe, new IPEndPoint(host, 161));
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    DateTime end = DateTime.UtcNow.AddSeconds((int)targetInfo["snmp-timeout"]);
                    do
                    {
                        EndPoint from = socket.LocalEndPoint;
                        try
                        {
                            if (!socket.Poll(100000, SelectMode.SelectRead))
                            {
                                continue;
                            }
                            socket.ReceiveFrom(buffer, ref from);
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        IPAddress responder = ((IPEndPoint)from).Address;
                        pending.Remove(responder);
                        if (responders.Add(responder) && !stopped)
                        {
                            var info = (Hashtable)targetInfo.Clone();
                            info["address"] = responder.ToString();
                            EventManagerFactory.GetEventManager().Raise("NEW_DEVICE_DEVENT", this,
                                new GlobalEventArgs(new Hashtable { { "target-info", info } }));
                        }
                    } while (DateTime.UtcNow < end && !stopped);
                }
                socket.Close();
            }

            /// <summary>
            /// A GET of sysObjectID.0 with the read community for versions 1 and 2c; an SNMPv3
            /// engine-discovery request, which every v3 agent answers with a report, for version 3.
            /// </summary>
            private static byte[] Probe(int version, string community)
            {
                byte[] pdu = Tlv(0xA0, Integer(1), Integer(0), Integer(0), Tlv(0x30, version == (int)SnmpVersion.V3
                    ? new byte[0]
                    : Tlv(0x30, Tlv(0x06, 0x2B, 6, 1, 2, 1, 1, 2, 0), Tlv(0x05, new byte[0]))));
                if (version != (int)SnmpVersion.V3)
                {
                    return Tlv(0x30, Integer(version), Text(community), pdu);
                }
                byte[] header = Tlv(0x30, Integer(1), Integer(65507), Tlv(0x04, 0x04), Integer(3));
                byte[] security = Tlv(0x04, Tlv(0x30, Text(""), Integer(0), Integer(0), Text(""), Text(""), Text("")));
                return Tlv(0x30, Integer(version), header, security, Tlv(0x30, Text(""), Text(""), pdu));
            }

            private static byte[] Integer(int value)
            {
                return Tlv(0x02, new BigInteger(value).ToByteArray(false, true));
            }

            private static byte[] Text(string value)
            {
                return Tlv(0x04, System.Text.Encoding.UTF8.GetBytes(value));
            }

            private static byte[] Tlv(byte tag, params byte[] content)
            {
                byte[] length = content.Length < 128
                    ? new[] { (byte)content.Length }
                    : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
                return new[] { tag }.Concat(length).Concat(content).ToArray();
            }

            private static byte[] Tlv(byte tag, params byte[][] parts)
            {
                return Tlv(tag, parts.SelectMany(part => part).ToArray());
            }
        }
    }
}
