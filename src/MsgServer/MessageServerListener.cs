/*
 * Object to do real message based listening over TCP, listens for requests from the proxyserver.
 * When a MessageServer is ready to accept a connection, it will be given back to an abstract factory
 * via the AcceptConnection event.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Remembers each application and protocol it has registered with the shared ServerMgr, so Stop
    /// undoes exactly those registrations.
    /// </summary>
    public class MessageServerListener
    {
        List<string> applications_ = new List<string>();
        List<TransportProtocols> protocols_ = new List<TransportProtocols>();
        /// <summary>
        /// Copied into every MessageServer this listener creates; stays int.MaxValue until a caller
        /// sets ProtocolVersionForV2Headers.
        /// </summary>
        int protocolVersionForV2Headers_;    

        public delegate void AcceptConnectionHandler(MessageServer server);
        public delegate void ErrorHandler(Exception exception);

        public event AcceptConnectionHandler AcceptConnection;
        public event ErrorHandler Error;

        public MessageServerListener()
        {
            protocolVersionForV2Headers_ = int.MaxValue;
            // Subscribed here and removed in Stop, so a listener that is never stopped stays
            // subscribed to the singleton.
            ServerMgr.Instance.Error += new ServerMgr.ErrorHandler(Instance_Error);
        }

        public int Listen(TransportProtocols Protocol, int Port, String Application)
        {
            // Each application is registered and watched only once, so repeated Listen calls for
            // the same name can only add protocols.
            if (applications_.FindIndex(x => x == Application) == -1)
            {
                applications_.Add(Application);
                ServerMgr.Instance.AddApplication(Application);
                ServerMgr.Instance.WatchForNewApplications(Application, Instance_NewMsgServerConnection);
            }

            try
            {
                // The protocol is recorded only after StartListener returns, so a failed start is
                // not remembered and a later Listen tries it again.
                if (protocols_.FindIndex((TransportProtocols x) => x == Protocol) == -1)
                {
                    ServerMgr.Instance.StartListener(Protocol, Port);
                    protocols_.Add(Protocol);
                }
            }
            catch (PrxNetClientException)
            {
                // A PrxNetClientException from StartListener becomes this failure code instead of
                // propagating; other exceptions are not caught.
                return unchecked((int)0xC004C000);
            }
            return 0;
        }

        public void Stop()
        {
            foreach (TransportProtocols protocol in protocols_)
            {
                ServerMgr.Instance.StopListener(protocol);
            }
            foreach (string application in applications_)
            {
                ServerMgr.Instance.RemoveApplication(application);
            }
            ServerMgr.Instance.Error -= Instance_Error;
        }

        private void Instance_Error(Exception exception)
        {
            if (Error != null)
                Error(exception);
        }

        /// <summary>
        /// Subclasses override this to supply their own MessageServer type for each accepted
        /// connection.
        /// </summary>
        protected virtual MessageServer CreateMessageServer()
        {
            return new MessageServer();
        }

        /// <summary>
        /// Called by ServerMgr for each new connection of a watched application. It wraps the
        /// connection in a MessageServer and hands it to AcceptConnection subscribers. Only then
        /// does it call LocalSinkAttached, so handlers can set up the server first.
        /// </summary>
        private void Instance_NewMsgServerConnection(string id, ClientApplication newapp)
        {
            MessageServer ms = CreateMessageServer();

            ms.SetApplication(newapp);
            ms.ProtocolVersionForV2Headers = this.ProtocolVersionForV2Headers;

            if (AcceptConnection != null)
                AcceptConnection(ms);

            newapp.LocalSinkAttached();
        }

        public int ProtocolVersionForV2Headers
        {
            get { return protocolVersionForV2Headers_; }
            set { protocolVersionForV2Headers_ = value; }
        }
    }
}
