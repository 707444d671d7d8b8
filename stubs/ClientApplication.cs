// Stand-in for Proxy.Mono.Transport.PrxNetClient.ClientApplication: one application connection over one TCP socket,
// carrying frames [kind byte][Int32 length][payload]. It does what MessageServer's handlers expect of the
// real transport: hello and answer, start and stop requests, medium start, error codes and the data streams.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Proxy.Mono.Remoting;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class ClientApplication
    {
        private enum FrameKind : byte
        {
            Hello,
            Accept,
            Refuse,
            RequestStart,
            MediumStart,
            MediumStop,
            RequestStop,
            Data,
            Error
        }

        private readonly object m_SendLock = new object();
        private readonly TcpClient m_Client;
        private readonly bool m_AutoStop;
        private readonly DataStream m_IncomingStream;
        private NetworkStream m_Stream;
        private volatile bool m_Closed;
        private int m_RequestedVersion;
        private int m_PeerError = PrxNetClientDef.E_NETSESSION_PEER_DISCONNECT;

        public event EventHandler<ErrorEventArgs> ConnectFailed;
        public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;
        public event EventHandler MediumStart;
        public event EventHandler RequestStart;
        public event EventHandler BeginReading;
        public event EventHandler RequestStop;
#pragma warning disable CS0067 // raised by a Proxy host, which nothing here plays
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolRestrictRights> RestrictRights;
#pragma warning restore CS0067

        /// <summary>
        /// The connecting side; the first two arguments and the process id have no use over plain TCP.
        /// </summary>
        public ClientApplication(bool option, object settings, bool autoStart, bool autoStop, Guid? appSpecificProcessId)
            : this(new TcpClient(), autoStop)
        {
        }

        internal ClientApplication(TcpClient client, bool autoStop)
        {
            m_Client = client;
            m_AutoStop = autoStop;
            m_IncomingStream = new DataStream(this);
            OutgoingStream = new DataStream(this);
        }

        public bool AllowUntrustedCertificate { get; set; }
        public string ProgramName { get; set; }
        public string NetworkName { get; set; }
        public string EnduserClientAddr { get; set; }
        public ushort[] OverriddenInteroperabilityIds { get; set; }

        // this transport never starts a medium by itself
        public bool DidAutoStart => false;

        public Stream IncomingStream => m_IncomingStream;
        public Stream OutgoingStream { get; private set; }
        public int OutgoingMediumRequestedVersion { get; private set; }
        public ConnectionInfo CurrentConnection { get; private set; }

        public void Connect(string protocol, int port, string application, string station, string gateway,
            ItemNameType itemType, string item, string username, string password,
            MediumType readableStream, MediumType writableStream, int readableStreamProtocolVersion, object options)
        {
            CurrentConnection = new ConnectionInfo { Station = station, Protocol = protocol, Application = application };
            m_RequestedVersion = readableStreamProtocolVersion;
            Task.Run(async () =>
            {
                ConnectionProgress?.Invoke(this, new ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState.Connecting));
                try
                {
                    await m_Client.ConnectAsync(station, port);
                    m_Stream = m_Client.GetStream();
                    byte[] name = Encoding.UTF8.GetBytes(application);
                    byte[] hello = new byte[4 + name.Length];
                    BitConverter.GetBytes(readableStreamProtocolVersion).CopyTo(hello, 0);
                    name.CopyTo(hello, 4);
                    Send(FrameKind.Hello, hello);
                    var answer = await ReadFrameAsync();
                    if (answer?.Kind != FrameKind.Accept)
                    {
                        throw new PrxNetClientException($"{station}:{port} refused application {application}");
                    }
                }
                catch (Exception e)
                {
                    Close(false);
                    ConnectFailed?.Invoke(this, new ErrorEventArgs(e));
                    return;
                }
                ConnectSucceeded?.Invoke(this, new ConnectedEventArgs());
                await ReadLoopAsync();
            });
        }

        /// <summary>
        /// Server side: reads the connecting side's hello; returns the application it asks for, or null.
        /// </summary>
        internal async Task<string> ReadHelloAsync()
        {
            try
            {
                m_Stream = m_Client.GetStream();
                var hello = await ReadFrameAsync();
                if (hello?.Kind != FrameKind.Hello)
                {
                    return null;
                }
                m_RequestedVersion = BitConverter.ToInt32(hello.Value.Payload, 0);
                string application = Encoding.UTF8.GetString(hello.Value.Payload, 4, hello.Value.Payload.Length - 4);
                CurrentConnection = new ConnectionInfo
                {
                    Station = m_Client.Client.RemoteEndPoint.ToString(),
                    Protocol = TransportProtocols.TCP.ToString(),
                    Application = application
                };
                return application;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal void Answer(bool accepted)
        {
            Send(accepted ? FrameKind.Accept : FrameKind.Refuse, new byte[0]);
        }

        /// <summary>
        /// Server side: the MessageServer is attached, so the connection counts as made and reading begins.
        /// </summary>
        public void LocalSinkAttached()
        {
            ConnectSucceeded?.Invoke(this, new ConnectedEventArgs());
            Task.Run(ReadLoopAsync);
        }

        public bool RequestStartIncoming()
        {
            return Send(FrameKind.RequestStart, BitConverter.GetBytes(m_RequestedVersion));
        }

        public void SendMediumStartSequence()
        {
            Send(FrameKind.MediumStart, new byte[0]);
        }

        public void SendMediumStopSequence()
        {
            Send(FrameKind.MediumStop, new byte[0]);
        }

        public void SendError(int errorCode)
        {
            Send(FrameKind.Error, BitConverter.GetBytes(errorCode));
        }

        public void ResetOutgoingStream()
        {
            OutgoingStream = new DataStream(this);
        }

        /// <summary>
        /// Ends the socket and the IncomingStream; raises nothing, and later sends are ignored.
        /// </summary>
        public void Close(bool force)
        {
            lock (m_SendLock)
            {
                if (m_Closed)
                {
                    return;
                }
                if (m_AutoStop)
                {
                    Send(FrameKind.RequestStop, new byte[0]);
                }
                m_Closed = true;
            }
            m_Client.Dispose();
            m_IncomingStream.End();
        }

        private async Task ReadLoopAsync()
        {
            try
            {
                for (var frame = await ReadFrameAsync(); frame != null; frame = await ReadFrameAsync())
                {
                    byte[] payload = frame.Value.Payload;
                    switch (frame.Value.Kind)
                    {
                        case FrameKind.Data:
                            m_IncomingStream.Add(payload);
                            break;
                        case FrameKind.RequestStart:
                            OutgoingMediumRequestedVersion = BitConverter.ToInt32(payload, 0);
                            RequestStart?.Invoke(this, EventArgs.Empty);
                            break;
                        case FrameKind.MediumStart:
                            MediumStart?.Invoke(this, EventArgs.Empty);
                            BeginReading?.Invoke(this, EventArgs.Empty);
                            break;
                        case FrameKind.RequestStop:
                            RequestStop?.Invoke(this, EventArgs.Empty);
                            break;
                        case FrameKind.Error:
                            m_PeerError = BitConverter.ToInt32(payload, 0);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!m_Closed)
                {
                    GeneralFailureError?.Invoke(this, new ErrorEventArgs(e));
                }
            }
            // the handler of Disconnected waits for the thread that reads the IncomingStream
            m_IncomingStream.End();
            if (!m_Closed)
            {
                Disconnected?.Invoke(this, new DisconnectedEventArgs(m_PeerError));
            }
        }

        private async Task<(FrameKind Kind, byte[] Payload)?> ReadFrameAsync()
        {
            byte[] header = await ReadExactlyAsync(5);
            if (header == null)
            {
                return null;
            }
            byte[] payload = await ReadExactlyAsync(BitConverter.ToInt32(header, 1));
            if (payload == null)
            {
                return null;
            }
            return ((FrameKind)header[0], payload);
        }

        private async Task<byte[]> ReadExactlyAsync(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await m_Stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private bool Send(FrameKind kind, byte[] payload) => Send(kind, payload, 0, payload.Length);

        private bool Send(FrameKind kind, byte[] payload, int offset, int count)
        {
            byte[] frame = new byte[5 + count];
            frame[0] = (byte)kind;
            BitConverter.GetBytes(count).CopyTo(frame, 1);
            Array.Copy(payload, offset, frame, 5, count);
            lock (m_SendLock)
            {
                if (m_Closed || m_Stream == null)
                {
                    return false;
                }
                try
                {
                    m_Stream.Write(frame, 0, frame.Length);
                    return true;
                }
                catch (IOException)
                {
                    // the peer has gone: the reading side reports the end
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes go out as data frames; reads return the data frames that the peer sent, then 0 at the end.
        /// </summary>
        private class DataStream : Stream
        {
            private readonly ClientApplication m_Application;
            private readonly AsyncProducerConsumerQueue<byte[]> m_Frames = new AsyncProducerConsumerQueue<byte[]>();
            private byte[] m_Current = new byte[0];
            private int m_Offset;

            public DataStream(ClientApplication application)
            {
                m_Application = application;
            }

            public void Add(byte[] frame) => m_Frames.Enqueue(frame);
            public void End() => m_Frames.CompleteAdding();

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                while (m_Offset == m_Current.Length)
                {
                    if (!await m_Frames.OutputAvailableAsync(cancellationToken))
                    {
                        return 0;
                    }
                    m_Current = await m_Frames.DequeueAsync(cancellationToken);
                    m_Offset = 0;
                }
                int n = Math.Min(count, m_Current.Length - m_Offset);
                Array.Copy(m_Current, m_Offset, buffer, offset, n);
                m_Offset += n;
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                m_Application.Send(FrameKind.Data, buffer, offset, count);
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
