// Stand-in for Proxy.Mono.Transport.PrxNetClient.ServerMgr: one TCP listener per protocol, on all interfaces,
// and the applications added and watched by name. Each accepted socket that says hello for a watched application
// becomes a server-side ClientApplication handed to its watcher; a hello for any other is refused.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class ServerMgr
    {
        public delegate void ErrorHandler(Exception exception);
        public delegate void NewApplicationHandler(string id, ClientApplication application);

        private readonly Dictionary<TransportProtocols, TcpListener> m_Listeners = new Dictionary<TransportProtocols, TcpListener>();
        private readonly Dictionary<string, NewApplicationHandler> m_Applications = new Dictionary<string, NewApplicationHandler>();

        public static ServerMgr Instance { get; } = new ServerMgr();

        public event ErrorHandler Error;

        public void AddApplication(string application)
        {
            lock (m_Applications)
            {
                if (!m_Applications.ContainsKey(application))
                {
                    m_Applications.Add(application, null);
                }
            }
        }

        public void RemoveApplication(string application)
        {
            lock (m_Applications)
            {
                m_Applications.Remove(application);
            }
        }

        public void WatchForNewApplications(string application, NewApplicationHandler handler)
        {
            lock (m_Applications)
            {
                m_Applications[application] = handler;
            }
        }

        public void StartListener(TransportProtocols protocol, int port)
        {
            TcpListener listener = TcpListener.Create(port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                throw new PrxNetClientException($"can't listen on port {port}: {e.Message}");
            }
            lock (m_Listeners)
            {
                m_Listeners[protocol] = listener;
            }
            Task.Run(() => AcceptLoopAsync(listener));
        }

        public void StopListener(TransportProtocols protocol)
        {
            lock (m_Listeners)
            {
                if (m_Listeners.TryGetValue(protocol, out TcpListener listener))
                {
                    listener.Stop();
                    m_Listeners.Remove(protocol);
                }
            }
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => AcceptAsync(new ClientApplication(client, false)));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private async Task AcceptAsync(ClientApplication application)
        {
            string name = await application.ReadHelloAsync();
            NewApplicationHandler handler = null;
            lock (m_Applications)
            {
                if (name != null)
                {
                    m_Applications.TryGetValue(name, out handler);
                }
            }
            if (handler == null)
            {
                application.Answer(false);
                application.Close(false);
                Error?.Invoke(new PrxNetClientException($"no application {name} is listening"));
                return;
            }
            application.Answer(true);
            handler(name, application);
        }
    }
}
