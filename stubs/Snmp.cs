// Stand-in for the Fenvevo framework's SNMP adaptor: only the members this library calls. The
// requests are handed on to Debian's net-snmp tools (snmpget, snmpgetnext).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fenvevo.Device.Applications.AddDeviceWizard;

namespace Fenvevo.Core.Adaptors.Snmp
{
    public static class SnmpWrapper
    {
        public enum OperationStatus
        {
            Success,
            Error,
            Timeout
        }

        public enum SecLevel
        {
            NoAuthNoPriv,
            AuthNoPriv,
            AuthPriv
        }
    }

    /// <summary>
    /// The address and SNMP settings of a target-info table, as net-snmp arguments.
    /// </summary>
    public class SnmpTarget
    {
        internal readonly List<string> Arguments;

        public SnmpTarget(Hashtable targetInfo)
        {
            Retry = (int)targetInfo["snmp-retry"];
            // net-snmp refuses a timeout of 0 seconds; 1 is the smallest whole second it takes.
            Arguments = new List<string> { "-m", "", "-On", "-Oq", "-Cf", "-r", Retry.ToString(),
                "-t", Math.Max(1, (int)targetInfo["snmp-timeout"]).ToString() };
            int version = (int)targetInfo["snmp-version"];
            if (version == (int)SnmpVersion.V3)
            {
                string level = targetInfo["snmp-v3-level"].ToString();
                string password = Convert.ToString(targetInfo["snmp-v3-pwd"]);
                Arguments.AddRange(new[] { "-v3", "-u", Convert.ToString(targetInfo["snmp-v3-usr"]),
                    "-l", char.ToLower(level[0]) + level.Substring(1),
                    "-a", ((AuthenticationMethod)targetInfo["snmp-v3-hash"]).ToString(), "-A", password,
                    "-x", ((EncryptionMode)targetInfo["snmp-v3-encryption"]).ToString(), "-X", password });
            }
            else
            {
                Arguments.AddRange(new[] { "-v", version == (int)SnmpVersion.V1 ? "1" : "2c",
                    "-c", Convert.ToString(targetInfo["snmp-readcomm"]) });
            }
            string address = (string)targetInfo["address"];
            IPAddress ip;
            if (IPAddress.TryParse(address, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                address = "udp6:[" + address + "]";
            }
            Arguments.Add(address);
        }

        public int Retry { get; }
    }

    public class SnmpAdaptor
    {
        public SnmpData SendGet(SnmpTarget target, string oid)
        {
            return Send("snmpget", target, new[] { oid });
        }

        public SnmpData SendGet(SnmpTarget target, string[] oids)
        {
            return Send("snmpget", target, oids);
        }

        public SnmpData SendGetNext(SnmpTarget target, string oid)
        {
            return Send("snmpgetnext", target, new[] { oid });
        }

        private static SnmpData Send(string command, SnmpTarget target, string[] oids)
        {
            var start = new ProcessStartInfo(command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            target.Arguments.ForEach(start.ArgumentList.Add);
            Array.ForEach(oids, start.ArgumentList.Add);
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new SnmpData(oids, output, process.ExitCode, error.Result);
            }
        }
    }

    /// <summary>
    /// One entry per requested OID, in order; the value is empty where the agent gave none.
    /// </summary>
    public class SnmpData
    {
        private readonly List<string> oids = new List<string>();
        private readonly List<string> values = new List<string>();

        internal SnmpData(string[] requested, string output, int exitCode, string error)
        {
            bool missing = false;
            // Each line of -Oq -On output is "OID value"; a line without a leading dot continues
            // the value before it.
            foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith(".") && values.Count > 0)
                {
                    values[values.Count - 1] += "\n" + line;
                    continue;
                }
                int space = line.IndexOf(' ');
                string value = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (value.StartsWith("No Such ") || value.StartsWith("No more variables"))
                {
                    missing = true;
                    value = "";
                }
                else if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                oids.Add((space < 0 ? line : line.Substring(0, space)).TrimStart('.'));
                values.Add(value);
            }
            if (error.Contains("Timeout"))
            {
                ErrorStatus = -1;
                OpStatus = SnmpWrapper.OperationStatus.Timeout;
            }
            else if (exitCode != 0 || missing || oids.Count != requested.Length)
            {
                ErrorStatus = 2; // noSuchName
                OpStatus = SnmpWrapper.OperationStatus.Error;
            }
            if (oids.Count != requested.Length)
            {
                oids.Clear();
                oids.AddRange(requested);
                values.Clear();
                values.AddRange(Array.ConvertAll(requested, oid => ""));
            }
        }

        public int ErrorStatus { get; }

        public SnmpWrapper.OperationStatus OpStatus { get; }

        public string ToValue(int i)
        {
            return values[i];
        }

        public string GetOid(int i)
        {
            return oids[i];
        }
    }
}
