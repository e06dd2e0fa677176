// Stand-in for the Fenvevo framework's adaptor factory: only the members this library calls.
using Fenvevo.Core.Adaptors.Snmp;

namespace Fenvevo.Core.Adaptors
{
    public class AdaptorFactory
    {
        private readonly SnmpAdaptor snmpAdaptor = new SnmpAdaptor();

        public static AdaptorFactory Instance { get; } = new AdaptorFactory();

        public object GetAdaptor(string name)
        {
            return name == "Snmp" ? snmpAdaptor : null;
        }
    }
}
