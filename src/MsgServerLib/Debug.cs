/*
 * Provides the shared static logger that the classes here log through.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    static class Debug
    {
        public static Logger Log = new Logger("MsgServer");
    }
}
