using System;

namespace Jalrovik.CSharp.Common.Services
{
    /// <summary>
    /// Writes one line per message (level, type name, message) to the standard error stream.
    /// </summary>
    public class LoggerService
    {
        private readonly string typeName;

        public LoggerService(Type type)
        {
            typeName = type.Name;
        }

        public void Info(string message)
        {
            Console.Error.WriteLine("INFO " + typeName + ": " + message);
        }

        public void Error(string message, Exception e)
        {
            Console.Error.WriteLine("ERROR " + typeName + ": " + message + ": " + e.Message);
        }
    }
}
