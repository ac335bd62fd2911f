// Stand-in for the maker's SDK (Torritix.TechHub.Sdk), which no registry serves. It holds only the
// logging members that src/AdlWrapper.cs calls; the host program hands in its own logger.
using System;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Debug(string message);
        IDtpLog Trace(string message);
    }

    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }

    /// <summary>
    /// Writes each line with its level to standard error.
    /// </summary>
    public class StandardErrorLog : IDtpLog
    {
        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Trace(string message) => Write("TRACE", message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {message}");
            return this;
        }
    }
}
