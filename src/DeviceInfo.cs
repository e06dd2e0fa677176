/*
 * Queries one device over SNMP for its serial number, model name and host name, and decides
 * whether it counts as an active Wi-Fi capable multifunction device. Every query builds a fresh
 * SnmpTarget from the same stored target table and goes through the single adaptor obtained in the
 * constructor. The one-value getters share GetOIDValue, which turns any failed GET into empty
 * text. IsActiveMFP combines a multi-OID GET, a control status check and an interface walk.
 */
using System.Collections;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Snmp;

namespace Jalrovik.CSharp.Common.Services
{
    
    public  class DeviceInfo
    {
        private Hashtable targetInfo;
        private SnmpAdaptor adaptor;
        private AdaptorFactory afinstance = AdaptorFactory.Instance;
        /// <summary>
        /// Sent together as one GET in IsActiveMFP; only whether that whole request succeeds is
        /// used, and none of the returned values are read.
        /// </summary>
        private readonly string[] JalrovikPrinterMFP =
{
"1.3.6.1.2.1.43.5.1.1.3.1",        // Description PrintGroupCapabilities
 "1.3.6.1.4.1.1347.42.5.1.1.29.1",    // Model
 "1.3.6.1.4.1.1347.43.5.1.1.1.1",        // ProductName
"1.3.6.1.4.1.1347.43.5.1.1.36.1",      // GeneralProductCode
 "1.3.6.1.4.1.1347.43.5.4.1.5.1.1",     //  SubUnitPrintStart
 "1.3.6.1.4.1.1347.43.5.1.1.28.1",      // CaseSerialNumber
 "1.3.6.1.4.1.1347.40.43.1.1.1.1",      //  WIFI1_Setting
 "1.3.6.1.4.1.1347.40.44.1.1.1.1"       // WIFI2_Setting
        };

        public DeviceInfo(Hashtable targetInfo)
        {
            this.targetInfo = targetInfo;
            // The factory result is cast directly, so an adaptor registered under "Snmp" that is
            // not an SnmpAdaptor makes construction throw InvalidCastException.
            adaptor = (SnmpAdaptor)afinstance.GetAdaptor("Snmp");
        }

        public string GetSerialNumber()
        {
            // Same OID as the CaseSerialNumber entry of the probe array.
            string serialOID = "1.3.6.1.4.1.1347.43.5.1.1.28.1";
            return GetOIDValue(serialOID);
        }
        public string GetModelName()
        {
            // Same OID as the ProductName entry of the probe array, so the model name reported is
            // the product name.
            string modelNameOID = "1.3.6.1.4.1.1347.43.5.1.1.1.1";
            return GetOIDValue(modelNameOID);
        }
        public string GetHostName()
        {
            string hostNameOID = "1.3.6.1.4.1.1347.40.10.1.1.5.1";
            return GetOIDValue(hostNameOID);
        }

        /// <summary>
        /// Sends a single GET and returns the first varbind as text, or empty text when the GET
        /// fails.
        /// </summary>
        private string GetOIDValue(string oid)
        {
            var target = new SnmpTarget(targetInfo);
            SnmpData res = adaptor.SendGet(target, oid);
            if (res.ErrorStatus != 0 || res.OpStatus != SnmpWrapper.OperationStatus.Success)
            {
                return string.Empty;
            }
            return res.ToValue(0).ToString();
        }

        /// <summary>
        /// The outer loop runs target.Retry times and at least once: with Retry 3 it makes three
        /// passes, and with 0 it makes one.
        /// </summary>
        public bool IsActiveMFP()
        {
            bool isMFP = true;
            var target = new SnmpTarget(targetInfo);
            int retryCount = target.Retry;
            SnmpData res;
            int errCnt = 0;
            bool hasEnet = false;
            string strNextOid = "1.3.6.1.2.1.2.2.1.2";
            do
            {
                res = adaptor.SendGet(target, JalrovikPrinterMFP);
                // Both a zero error status and a successful operation status are needed to
                // continue to the deeper checks.
                if (res.ErrorStatus == 0 && res.OpStatus == SnmpWrapper.OperationStatus.Success)
                {
                    //Investigate the rest only if the PrinterMFP OID test yields success!!

                    //Issue #297 - Check to see that the Device does not contain an active port 
                    SnmpData printCntrlStatus = adaptor.SendGet(target, "1.3.6.1.4.1.1347.40.38.1.1.1.1");

                    //If printCntrlStatus is successful; then grab the value
                    if (printCntrlStatus.ErrorStatus == 0 && printCntrlStatus.OpStatus == SnmpWrapper.OperationStatus.Success)
                    {
                        int printCntrlStatusValue = 0;
                        // A control status that parses to 4 rules the device out at once; the
                        // break leaves the outer retry loop, and the checks after the loop keep
                        // isMFP false.
                        if (int.TryParse(printCntrlStatus.ToValue(0).ToString(), out printCntrlStatusValue) && printCntrlStatusValue == 4)
                        {
                            isMFP = false;
                            break;
                        }
                    }

                    //Now check the interfaces (Ethernet/Wifi)
                    errCnt = 0;
                    SnmpData ifTable;
                    // Walks forward with GetNext, making at most five requests per pass whether or
                    // not they succeed. strNextOid keeps its position across retry passes, so a
                    // later pass resumes where the previous one stopped.
                    do
                    {
                        ifTable = adaptor.SendGetNext(target, strNextOid);
                        if (ifTable.ErrorStatus == 0 && ifTable.OpStatus == SnmpWrapper.OperationStatus.Success)
                        {
                            if (ifTable.ToValue(0).ToString().Contains("eth") || ifTable.ToValue(0).ToString().Contains("wlan"))
                            {
                                hasEnet = true;
                                break;
                            }
                            else
                            {
                                strNextOid = ifTable.GetOid(0);
                            }
                        }
                        errCnt++;
                    } while (errCnt < 5);
                }
                retryCount--;
            } while (retryCount > 0);
            // Only the last pass's GET counts here, so a failure on the final pass makes the
            // result false even if earlier passes succeeded.
            if (res.ErrorStatus != 0 || res.OpStatus != SnmpWrapper.OperationStatus.Success)
            {
                isMFP = false;
            }
            if (!hasEnet)
            {
                isMFP = false;
            }
            return isMFP;
        }
    }
}
