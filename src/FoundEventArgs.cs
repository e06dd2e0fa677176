/*
 * Event data for a found device: its IP, model name and host name, set once in the constructor and
 * read-only after that.
 */
using System;

namespace Jalrovik.CSharp.Common.Models
{
    public class FoundEventArgs : EventArgs
    {
        public FoundEventArgs(string ip, string modelName, string hostName)
        {
            Ip = ip;
            ModelName = modelName;
            HostName = hostName;
        }

        public string Ip { get; }
        public string ModelName { get; }
        public string HostName { get; }
    }
}
