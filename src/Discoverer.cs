/*
 * Discovers Wi-Fi capable devices over SNMP and reports each accepted one once through AgentFound.
 * The constructor starts a background worker that builds one parameter table per network, address
 * or range for the chosen mode. When that worker completes, a new-device event handler is
 * registered and one SnmpDiscovery run is started per table. Reported devices are vetted with
 * DeviceInfo and deduplicated by serial number. A one-second timer calls Cancel once no started
 * discovery is active, and Cancel tears everything down on a second worker before DiscoverComplete
 * is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Core.Services.Messaging;
using Fenvevo.Device.Applications.AddDeviceWizard;
using Fenvevo.Device.Services.SnmpDiscovery;
using Jalrovik.CSharp.Common.Helpers;
using Jalrovik.CSharp.Common.Models;
using Dns = Fenvevo.Core.Adaptors.Dns.Dns;

namespace Jalrovik.CSharp.Common.Services
{
    public class Discoverer : ObservableObject
    {
        public ObservableCollection<Device> wifiDevices;
        private readonly Timer timer;
        private int elapsedTime;
        /// <summary>
        /// Read and written only under the discoveriesInProgress lock, so Cancel runs its teardown
        /// once and cannot interleave with the starting of the discoveries.
        /// </summary>
        private bool isCancelled;
        public event EventHandler<FoundEventArgs> AgentFound;
        public delegate void ChangedEventHandler(object sender, EventArgs e);
        public event ChangedEventHandler DiscoverComplete;
        //inputs
        private readonly DiscoveryParameters parameters;
        //components
        private readonly BackgroundWorker backgroundWorkerPrepare;
        private readonly BackgroundWorker backgroundWorkerCancel;
        /// <summary>
        /// Stays null until the prepare worker completes; timer_tick treats null as still
        /// preparing.
        /// </summary>
        private SnmpDiscovery discovery;
        /// <summary>
        /// Tables built on the prepare worker, one per discovery to start; the completed handler
        /// reads them afterwards.
        /// </summary>
        private readonly List<Hashtable> discoveries;
        /// <summary>
        /// IDs returned by StartNetworkDiscovery, polled by the timer and stopped on cancel; the
        /// list object also serves as the lock for isCancelled.
        /// </summary>
        private readonly List<string> discoveriesInProgress;
        /// <summary>
        /// Suppresses devices already reported when they answer again from another address or
        /// another scan.
        /// </summary>
        private readonly List<string> submittedSerialNumbers;
        /// <summary>
        /// Target tables of accepted devices, searched by address in IsDeviceAvailable; guarded by
        /// lock(this) together with the serial list.
        /// </summary>
        private readonly List<Hashtable> submittedTargets;


        private LoggerService Log = new LoggerService(typeof(Discoverer));
        //State
        private bool isDiscoveryActive;

        public Discoverer(DiscoveryParameters parameters)
        {
            this.parameters = parameters;
            elapsedTime = 0;
            isCancelled = false;
            IsDiscoveryActive = true;
            wifiDevices = new ObservableCollection<Device>();

            discovery = null;

            discoveries = new List<Hashtable>();
            discoveriesInProgress = new List<string>();
            submittedSerialNumbers = new List<string>();
            submittedTargets = new List<Hashtable>();

            backgroundWorkerPrepare = new BackgroundWorker();
            backgroundWorkerPrepare.DoWork +=
                backgroundWorkerPrepare_DoWork;
            backgroundWorkerPrepare.RunWorkerCompleted +=
                backgroundWorkerPrepare_RunWorkerCompleted;

            // Preparation starts here, before the cancel worker and the timer are created, so
            // building the tables overlaps the rest of construction.
            backgroundWorkerPrepare.RunWorkerAsync();

            backgroundWorkerCancel = new BackgroundWorker();
            backgroundWorkerCancel.DoWork += backgroundWorkerCancel_DoWork;
            backgroundWorkerCancel.RunWorkerCompleted += backgroundWorkerCancel_RunWorkerCompleted;

            timer = new Timer();

            timer.Elapsed += timer_tick;
            // The interval is in milliseconds, and Elapsed is raised on a thread-pool thread, so
            // timer_tick runs concurrently with the workers and the event handler.
            timer.Interval = 1000;

            // The timer polls once per second. Once the discoveries have been started, discovery
            // ends on the first tick where none of them is still active.
            timer.Start();
        }


        /// <summary>
        /// Runs on the worker thread and only appends tables; nothing is started here. A mode not
        /// matched by the switch leaves the list empty, and an exception thrown here surfaces as
        /// e.Error in the completed handler.
        /// </summary>
        private void backgroundWorkerPrepare_DoWork(object sender, DoWorkEventArgs e)
        {
            var sharedParameters = DefineParameters();
            discoveries.Clear();
            switch (parameters.Mode)
            {
                case DiscoveryMode.Local:
                    // Both adds the IPv4 tables first and then the IPv6 tables.
                    if (parameters.LocalMode.Equals(LocalNetworkMode.Ipv4) ||
                        parameters.LocalMode.Equals(LocalNetworkMode.Both))
                    {
                        IPV4Local(sharedParameters);
                    }
                    if (parameters.LocalMode.Equals(LocalNetworkMode.Ipv6) ||
                        parameters.LocalMode.Equals(LocalNetworkMode.Both))
                    {
                        IPv6Local(sharedParameters);
                    }
                    break;
                case DiscoveryMode.ByAddress:
                    ByAddressDiscovery(sharedParameters);
                    break;
                case DiscoveryMode.ByRange:
                    ByRangeDiscovery(sharedParameters);
                    break;
            }
        }


        /// <summary>
        /// The device event handler is registered before any discovery starts, so the first devices
        /// found are not missed. A session cancelled while it was being prepared starts nothing.
        /// </summary>
        private void backgroundWorkerPrepare_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A preparation error is only logged; tables added before the failure are still
            // started below.
            if (e.Error != null)
            {
                Log.Error("Preparing the discoveries failed", e.Error);
            }
            lock (discoveriesInProgress)
            {
                if (isCancelled)
                {
                    return;
                }
                /* instead of using waitforall, lets go ahead and continue with setting up discovery */
                EventManagerFactory.GetEventManager()
                        .AddHandler("NEW_DEVICE_DEVENT", HandleNewDeviceEvent);
                discovery = new SnmpDiscovery();
                /* even though these discoveries have been built asynchronously and not added to collection in a particular order,  they are in the order we insert them now */
                foreach (Hashtable discoveryTable in discoveries)
                {
                    try
                    {
                        // The IPv6 flag follows LocalMode even in address or range mode, so it is
                        // true for Ipv6 or Both. A table rejected with ArgumentException is
                        // skipped, and its discovery gets no ID to poll or stop.
                        discoveriesInProgress.Add(discovery.StartNetworkDiscovery(discoveryTable,
                            parameters.LocalMode.Equals(LocalNetworkMode.Ipv6) ||
                            parameters.LocalMode.Equals(LocalNetworkMode.Both)));

                    }
                    catch (ArgumentException) //invalid device discovery properties
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the event's properties carry a "target-info" Hashtable holding a string
        /// "address"; any other event is ignored without logging.
        /// </summary>
        private void HandleNewDeviceEvent(object sender, GlobalEventArgs e)
        {
            if (e != null && e.GetProperties() != null)
            {
                var targetInfo = e.GetProperties()["target-info"] as Hashtable;

                if (targetInfo != null)
                {
                    string address = targetInfo["address"] as string;
                    if (address != null)
                    {
                        // Holding the lock across the serial check, the MFP check and both list
                        // adds keeps two events for the same device from both being submitted. The
                        // serial is checked first so known devices skip the slower IsActiveMFP
                        // probe. A failed serial GET gives empty text, so only the first such
                        // device that passes is reported. A device that fails the MFP check is not
                        // recorded and is probed again on its next event.
                        lock (this)
                        {
                            var deviceInfo = new DeviceInfo(targetInfo);
                            string serialNumber = deviceInfo.GetSerialNumber();
                            if (!submittedSerialNumbers.Contains(serialNumber) && deviceInfo.IsActiveMFP())
                            {
                                submittedSerialNumbers.Add(serialNumber);
                                submittedTargets.Add(targetInfo);
                                Log.Info("Found Wi-Fi Capable Jalrovik Device: " + address);
                                // AgentFound subscribers run while the lock is held, after two
                                // more SNMP GETs for the model and host names.
                                ping_Completed(address, deviceInfo.GetModelName(), deviceInfo.GetHostName());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Settings shared by every discovery table; each per-network method clones this table
        /// before adding its own keys, since Hashtable.Add throws on a duplicate key.
        /// </summary>
        private Hashtable DefineParameters()
        {
            Hashtable p = new Hashtable();
            p.Add("snmp-discovery:domain-name", parameters.DomainName);
            p.Add("snmp-discovery:command-center-password", parameters.CommandCenterPassword);
            p.Add("snmp-discovery:device-user-login", parameters.UserListLogin);
            p.Add("snmp-discovery:device-user-password", parameters.UserListPassword);
            p.Add("snmp-discovery:tcp-port", parameters.TcpPort);
            p.Add("snmp-discovery:auth-mode", parameters.AuthMode.ToString());
            p.Add("snmp-discovery:soap-is-use-ssl", parameters.IsUseSSL.ToString());
            p.Add("snmp-discovery:snmp-version", (int)parameters.SnmpVersion);
            // Integer division truncates: 2500 becomes 2, and any value under 1000 becomes 0.
            p.Add("snmp-discovery:snmp-timeout", (parameters.SnmpTimeout / 1000));
            p.Add("snmp-discovery:snmp-retry", parameters.SnmpRetries);
            p.Add("snmp-discovery:snmp-readcomm", parameters.ReadCommunity);
            p.Add("snmp-discovery:snmp-v3-usr", parameters.UserName);
            p.Add("snmp-discovery:snmp-v3-pwd", parameters.Password);
            // Encryption only counts together with authentication: encryption on with
            // authentication off yields NoAuthNoPriv.
            if (parameters.EncryptionEnabled && parameters.AuthenticationEnabled)
            {
                p.Add("snmp-discovery:snmp-v3-level", SnmpWrapper.SecLevel.AuthPriv);
            }
            else if (parameters.AuthenticationEnabled)
            {

                p.Add("snmp-discovery:snmp-v3-level", SnmpWrapper.SecLevel.AuthNoPriv);
            }
            else
            {
                p.Add("snmp-discovery:snmp-v3-level", SnmpWrapper.SecLevel.NoAuthNoPriv);
            }
            p.Add("snmp-discovery:snmp-v3-encryption", (int)parameters.EncryptionMode);
            p.Add("snmp-discovery:snmp-v3-hash", (int)parameters.AuthenticationMethod);

            return p;
        }

        /// <summary>
        /// Adds one table per IPv4 unicast address that has a mask, on each interface that is up
        /// and not loopback; an adapter with two IPv4 addresses yields two tables, each with its
        /// own address and mask. Interfaces that are not up are only logged.
        /// </summary>
        private void IPV4Local(Hashtable table)
        {
            /* Local subnet, all interfaces, IPV4 */
            //one table for each adapter
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();


            foreach (NetworkInterface n in nics)
            {
                Log.Info(String.Format(
                    "IPV4Local() NetworkInterface [Name {0}] [Description: {1}] [OperationalStatus: {2}] [NetworkInterfaceType: {3}]",
                        n.Name, n.Description, n.OperationalStatus.ToString(), n.NetworkInterfaceType.ToString()));
                if (n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation addr in n.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily.Equals(AddressFamily.InterNetwork) && addr.IPv4Mask != null)
                        {
                            if (n.NetworkInterfaceType != NetworkInterfaceType.Loopback ||
                                    !addr.IPv4Mask.Equals(IPAddress.Parse("255.0.0.0")))
                            {
                                Log.Info(String.Format(
                                    "IPV4Local() UnicastIPAddress [Address: {0}] [IPv4Mask: {1}]", addr.Address.ToString(), addr.IPv4Mask.ToString()));

                                Hashtable discovery = (Hashtable)table.Clone();
                                discovery.Add("snmp-discovery:network-address", addr.Address.ToString());
                                discovery.Add("snmp-discovery:netmask", addr.IPv4Mask.ToString());
                                discoveries.Add(discovery);
                            }
                        }
                    }
                }
                else
                {
                    Log.Info(String.Format("IPV4Local() > NetworkInterface [Name {0}] is not active.", n.Name));
                }
            }

        }

        /* link, site, org and admin discovery ipv6*/
        private void IPv6Local(Hashtable table)
        {
            // The four all-nodes multicast groups are first added without a zone, then added again
            // for each Ethernet interface with its IPv6 index as the zone suffix, so index 12
            // gives ff02::1%12. Every one of these tables uses the netmask 0.0.0.0.
            Hashtable discovery = (Hashtable)table.Clone();
            discovery.Add("snmp-discovery:network-address", "ff01::1");
            discovery.Add("snmp-discovery:netmask", "0.0.0.0");
            discoveries.Add(discovery);

            discovery = (Hashtable)table.Clone();
            discovery.Add("snmp-discovery:network-address", "ff02::1");
            discovery.Add("snmp-discovery:netmask", "0.0.0.0");
            discoveries.Add(discovery);
            discovery = (Hashtable)table.Clone();
            discovery.Add("snmp-discovery:network-address", "ff05::1");
            discovery.Add("snmp-discovery:netmask", "0.0.0.0");
            discoveries.Add(discovery);
            discovery = (Hashtable)table.Clone();
            discovery.Add("snmp-discovery:network-address", "ff08::1");
            discovery.Add("snmp-discovery:netmask", "0.0.0.0");
            discoveries.Add(discovery);


            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface n in nics)
            {
                // A failure reading an interface's IPv6 index is logged and adds none of that
                // interface's tables, and the loop moves on to the next interface.
                try
                {
                    if (n.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                        continue;
                    int index = n.GetIPProperties().GetIPv6Properties().Index;
                    Log.Info("IPv6Local() index " + index);

                    discovery = (Hashtable)table.Clone();
                    discovery.Add("snmp-discovery:network-address", "ff01::1%" + index);
                    discovery.Add("snmp-discovery:netmask", "0.0.0.0");
                    discoveries.Add(discovery);
                    discovery = (Hashtable)table.Clone();
                    discovery.Add("snmp-discovery:network-address", "ff02::1%" + index);
                    discovery.Add("snmp-discovery:netmask", "0.0.0.0");
                    discoveries.Add(discovery);
                    discovery = (Hashtable)table.Clone();
                    discovery.Add("snmp-discovery:network-address", "ff05::1%" + index);
                    discovery.Add("snmp-discovery:netmask", "0.0.0.0");
                    discoveries.Add(discovery);
                    discovery = (Hashtable)table.Clone();
                    discovery.Add("snmp-discovery:network-address", "ff08::1%" + index);
                    discovery.Add("snmp-discovery:netmask", "0.0.0.0");
                    discoveries.Add(discovery);
                }
                catch (Exception e)
                {
                    Log.Error("IPv6Local() Exception", e);
                }

            }

        }

        /// <summary>
        /// Each entry becomes one or more single-host tables with the mask 255.255.255.255.
        /// </summary>
        private void ByAddressDiscovery(Hashtable table)
        {
            /* by address */
            foreach (string address in parameters.Addresses)
            {
                IPAddress ip;
                // An IP literal is used as given; anything else is treated as a host name and
                // resolved.
                if (IPAddress.TryParse(address, out ip))
                {
                    Log.Info("Address is IP: " + address);
                    Hashtable discovery = (Hashtable)table.Clone();
                    discovery.Add("snmp-discovery:network-address", address);
                    discovery.Add("snmp-discovery:netmask", "255.255.255.255");
                    discoveries.Add(discovery);
                }
                else
                {

                    Log.Info("Address is hostname: " + address);
                    List<string> resolvedAddresses = null;
                    // With a domain name set, the qualified name is tried first, and the bare name
                    // is tried only when that yields no addresses; "p1" with DomainName "lab"
                    // resolves "p1.lab" first. Every resolved address gets its own table.
                    if (parameters.DomainName != null && parameters.DomainName.Length > 0)
                    {
                        resolvedAddresses = new List<string>(Dns.Resolve(address + "." + parameters.DomainName));
                    }
                    if (resolvedAddresses == null || resolvedAddresses.Count <= 0)
                    {
                        resolvedAddresses = new List<string>(Dns.Resolve(address));
                    }
                    Log.Info("Resolving Addresses");
                    foreach (string s in resolvedAddresses)
                    {
                        Log.Info("Resolved Address: " + s);
                        Hashtable discovery = (Hashtable)table.Clone();
                        discovery.Add("snmp-discovery:network-address", s);
                        discovery.Add("snmp-discovery:netmask", "255.255.255.255");
                        discoveries.Add(discovery);
                    }
                }
            }
        }

        /// <summary>
        /// One table per range, with a network-id built from both ends: a range from A to B gets
        /// "NET_A-B".
        /// </summary>
        private void ByRangeDiscovery(Hashtable table)
        {
            /* by range of addresses */
            foreach (IPRange range in parameters.Ranges)
            {
                Hashtable discovery = (Hashtable)table.Clone();
                string id = "NET_" + range.FirstIP + "-" + range.LastIP;
                discovery.Add("snmp-discovery:network-id", id);
                discovery.Add("snmp-discovery:range-start", range.FirstIP);
                discovery.Add("snmp-discovery:range-end", range.LastIP);
                discoveries.Add(discovery);
            }
        }

        /// <summary>
        /// Finds the first accepted target with exactly this address string, then re-runs
        /// IsActiveMFP on it outside the lock. The new DeviceInfo is handed back through op so the
        /// caller can query it further; with no match it is built from a null table.
        /// </summary>
        public bool IsDeviceAvailable(string ip, ref DeviceInfo op)
        {
            Hashtable targetinfo = null;
            lock (this)
            {
                foreach (var submittedTarget in submittedTargets)
                {
                    if ((submittedTarget["address"] as string) == ip)
                    {
                        targetinfo = submittedTarget;
                        break;
                    }
                }
            }
            op = new DeviceInfo(targetinfo);
            return op.IsActiveMFP();
        }

        /// <summary>
        /// AgentFound is invoked without a null check, so at least one subscriber must be attached
        /// before any device is accepted; otherwise this throws NullReferenceException.
        /// </summary>
        public void ping_Completed(string ip, string modelname, string hostname)
        {
            AgentFound.Invoke(this, new FoundEventArgs(ip, modelname, hostname));
        }

        /// <summary>
        /// Raises a property change on every set; it is true from construction until Cancel.
        /// </summary>
        public bool IsDiscoveryActive
        {
            get
            {
                return isDiscoveryActive;
            }
            set
            {
                isDiscoveryActive = value;
                OnPropertyChanged("IsDiscoveryActive");
            }
        }

        /// <summary>
        /// With an empty ID list after preparation, for example when every table was rejected, the
        /// very first tick calls Cancel.
        /// </summary>
        private void timer_tick(object sender, EventArgs e)
        {
            elapsedTime++;
            // The session is still being prepared until the completed callback has started the
            // discoveries.
            bool stillDiscovering = discovery == null;

            lock (discoveriesInProgress)
            {
                // discovery is non-null whenever this list has entries, because IDs are added only
                // after it has been created.
                foreach (var discoveryId in discoveriesInProgress)
                {
                    if (discovery.IsDiscoveryActive(discoveryId))
                    {
                        stillDiscovering = true;
                    }
                }
            }
            if (!stillDiscovering)
            {

                Cancel();

            }
        }

        /// <summary>
        /// Only the first call gets past the flag; later calls from the timer or the caller return
        /// at once. The handler is removed before the discoveries are stopped, so no further
        /// new-device events are handled during teardown.
        /// </summary>
        public void Cancel()
        {
            lock (discoveriesInProgress)
            {
                if (isCancelled)
                {
                    return;
                }
                isCancelled = true;
            }
            EventManagerFactory.GetEventManager()
                    .RemoveHandler("NEW_DEVICE_DEVENT", HandleNewDeviceEvent);
            IsDiscoveryActive = false;
            timer.Stop();
            // Stopping runs on the second worker, so Cancel returns without waiting for
            // StopNetworkDiscovery.
            backgroundWorkerCancel.RunWorkerAsync();
        }

        private void backgroundWorkerCancel_DoWork(object sender, DoWorkEventArgs e)
        {
            // If Cancel came before preparation finished, the list is empty and discovery, still
            // null, is never touched.
            foreach (var discoveryId in discoveriesInProgress)
            {
                discovery.StopNetworkDiscovery(discoveryId);
            }
        }

        private void backgroundWorkerCancel_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raising DiscoverComplete under lock(this) keeps it from running in the middle of a
            // device submission in HandleNewDeviceEvent.
            lock (this)
            {
                if (DiscoverComplete != null)
                {
                    Log.Info("DeviceDiscoveryComplete...");
                    DiscoverComplete(this, EventArgs.Empty);
                }
            }
        }
    }
}
