/*
 * Runs one discovery session from the command line and prints what it finds. The arguments fill a
 * DiscoveryParameters object. By default it uses SNMP v2c with the "public" community; an optional
 * "--v3 USER PASSWORD" switches it to v3 with SHA authentication and AES encryption. The first
 * remaining word picks the mode: address, range or local. A Discoverer collects each reported IP
 * through AgentFound, and the main thread blocks until DiscoverComplete, which Ctrl+C can bring
 * early through Cancel. Each collected IP is then checked again with IsDeviceAvailable to print
 * its serial number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fenvevo.Device.Applications.AddDeviceWizard;
using Jalrovik.CSharp.Common.Services;

namespace Jalrovik.Example
{
    /// <summary>
    /// The library's example: one discovery session, as a host application runs it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // These defaults hold unless "--v3" replaces the version and adds credentials below.
            var parameters = new DiscoveryParameters
            {
                SnmpVersion = SnmpVersion.V2c,
                ReadCommunity = "public",
                SnmpTimeout = 2000,
                SnmpRetries = 1
            };
            var words = new List<string>(args);
            int v3 = words.IndexOf("--v3");
            // The flag needs two words after it. For "local both --v3 u p", v3 is 2 and Count is
            // 5, and 5 >= 2 + 3, so the user is "u" and the password is "p".
            if (v3 >= 0 && words.Count >= v3 + 3)
            {
                parameters.SnmpVersion = SnmpVersion.V3;
                parameters.UserName = words[v3 + 1];
                parameters.Password = words[v3 + 2];
                parameters.AuthenticationEnabled = true;
                parameters.AuthenticationMethod = AuthenticationMethod.SHA;
                parameters.EncryptionEnabled = true;
                parameters.EncryptionMode = EncryptionMode.AES;
                // Dropping the flag and its two words lets the mode checks below count only mode
                // words: "--v3 u p range a b" becomes "range a b", with Count 3.
                words.RemoveRange(v3, 3);
            }
            LocalNetworkMode localMode;
            // Count > 1 requires at least one host after "address", and every word after it
            // becomes an address.
            if (words.Count > 1 && words[0] == "address")
            {
                parameters.Mode = DiscoveryMode.ByAddress;
                parameters.Addresses = words.GetRange(1, words.Count - 1);
            }
            else if (words.Count == 3 && words[0] == "range")
            {
                parameters.Mode = DiscoveryMode.ByRange;
                parameters.Ranges.Add(new IPRange { FirstIP = words[1], LastIP = words[2] });
            }
            else if (words.Count == 2 && words[0] == "local" && Enum.TryParse(words[1], true, out localMode))
            {
                parameters.Mode = DiscoveryMode.Local;
                parameters.LocalMode = localMode;
            }
            else
            {
                // Exit code 2 marks a usage error; a finished session returns 0.
                Console.Error.WriteLine("usage: address HOST... | range FIRST LAST | local ipv4|ipv6|both [--v3 USER PASSWORD]");
                return 2;
            }

            // Filled by the AgentFound handler and probed again once the session has completed.
            var found = new List<string>();
            // Released only by DiscoverComplete; the wait below has no timeout.
            var complete = new ManualResetEventSlim();
            var discoverer = new Discoverer(parameters);
            discoverer.AgentFound += (sender, e) =>
            {
                found.Add(e.Ip);
                Console.WriteLine("Found " + e.Ip + ", model " + e.ModelName + ", host name " + e.HostName);
            };
            discoverer.DiscoverComplete += (sender, e) => complete.Set();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel to true keeps the process alive after Ctrl+C. The session then
                // ends through Cancel, and the results loop still runs.
                e.Cancel = true;
                discoverer.Cancel();
            };
            // The tests expect Cancel to lead to DiscoverComplete as well, so both a finished and
            // a cancelled session get past this wait.
            complete.Wait();
            foreach (string ip in found)
            {
                DeviceInfo device = null;
                // IsDeviceAvailable probes the address again and hands back the device through the
                // ref argument, which starts as null.
                bool available = discoverer.IsDeviceAvailable(ip, ref device);
                Console.WriteLine(ip + " available: " + available + ", serial number " + device.GetSerialNumber());
            }
            // Counts AgentFound reports, not the devices found available just above.
            Console.WriteLine(found.Count + " device(s) found");
            return 0;
        }
    }
}
