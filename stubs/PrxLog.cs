// Stand-in for Proxy.Mono.Utility.PrxLog: a logger that writes each entry to System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Proxy.Mono.Utility.PrxLog
{
    public static class DebugCategory
    {
        public const ulong Message = 0x8000;
        public const ulong RPC = 0x20000;
    }

    public class Logger
    {
        public Logger(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void WriteDebug(string format, params object[] args) => Write("Debug", 0, format, args);
        public void WriteDebug(ulong category, string format, params object[] args) => Write("Debug", category, format, args);
        public void WriteInfo(string format, params object[] args) => Write("Info", 0, format, args);
        public void WriteInfo(ulong category, string format, params object[] args) => Write("Info", category, format, args);
        public void WriteWarning(ulong category, string format, params object[] args) => Write("Warning", category, format, args);
        public void WriteError(string format, params object[] args) => Write("Error", 0, format, args);
        public void WriteError(ulong category, string format, params object[] args) => Write("Error", category, format, args);
        public void WriteException(ulong category, Exception exception) => Write("Error", category, "{0}", new object[] { exception });

        private void Write(string level, ulong category, string format, object[] args)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), $"{Name} {level} 0x{category:X}");
        }
    }

    /// <summary>
    /// A logger that names the object it logs for.
    /// </summary>
    public class InstanceLogger : Logger
    {
        public InstanceLogger(Logger logger, object instance)
            : base($"{logger.Name}[{instance.GetType().Name}]")
        {
        }
    }
}
