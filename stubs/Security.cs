// Stand-in for Proxy.Mono.Transport.Security: the rights notice that a Proxy host sends; nothing here raises it.
using System;

namespace Proxy.Mono.Transport.Security
{
    public class WireProtocolRestrictRights : EventArgs
    {
        public uint RightsMask { get; set; }
    }
}
