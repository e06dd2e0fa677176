// Stand-in for the Fenvevo framework's add-device wizard types: only the members this library
// reads.
using System.Collections.Generic;

namespace Fenvevo.Device.Applications.AddDeviceWizard
{
    public enum DiscoveryMode
    {
        Local,
        ByAddress,
        ByRange
    }

    public enum LocalNetworkMode
    {
        Ipv4,
        Ipv6,
        Both
    }

    /// <summary>
    /// The values are the versions' numbers in an SNMP message.
    /// </summary>
    public enum SnmpVersion
    {
        V1 = 0,
        V2c = 1,
        V3 = 3
    }

    public enum EncryptionMode
    {
        DES,
        AES
    }

    public enum AuthenticationMethod
    {
        MD5,
        SHA
    }

    public enum AuthMode
    {
        Basic
    }

    public class IPRange
    {
        public string FirstIP { get; set; }
        public string LastIP { get; set; }
    }

    public class DiscoveryParameters
    {
        public DiscoveryMode Mode { get; set; }
        public LocalNetworkMode LocalMode { get; set; }
        public List<string> Addresses { get; set; } = new List<string>();
        public List<IPRange> Ranges { get; set; } = new List<IPRange>();
        public string DomainName { get; set; }
        public string CommandCenterPassword { get; set; }
        public string UserListLogin { get; set; }
        public string UserListPassword { get; set; }
        public int TcpPort { get; set; }
        public AuthMode AuthMode { get; set; }
        public bool IsUseSSL { get; set; }
        public SnmpVersion SnmpVersion { get; set; }
        public int SnmpTimeout { get; set; }
        public int SnmpRetries { get; set; }
        public string ReadCommunity { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public bool EncryptionEnabled { get; set; }
        public AuthenticationMethod AuthenticationMethod { get; set; }
        public EncryptionMode EncryptionMode { get; set; }
    }
}
