/*
 * Runs xUnit tests of Discoverer against the lab devices. Each test builds its parameters with
 * Parameters (v2c, community "public", timeout 1000, one retry) and calls Start. Start creates the
 * Discoverer and attaches handlers that record every AgentFound argument and count every
 * DiscoverComplete. Discover adds a bounded wait for completion and checks that the session is no
 * longer active. xUnit makes a new instance of the class for each test case, so found, complete
 * and completions start empty for every test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenvevo.Device.Applications.AddDeviceWizard;
using Jalrovik.CSharp.Common.Models;
using Jalrovik.CSharp.Common.Services;
using Xunit;

namespace Jalrovik.CSharp.Common.Tests
{
    /// <summary>
    /// Runs inside the lab's jalrovik-pc namespace (tests/run): the stand-in printer answers at
    /// 192.0.2.2, and the test devices at 127.0.0.2 (printer), .3 (busy), .4 (no interface) and
    /// .5 (no printer); 127.0.0.6 is silent.
    /// </summary>
    public class DiscovererTests
    {
        private readonly List<FoundEventArgs> found = new List<FoundEventArgs>();
        private readonly ManualResetEventSlim complete = new ManualResetEventSlim();
        /// <summary>
        /// Counts every DiscoverComplete, so tests can require exactly one even after two Cancel
        /// calls.
        /// </summary>
        private int completions;
        private Discoverer discoverer;

        /// <summary>
        /// The addresses list stays empty for range and local modes, which set their own inputs
        /// afterwards.
        /// </summary>
        private static DiscoveryParameters Parameters(DiscoveryMode mode, params string[] addresses)
        {
            return new DiscoveryParameters
            {
                Mode = mode,
                Addresses = new List<string>(addresses),
                SnmpVersion = SnmpVersion.V2c,
                ReadCommunity = "public",
                SnmpTimeout = 1000,
                SnmpRetries = 1
            };
        }

        private void Start(DiscoveryParameters parameters)
        {
            discoverer = new Discoverer(parameters);
            discoverer.AgentFound += (sender, e) => found.Add(e);
            discoverer.DiscoverComplete += (sender, e) =>
            {
                Interlocked.Increment(ref completions);
                complete.Set();
            };
        }

        private void Discover(DiscoveryParameters parameters)
        {
            Start(parameters);
            // The 60-second bound makes a hung session fail the test instead of blocking it, and
            // the message names the missing event.
            Assert.True(complete.Wait(TimeSpan.FromSeconds(60)), "DiscoverComplete");
            // Once completion has been signalled, IsDiscoveryActive must already be false.
            Assert.False(discoverer.IsDiscoveryActive);
        }

        /// <summary>
        /// A name server on 127.0.0.1 that never answers. tests/run has the resolver give up on it
        /// after 2 seconds, so "lab-printer.invalid" takes longer than the Discoverer's first timer
        /// tick to fail before the bare name resolves.
        /// </summary>
        private static UdpClient SilentNameServer()
        {
            // Binding UDP port 53 on loopback and never reading from it leaves queries sent there
            // unanswered, for as long as the client is open.
            return new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        }

        /// <summary>
        /// The three cases are: the bare IP, the host name with normal resolution, and the host
        /// name with the silent name server. All three must give the same single report.
        /// </summary>
        [Theory]
        [InlineData("192.0.2.2", false)]
        [InlineData("lab-printer", false)]
        [InlineData("lab-printer", true)]
        public void ByAddressReportsThePrinterByItsAddressOrHostName(string address, bool slowNameServer)
        {
            var parameters = Parameters(DiscoveryMode.ByAddress, address);
            // With this domain, the name is first tried as "lab-printer.invalid", as the summary
            // of SilentNameServer describes; the expected host name is still the bare
            // "lab-printer".
            parameters.DomainName = "invalid";
            // A using statement accepts null and disposes nothing then, so the silent server is
            // open only in the slow case.
            using (slowNameServer ? SilentNameServer() : null)
            {
                Discover(parameters);
            }
            // Assert.Single fails on zero reports and on duplicates, so the host-name cases must
            // not report the printer twice.
            FoundEventArgs printer = Assert.Single(found);
            Assert.Equal("192.0.2.2", printer.Ip);
            Assert.Equal("LAB-MFP 100", printer.ModelName);
            Assert.Equal("lab-printer", printer.HostName);
        }

        [Fact]
        public void ByRangeReportsOnlyTheActiveWifiPrinter()
        {
            var parameters = Parameters(DiscoveryMode.ByRange);
            // The range covers five addresses. Of these, .3 to .5 are test devices that must not
            // be reported and .6 is silent, so exactly one report, for .2, is expected.
            parameters.Ranges.Add(new IPRange { FirstIP = "127.0.0.2", LastIP = "127.0.0.6" });
            Discover(parameters);
            Assert.Equal("127.0.0.2", Assert.Single(found).Ip);
        }

        [Fact]
        public void ARangeThatIsNotAnAddressCompletesWithNothingFound()
        {
            var parameters = Parameters(DiscoveryMode.ByRange);
            // "192.0.2.x" does not parse as an address. The session must still complete within
            // Discover's bound and report nothing.
            parameters.Ranges.Add(new IPRange { FirstIP = "192.0.2.x", LastIP = "192.0.2.6" });
            Discover(parameters);
            Assert.Empty(found);
        }

        /// <summary>
        /// An empty prefix matches any IP, because StartsWith("") is always true. So the Both case
        /// only checks that the printer, reachable over both families, is reported once.
        /// </summary>
        [Theory]
        [InlineData(LocalNetworkMode.Ipv4, "192.0.2.2")]
        [InlineData(LocalNetworkMode.Ipv6, "fe80::")]
        [InlineData(LocalNetworkMode.Both, "")]
        public void LocalFindsThePrinterOnce(LocalNetworkMode mode, string addressStart)
        {
            var parameters = Parameters(DiscoveryMode.Local);
            parameters.LocalMode = mode;
            Discover(parameters);
            Assert.StartsWith(addressStart, Assert.Single(found).Ip);
        }

        [Fact]
        public void CancelEndsTheSessionOnceWhileProbesWait()
        {
            var parameters = Parameters(DiscoveryMode.ByAddress, "127.0.0.6");
            // A 10-second timeout keeps the probe to the silent .6 waiting well past the
            // 1.5-second sleep, so the session is still active when it is cancelled.
            parameters.SnmpTimeout = 10000;
            Start(parameters);
            var changes = new List<string>();
            discoverer.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            // The pause gives the probe time to start, so Cancel hits a running session.
            Thread.Sleep(1500);
            Assert.True(discoverer.IsDiscoveryActive);
            discoverer.Cancel();
            // The second Cancel must add neither a completion nor a property change.
            discoverer.Cancel();
            Assert.True(complete.Wait(TimeSpan.FromSeconds(5)), "DiscoverComplete");
            // The extra pause gives a late second DiscoverComplete or AgentFound time to show up
            // before the asserts.
            Thread.Sleep(1500);
            Assert.Equal(1, completions);
            Assert.Empty(found);
            Assert.False(discoverer.IsDiscoveryActive);
            // The handler was attached after Start, and the session went from active to inactive.
            // So the single recorded change is that switch to false, and the second Cancel raised
            // none.
            Assert.Equal(new[] { "IsDiscoveryActive" }, changes);
        }

        [Fact]
        public void CancelWhilePreparingStartsNoDiscovery()
        {
            var parameters = Parameters(DiscoveryMode.ByAddress, "lab-printer");
            parameters.DomainName = "invalid";
            // The silent server keeps the lookup of "lab-printer.invalid" pending for about 2
            // seconds, so the Cancel below lands while the session is still preparing.
            using (SilentNameServer())
            {
                Start(parameters);
                discoverer.Cancel();
                Assert.True(complete.Wait(TimeSpan.FromSeconds(5)), "DiscoverComplete");
                // Four seconds outlasts the resolver's 2-second give-up. A discovery started after
                // resolution would therefore have time to report the printer or complete again,
                // which the asserts below would catch.
                Thread.Sleep(4000);
            }
            Assert.Equal(1, completions);
            Assert.Empty(found);
        }

        [Fact]
        public void IsDeviceAvailableProbesAReportedDeviceAgain()
        {
            // A first session must report .2 before it can be probed again.
            Discover(Parameters(DiscoveryMode.ByAddress, "127.0.0.2"));
            // Starts as null so the assert below shows that IsDeviceAvailable filled it through
            // ref.
            DeviceInfo device = null;
            Assert.True(discoverer.IsDeviceAvailable(Assert.Single(found).Ip, ref device));
            Assert.Equal("LAB0000001", device.GetSerialNumber());
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void SnmpV3NeedsAuthenticationForEncryption(bool authentication, int expected)
        {
            var parameters = Parameters(DiscoveryMode.ByAddress, "127.0.0.2");
            parameters.SnmpVersion = SnmpVersion.V3;
            parameters.UserName = "labadmin";
            parameters.Password = "labpassword";
            parameters.AuthenticationEnabled = authentication;
            parameters.AuthenticationMethod = AuthenticationMethod.SHA;
            parameters.EncryptionEnabled = true;
            parameters.EncryptionMode = EncryptionMode.AES;
            Discover(parameters);
            Assert.Equal(expected, found.Count);
        }
    }
}
