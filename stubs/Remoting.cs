// Stand-in for Proxy.Mono.Remoting: the viewer notice that a Proxy host sends; nothing here raises it.
using System;

namespace Proxy.Mono.Remoting
{
    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
    }
}
