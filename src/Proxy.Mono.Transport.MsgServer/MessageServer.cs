/*
 * Wraps a ClientApplication connection and runs one background read loop that sends each incoming
 * message either to the caller waiting for that reply or to a request target registered for the
 * message's target slot. Outgoing messages go to the application's outgoing stream under an async
 * lock, so frames from different callers never interleave. Reply IDs come from a pool of 16 slots
 * kept as a free list. Each ID's low bits name its slot, so a reply finds its waiter again. Events
 * from the application drive the state: connect success starts the loop, BeginReading releases it,
 * RequestStart and RequestStop turn request acceptance on and off, and a disconnect fails
 * outstanding requests and tears the connection down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Remoting;
using Proxy.Mono.Utility.PrxLog;
using Nito.AsyncEx;
using ErrorEventArgs = Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Also acts as the reply target handed to request targets, so answers to incoming requests
	/// come back through Reply on this object.
	/// </summary>
	public class MessageServer : IMsgSrvMessageServer, IMsgSrvReplyTarget, IDisposable
	{
		private bool disposed;
		public Dictionary<string, string> ApplicationParameters;
		protected Guid? AppSpecificProcessId;
		protected ClientApplication application;
		private Stream outgoingStream;
		private Stream incomingStream;
		/// <summary>
		/// Starts at Int32.MaxValue, so V2 headers are off unless this is lowered;
		/// OnAppRequestStart compares the application's requested outgoing version against it.
		/// </summary>
		private int protocolVersionForV2Headers;

		private Task msgServerThread;
		/// <summary>
		/// Holds 1 until a connect outcome or progress state arrives; ThreadProc only runs its loop
		/// if this counts as success, and Stop reuses it as the error code when its sign bit is
		/// set.
		/// </summary>
		private int m_ConnectionResult;
		/// <summary>
		/// Written once through CompareExchange in SendErrorCode and never reset here, so only the
		/// first non-OK code is ever sent to the peer.
		/// </summary>
		private int m_FYIErrorCode;
		/// <summary>
		/// Auto-reset: set by OnAppBeginReading or InternalDisconnect to release ThreadProc, and
		/// awaited again in the restart path of GetMessage/GetMessageAsync.
		/// </summary>
		private AsyncAutoResetEvent m_BeginReading;
		/// <summary>
		/// Manual-reset gate that holds RequestMessageID callers until an outgoing stream has been
		/// picked up; once set it lets every waiter through.
		/// </summary>
		private AsyncManualResetEvent m_BeginWriting;
		/// <summary>
		/// Auto-reset: set each time a request slot is freed, waking one caller that is waiting for
		/// a free slot.
		/// </summary>
		private AsyncAutoResetEvent m_Signal;
		protected bool m_ConnectSucceededFired;
		protected bool m_TerminateThread;
		protected bool m_OnServerSideOfConnection;
		protected bool m_ReadyToAcceptRequests;
		protected bool m_UseV2Headers;
		protected bool m_AutoStart;
		protected bool m_AutoStop;
		protected bool m_GotFirstRequestStart;
		protected bool m_Stopped;
		protected bool m_Restart;
		private AsyncLock m_PutMessageInterlock;
		private PrxCriticalSection m_CriticalSection;
		/// <summary>
		/// Statistics only, incremented with Interlocked in PutMessage and PutMessageAsync after
		/// the null-stream check passes.
		/// </summary>
		protected Int32 m_lPutMessageCounter;
		protected Int32 m_lPutMessageDbRowCounter;

		/// <summary>
		/// Head of the free-slot list, -1 when every usable slot is held.
		/// </summary>
		private int m_nFreeRequest;
		/// <summary>
		/// ID step per reuse of a slot; InitRequests makes it 16, with mask 15, so an ID's low four
		/// bits are always its slot index.
		/// </summary>
		private uint m_nInc;
		private uint m_nMask;
		/// <summary>
		/// Slot 0 is reserved for ID 0 and never handed out, leaving 15 slots that can wait on a
		/// reply at once.
		/// </summary>
		private const int MAX_REQUESTS = 16;
		private RequestSlot[] m_Requests;
		private Queue<Message> m_RequestQueue;
		private Dictionary<int, IMsgSrvRequestTarget> m_RequestTargets;
		private int m_CountReplysHandled;
		private int m_CountReplysIgnored;
		private int m_CountRequestsHandled;
		private int m_CountRequestsIgnored;
		private InstanceLogger instanceLogger;


		public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
		public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
		public event EventHandler<ErrorEventArgs> ConnectFailed;
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler<DisconnectedEventArgs> Disconnected;


		public MessageServer(Guid? appSpecificProcessId = null)
		{
			Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] constructed", GetHashCode());
			AppSpecificProcessId = appSpecificProcessId;
			m_AutoStart = true;
			m_AutoStop = true;
			// No version reaches Int32.MaxValue in normal use, so V2 headers stay off by default.
			protocolVersionForV2Headers = Int32.MaxValue;
			m_ConnectionResult = 1;
			// All rights are granted until OnAppRestrictRights narrows the mask.
			RightsMask = 0xffffffff;

			m_PutMessageInterlock = new AsyncLock();
			m_CriticalSection = new PrxCriticalSection();
			m_BeginReading = new AsyncAutoResetEvent();
			m_BeginWriting = new AsyncManualResetEvent();
			m_Signal = new AsyncAutoResetEvent();

			m_ConnectSucceededFired = false;
			m_TerminateThread = false;
			m_OnServerSideOfConnection = true;
			m_ReadyToAcceptRequests = false;
			m_UseV2Headers = false;
			m_GotFirstRequestStart = false;
			m_Stopped = false;
			m_Restart = false;

			m_lPutMessageCounter = 0;
			m_lPutMessageDbRowCounter = 0;

			m_CountReplysHandled = 0;
			m_CountReplysIgnored = 0;
			m_CountRequestsHandled = 0;
			m_CountRequestsIgnored = 0;

			// Must run after m_CriticalSection is created above, because InitRequests locks it.
			InitRequests();

			m_RequestQueue = new Queue<Message>();
			m_RequestTargets = new Dictionary<int, IMsgSrvRequestTarget>();
			ApplicationParameters = new Dictionary<string, string>();
		}


		/// <summary>
		/// Only logs the first call and sets the flag; the connection and the read loop are not
		/// touched here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] Disposed via {1}", GetHashCode(), disposing ? "Dispose" : "finalizer");
				disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~MessageServer()
		{
			Log.WriteDebug("~MessageServer[0x{0:x}]", GetHashCode());
			Dispose(false);
		}

		#region AutoStart and AutoStop
		/// <summary>
		/// sets/gets the property indicating whether app should automagically call RequestStartIncoming 
		/// and RequestStop
		/// </summary>
		public bool AutoStart
		{
			get
			{
				return m_AutoStart;
			}
			set
			{
				m_AutoStart = value;
			}
		}

		public bool AutoStop
		{
			get
			{
				return m_AutoStop;
			}
			set
			{
				m_AutoStop = value;
			}
		}
		#endregion

		public bool IsServer => m_OnServerSideOfConnection;
		public bool AllowUntrustedCertificate { get; set; }
		public string ProgramName { get; set; }
		public string DisplayName { get; set; }
		public string EnduserClientAddr { get; set; }

		#region IMsgSrvMessageServer
		/// <summary>
		/// Dictionary.Add throws if the slot is already registered; the key is matched against
		/// message.TargetSlot in ThreadProc.
		/// </summary>
		public void RegisterRequestTarget(int nTargetSlot, IMsgSrvRequestTarget RequestTarget)
		{
			m_RequestTargets.Add(nTargetSlot, RequestTarget);
		}

		/// <summary>
		/// Removing a slot that was never registered does nothing.
		/// </summary>
		public void UnregisterRequestTarget(int nTargetSlot)
		{
			m_RequestTargets.Remove(nTargetSlot);
		}

		/// <summary>
		/// Subscribes the same handlers as Connect plus the viewer-joint and rights handlers;
		/// InternalDisconnect only removes those three while m_OnServerSideOfConnection is true,
		/// which this path leaves unchanged.
		/// </summary>
		public void SetApplication(ClientApplication newapp)
		{
			application = newapp;

			application.ConnectFailed += OnAppConnectFailed;
			application.ConnectSucceeded += OnAppConnectSucceeded;
			application.Disconnected += OnAppDisconnected;
			application.ConnectionProgress += OnAppConnectionProgress;
			application.GeneralFailureError += OnAppGeneralFailureError;
			application.MediumStart += OnAppMediumStart;
			application.RequestStart += OnAppRequestStart;
			application.BeginReading += OnAppBeginReading;
			application.RequestStop += OnAppRequestStop;
			application.ViewerEnteredJoint += OnAppViewerEnteredJoint;
			application.ViewerLeftJoint += OnAppViewerLeftJoint;
			application.RestrictRights += OnAppRestrictRights;
		}

		/// <summary>
		/// The null check under the lock means at most one read loop runs at a time;
		/// InternalDisconnect clears msgServerThread so a later Start can create a new one.
		/// Exceptions from the loop are logged, not rethrown.
		/// </summary>
		public virtual int Start()
		{
			m_CriticalSection.Lock(() =>
			{
				if (msgServerThread == null)
				{
					msgServerThread = Task.Run(async () =>
					{
						try
						{
							await ThreadProc();
						}
						catch (Exception e)
						{
							Log.WriteError(DebugCategory.Message, "ThreadProc Got exception: {0}", e.Message);
							Log.WriteException(DebugCategory.Message, e);
						}
					});
				}
			});

			return PrxNetClientDef.S_OK;
		}

		/// <summary>
		/// A zero code becomes a fixed default, unless m_ConnectionResult has its sign bit set (a
		/// failure such as E_FAIL from a connect failure), in which case that failure is reported
		/// instead.
		/// </summary>
		public int Stop(int ErrorCode = 0)
		{
			if (ErrorCode == 0)
			{
				// unchecked is needed because the constant is above Int32.MaxValue.
				ErrorCode = unchecked((int)0xC004C053);
				if ((m_ConnectionResult & (1 << 31)) != 0)
					ErrorCode = m_ConnectionResult;
			}
			return StopWithError(ErrorCode);
		}

		public bool RequestStart()
		{
			if (application == null)
				return false;
			return application.RequestStartIncoming();
		}

		/// <summary>
		/// Blocks until writing is enabled, then loops: under the lock it refuses when not
		/// accepting requests, else takes a free slot, advances its ID and records the reply
		/// target. With no free slot it waits up to 30 seconds for m_Signal and tries again.
		/// Example: slot 3 starts with ID 3, so it issues 19, then 35; 35 &amp; 15 = 3 still names
		/// the slot.
		/// </summary>
		public int RequestMessageID(IMsgSrvReplyTarget ReplyTarget, out uint ID)
		{
			ID = 0;

			m_BeginWriting.Wait();

			bool bDone = false;
			while (!bDone)
			{
				lock (m_CriticalSection)
				{
					if (!m_ReadyToAcceptRequests)
					{
						Log.WriteError(DebugCategory.Message, "RequestMessageID refused request because ReadyToAcceptRequests=FALSE");
						return PrxNetClientDef.E_NET_TRANSPORT_NOT_CONNECTED;
					}

					// Recorded only so that FreeRequest can log which task held the section when
					// it warns.
					m_CriticalSection.threadId = Task.CurrentId.GetValueOrDefault(-1);

					var nRequestSlot = GetRequest();
					if (nRequestSlot != -1)
					{
						var pRequest = m_Requests[nRequestSlot];
						do
						{
							// The ID advances by the full power-of-two step, so low bits keep the
							// slot index while the high bits tell apart successive uses of the
							// same slot.
							pRequest.m_ID += m_nInc;
						} while (pRequest.m_ID == 0);
						pRequest.m_ReplyTarget = ReplyTarget;
						ID = pRequest.m_ID;
						bDone = true;
						// continue drops out of the lock block and ends the loop at once, since
						// bDone is now true.
						continue;
					}
				}

				try
				{
					// The synchronous wait runs in its own task so a timeout can be applied; on
					// timeout the token cancels that waiter so it does not absorb a later m_Signal
					// meant for the retry.
					var cancel = new CancellationTokenSource();
					var signalTask = Task.Run(() =>
					{
						m_Signal.Wait(cancel.Token);
					});

					//wait a max of 30 seconds
					if (!signalTask.Wait(30000))
					{
						cancel.Cancel();
						Log.WriteWarning(DebugCategory.Message, "RequestMessageID wait on m_Signal timed out! Looping to try again...");
					}
				}
				catch (Exception e)
				{
					Log.WriteError(DebugCategory.Message, "RequestMessageID wait on m_Signal raised exception: {0}", e.Message);
				}
			}

			return PrxNetClientDef.S_OK;
		}

		/// <summary>
		/// Same slot-allocation logic as RequestMessageID, but it awaits instead of blocking and
		/// returns the status code together with the ID.
		/// </summary>
		public async Task<(int, uint)> RequestMessageIDAsync(IMsgSrvReplyTarget ReplyTarget)
		{
			uint ID = 0;

			await m_BeginWriting.WaitAsync();

			bool bDone = false;
			while (!bDone)
			{
				lock (m_CriticalSection)
				{
					if (!m_ReadyToAcceptRequests)
					{
						Log.WriteError(DebugCategory.Message, "RequestMessageIDAsync refused request because ReadyToAcceptRequests=FALSE");
						return (PrxNetClientDef.E_NET_TRANSPORT_NOT_CONNECTED, ID);
					}

					m_CriticalSection.threadId = Task.CurrentId.GetValueOrDefault(-1);

					var nRequestSlot = GetRequest();
					if (nRequestSlot != -1)
					{
						var pRequest = m_Requests[nRequestSlot];
						do
						{
							pRequest.m_ID += m_nInc;
						} while (pRequest.m_ID == 0);
						pRequest.m_ReplyTarget = ReplyTarget;
						ID = pRequest.m_ID;
						bDone = true;
						continue;
					}
				}

				try
				{
					//wait a max of 30 seconds
					var cancel = new CancellationTokenSource();
					// A false result from TimeoutAfterDontTrow is treated as the 30-second
					// timeout, and the pending wait is then cancelled.
					if (!await m_Signal.WaitAsync(cancel.Token).TimeoutAfterDontTrow(TimeSpan.FromMilliseconds(30000)))
					{ 
						cancel.Cancel();
						Log.WriteWarning(DebugCategory.Message, "RequestMessageIDAsync wait on m_Signal timed out! Looping to try again...");
					}
				}
				catch (Exception e)
				{
					Log.WriteError(DebugCategory.Message, "RequestMessageIDAsync wait on m_Signal raised exception: {0}", e.Message);
				}
			}

			return (PrxNetClientDef.S_OK, ID);
		}

		/// <summary>
		/// The caller must already have set the message ID (normally from RequestMessageID) if it
		/// expects a reply to be routed back.
		/// </summary>
		public int Request(Message message)
		{
			DebugMessage("Request sending message: ", message);
			return PutMessage(message);
		}

		public async Task<int> RequestAsync(Message message)
		{
			DebugMessage("RequestAsync sending message: ", message);

			return await PutMessageAsync(message);
		}

		/// <summary>
		/// The order matters: the error is sent to the peer first, while the connection is still
		/// open, then data is closed, subclass hooks run, and the teardown waits for the read loop.
		/// </summary>
		public int StopWithError(int ErrorCode)
		{
			Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] StopWithError(0x{1:x})", GetHashCode(), ErrorCode);
			SendErrorCode(ErrorCode);
			CloseData(ErrorCode);
			OnDisconnect();
			InternalDisconnect();
			return PrxNetClientDef.S_OK;
		}

		/// <summary>
		/// CompareExchange stores the code only while the stored value is still S_OK. Passing S_OK
		/// leaves it unchanged and sends nothing, so only the first failure code is sent.
		/// </summary>
		public void SendErrorCode(int ErrorCode)
		{
			//don't allow 2 fyis to be send
			if (Interlocked.CompareExchange(ref m_FYIErrorCode, ErrorCode, PrxNetClientDef.S_OK) == PrxNetClientDef.S_OK && ErrorCode != PrxNetClientDef.S_OK)
				application.SendError(ErrorCode);
		}

		/// <summary>
		/// Used by request targets to answer incoming requests; it takes the same lock as
		/// PutMessage so a reply is never written in the middle of another frame, and the writer
		/// leaves the stream open.
		/// </summary>
		public int Reply(Message message)
		{
			using (m_PutMessageInterlock.Lock())
			{
				using (var writer = new BinaryWriter(outgoingStream, Encoding.UTF8, true))
				{
					message.Write(writer, m_UseV2Headers);
					return PrxNetClientDef.S_OK;
				}
			}
		}

		/// <summary>
		/// Always reports ID 0 with a fixed failure code.
		/// </summary>
		public int ReplyTargetID(out int ID)
		{
			ID = 0;
			return unchecked((int)0x80004001);
		}

		public object ReplyTarget { get; set; }

		#endregion
		public ConnectionInfo CurrentConnection
		{
			get
			{
				if (application == null)
					return null;
				return application.CurrentConnection;
			}
		}

		/// <summary>
		/// Client-side connect: resets the events and flags so a reused instance starts clean,
		/// builds a new ClientApplication and hooks nine handlers. It returns S_OK without looking
		/// at application.Connect; the outcome reaches callers through the ConnectSucceeded or
		/// ConnectFailed events.
		/// </summary>
		public int Connect(string Protocol,
			int Port,
			string Application,
			string Station,
			ItemNameType ItemType,
			string Item,
			string Username,
			string Password,
			MediumType ReadableStream,
			MediumType WritableStream,
			int ReadableStreamProtocolVersion)
		{
			Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] connecting to {1} on port {2}...", GetHashCode(), Station, Port);

			m_BeginReading.Reset();
			m_BeginWriting.Reset();
			m_OnServerSideOfConnection = false;
			m_TerminateThread = false;
			m_ConnectSucceededFired = false;
			m_GotFirstRequestStart = false;

			application = new ClientApplication(false, null, m_AutoStart, m_AutoStop, AppSpecificProcessId);

			application.ConnectFailed += OnAppConnectFailed;
			application.ConnectSucceeded += OnAppConnectSucceeded;
			application.Disconnected += OnAppDisconnected;
			application.ConnectionProgress += OnAppConnectionProgress;
			application.GeneralFailureError += OnAppGeneralFailureError;
			application.MediumStart += OnAppMediumStart;
			application.RequestStart += OnAppRequestStart;
			application.BeginReading += OnAppBeginReading;
			application.RequestStop += OnAppRequestStop;

			application.AllowUntrustedCertificate = AllowUntrustedCertificate;
			application.ProgramName = ProgramName;
			// An empty display name is passed to the application as null.
			application.NetworkName = string.IsNullOrEmpty(DisplayName) ? null : DisplayName;
			application.EnduserClientAddr = EnduserClientAddr;
			
			// Only replaces the application's IDs when an override was actually set.
			if(OverriddenInteroperabilityIds != null)
				application.OverriddenInteroperabilityIds = OverriddenInteroperabilityIds;

			application.Connect(
				Protocol,
				Port,
				Application,
				Station,
				"",
				ItemType,
				Item,
				Username,
				Password,
				ReadableStream,
				WritableStream,
				ReadableStreamProtocolVersion,
				null);

			return PrxNetClientDef.S_OK;
		}
		
		public ushort[] OverriddenInteroperabilityIds { get; set; }

		public int ProtocolVersionForV2Headers
		{
			get
			{
				return protocolVersionForV2Headers;
			}
			set
			{
				protocolVersionForV2Headers = value;
			}
		}

		/// <summary>
		/// Same teardown as StopWithError, except no error is sent to the peer and CloseData gets
		/// S_OK.
		/// </summary>
		public int Disconnect()
		{
			Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] Disconnect()", GetHashCode());
			CloseData(PrxNetClientDef.S_OK);
			OnDisconnect();
			InternalDisconnect();
			return PrxNetClientDef.S_OK;
		}

		/// <summary>
		/// Picks up the outgoing stream and opens the write gate first, so request IDs can be
		/// handed out before reading starts. It then waits for BeginReading and, only if the
		/// connection result is a success, reads and dispatches messages until it terminates.
		/// </summary>
		private async Task ThreadProc()
		{
			Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] ThreadProc starting...", GetHashCode());

			// InternalDisconnect may already have run before this task started.
			if (m_TerminateThread)
				return;

			outgoingStream = application.OutgoingStream;
			m_BeginWriting.Set();

			await m_BeginReading.WaitAsync();

			// InternalDisconnect also sets m_BeginReading to release this wait, so the terminate
			// flag is what tells a teardown apart from a real start.
			if (m_TerminateThread)
			{
				return;
			}

			// When the connection result is a failure, the loop and its cleanup in finally are
			// skipped entirely.
			if (HRESULT.SUCCEEDED(m_ConnectionResult))
			{
				Log.WriteInfo(DebugCategory.Message, "ThreadProc entering loop to process requests...");

				Message message = null;
				int hrMessage = PrxNetClientDef.S_OK;

				try
				{
					while (!m_TerminateThread)
					{
						// The section is only taken with Lock() after a message has arrived, so
						// the awaited read does not run while holding it.
						SimpleLock critlock = new SimpleLock(ref m_CriticalSection, false);

						(hrMessage, message) = await GetMessageAsync();

						// A failed read ends the loop and stops new request IDs from being issued.
						if (HRESULT.FAILED(hrMessage))
						{
							Log.WriteInfo(DebugCategory.Message, "ThreadProc Terminating thread.");
							m_ReadyToAcceptRequests = false;
							m_TerminateThread = true;
						}

						if (m_TerminateThread)
						{
							critlock.Unlock();
							break;
						}

						// A status of 1 means a restart: there is no message, so dispatch is
						// skipped and the next read uses the stream supplied by OnAppBeginReading.
						if (hrMessage != 1)
						{
							DebugMessage("Thread got GetMessage:", message);

							critlock.Lock();

							if (message.IsResult)
							{
								// The low bits of the ID give the slot, e.g. ID 0x23 & 0xF = 3.
								int nRequestSlot = (int)(message.ID & m_nMask);

								// Slot 0 only matches IDs with zero low bits, such as ID 0, which
								// no waiting caller owns.
								if (nRequestSlot != 0)
								{
									var pRequest = m_Requests[nRequestSlot];
									var pReplyTarget = pRequest.m_ReplyTarget;

									if (pRequest.m_IsFree)
									{
										Log.WriteError(DebugCategory.Message, "ThreadProc error processing message result, request slot({0}) IS MARKED FREE", nRequestSlot);
									}
									else if (pReplyTarget == null)
									{
										Log.WriteError(DebugCategory.Message, "ThreadProc error processing message result, request slot({0}) NO REPLY TARGET", nRequestSlot);
									}
									else
									{
										Log.WriteDebug(DebugCategory.Message, "ThreadProc processing message result, request slot({0})", nRequestSlot);
									}

									/* We MUST unlock the critical section first here
									   because otherwise the application may call to
									   another request function reentrantly from
									   the land of Reply */
									critlock.Unlock();

									// Only an ASMSG_RESULT message frees the slot; other result
									// messages leave it held, so further replies with the same ID
									// still reach the same target.
									if (!pRequest.m_IsFree && pReplyTarget != null)
									{
										m_CountReplysHandled++;
										var hr = pReplyTarget.Reply(message);
										if (HRESULT.FAILED(hr))
										{
											Log.WriteError(DebugCategory.Message, "ThreadProc error processing message reply, request slot({0}), error(0x{1:X})", nRequestSlot, hr);
										}
										if (message.Type == PrxNetClientDef.ASMSG_RESULT)
										{
											// The target is cleared before FreeRequest, which
											// warns if one is still set; m_Signal then wakes one
											// caller waiting for a slot.
											m_CriticalSection.Lock(() =>
											{
												Log.WriteDebug(DebugCategory.Message, "ThreadProc freeing reply, request slot({0})", nRequestSlot);
												pRequest.m_ReplyTarget = null;
												FreeRequest(nRequestSlot);
												m_Signal.Set();
											});
										}
									}
									else
									{
										Log.WriteInfo(DebugCategory.Message, "ThreadProc IGNORING reply, request slot({0}) because bIsFree={1} and pReplyTarget={2}", nRequestSlot, pRequest.m_IsFree, pReplyTarget);
										m_CountReplysIgnored++;
									}
								}
								else
								{
									critlock.Unlock();
									Log.WriteInfo(DebugCategory.Message, "ThreadProc IGNORING reply, request slot({0}) because slot is zero", nRequestSlot);
									m_CountReplysIgnored++;
								}
							}
							else
							{
								// Incoming requests are routed by their target slot to a
								// registered target, with this object as the reply target so the
								// answer goes out through Reply.
								int nRequestTargetSlot = (int)message.TargetSlot;

								IMsgSrvReplyTarget pReplyTo = this;
								IMsgSrvRequestTarget pRequestTo = null;
								try
								{
									m_RequestTargets.TryGetValue(nRequestTargetSlot, out pRequestTo);
								}
								catch (Exception)
								{
								}
								if (pRequestTo != null)
								{
									m_CountRequestsHandled++;
								}
								else
								{
									Log.WriteError(DebugCategory.Message, "ThreadProc no request target for issuing request!");
									m_CountRequestsIgnored++;
								}

								/* We MUST unlock the critical section first here
								   because otherwise the application may call to
								   another request function reentrantly from
								   the land of Request */
								critlock.Unlock();


								if (pRequestTo != null)
								{
									var hr = pRequestTo.Request(message, pReplyTo);
									if (HRESULT.FAILED(hr))
									{
										Log.WriteError(DebugCategory.Message, "ThreadProc error processing message request, error(0x{0:X})", hr);
									}
								}
							}

							Log.WriteDebug(DebugCategory.Message, "ThreadProc message processing complete");
							message = null;
						}
					}
				}
				catch (Exception e)
				{
					Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] Thread caught exception!", GetHashCode());
					Log.WriteException(DebugCategory.Message, e);
				}
				finally
				{
					Log.WriteInfo(DebugCategory.Message, "MessageServer[0x{0:x}] Thread exited loop, cleaning up!", GetHashCode());

					// Every caller still waiting on a reply gets a disconnect message, so none of
					// them wait forever after the loop ends.
					SignalAllRequests();

					// On the client side only the flag is restored; Connect sets it to false again
					// on the next connect.
					if (m_OnServerSideOfConnection)
						CloseData(hrMessage);
					else
						m_OnServerSideOfConnection = true;
				}
			}
		}

		/// <summary>
		/// Reads one message synchronously. On a read error it either waits for BeginReading and
		/// returns 1 when a restart is pending, or returns a peer-disconnect error.
		/// </summary>
		protected virtual int GetMessage(ref Message message)
		{
			var hr = PrxNetClientDef.S_OK;

			try
			{
				using (var Reader = new BinaryReader(incomingStream, Encoding.UTF8, leaveOpen: true))
				{
					message = new Message(Reader, m_UseV2Headers);
				}
			}
			catch (Exception e)
			{
				Log.WriteException(DebugCategory.Message, e);

				if (m_Restart)
				{
					Log.WriteInfo(DebugCategory.Message, "GetMessage: Restart is set, waiting for OnAppBeginReading");

					m_Restart = false;
					m_BeginReading.Wait();

					Log.WriteInfo(DebugCategory.Message, "GetMessage: Restarting");
					hr = 1;
				}
				else
				{
					Log.WriteInfo(DebugCategory.Message, "GetMessage: Returning error");
					hr = PrxNetClientDef.E_NETSESSION_PEER_DISCONNECT;
				}
			}

			return hr;
		}

		/// <summary>
		/// A null message from ReadMessage is handled like a read exception. The result is 1 with
		/// no message after a restart, or a peer-disconnect error otherwise.
		/// </summary>
		protected virtual async Task<(int, Message)> GetMessageAsync()
		{
			try
			{
				var message = await Message.ReadMessage(incomingStream, m_UseV2Headers);

				if (message != null)
					return (PrxNetClientDef.S_OK, message);
			}
			catch (Exception e)
			{
				Log.WriteException(DebugCategory.Message, e);
			}
				
			if (m_Restart)
			{
				Log.WriteInfo(DebugCategory.Message, "GetMessageAsync: Restart is set, waiting for OnAppBeginReading()");

				// Cleared before waiting so that a later read failure on the new stream ends the
				// loop instead of waiting again.
				m_Restart = false;
				await m_BeginReading.WaitAsync();

				Log.WriteInfo(DebugCategory.Message, "GetMessageAsync: Restarting");
				
				return (1, null);
			}
			
			Log.WriteError(DebugCategory.Message, "GetMessageAsync: Returning error E_NETSESSION_PEER_DISCONNECT");
			return (PrxNetClientDef.E_NETSESSION_PEER_DISCONNECT, null);
		}


		/// <summary>
		/// Returns a not-connected error when no outgoing stream is set yet; otherwise the whole
		/// message is written under the put lock so concurrent senders cannot interleave bytes.
		/// </summary>
		protected virtual int PutMessage(Message message)
		{
			if (outgoingStream == null)
				return PrxNetClientDef.E_NET_TRANSPORT_NOT_CONNECTED;

			//statistical counters
			Interlocked.Increment(ref m_lPutMessageCounter);
			if (message.Type == PrxNetClientDef.ASMSG_DB_ROW)
				Interlocked.Increment(ref m_lPutMessageDbRowCounter);

			using (m_PutMessageInterlock.Lock())
			{
				using (var writer = new BinaryWriter(outgoingStream, Encoding.UTF8, true))
				{
					message.Write(writer, m_UseV2Headers);
				}
			}

			return PrxNetClientDef.S_OK;
		}


		/// <summary>
		/// Async version of PutMessage, with the same null check, counters and exclusive lock, held
		/// across the awaited write.
		/// </summary>
		protected virtual async Task<int> PutMessageAsync(Message message)
		{
			if (outgoingStream == null)
				return PrxNetClientDef.E_NET_TRANSPORT_NOT_CONNECTED;

			//statistical counters
			Interlocked.Increment(ref m_lPutMessageCounter);
			if (message.Type == PrxNetClientDef.ASMSG_DB_ROW)
				Interlocked.Increment(ref m_lPutMessageDbRowCounter);
			
			using (await m_PutMessageInterlock.LockAsync())
			{
				await message.WriteAsync(outgoingStream, m_UseV2Headers);
			}

			return PrxNetClientDef.S_OK;
		}

		// All these are just stubs which are overridden in the derived classes
		protected virtual void OnConnect()
		{
		}

		protected virtual void OnRequestStart()
		{
		}

		protected virtual void OnRequestStop()
		{
		}

		protected virtual void OnDisconnect()
		{
		}


		protected virtual void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs e)
		{
		}

		protected virtual void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs e)
		{
		}

		/// <summary>
		/// Resets the result to its initial value, runs the subclass hook and the full teardown,
		/// then passes the HRESULT from the event on to subscribers.
		/// </summary>
		private void OnAppDisconnected(object sender, DisconnectedEventArgs e)
		{
			m_ConnectionResult = 1;
			OnDisconnect();
			InternalDisconnect();

			NotifyDisconnected(e.HResult);
		}

		/// <summary>
		/// Starts the read loop once the connection is up. With AutoStart set and the application
		/// not having auto-started, RequestStart is issued and the success event is left to
		/// OnAppRequestStart; otherwise it is raised here.
		/// </summary>
		private void OnAppConnectSucceeded(object sender, ConnectedEventArgs e)
		{
			OnConnect();

			m_ConnectionResult = PrxNetClientDef.S_OK;

			Start();
			
			// fire off the start right away as that is all the client app expects to do
			if (m_AutoStart && !application.DidAutoStart)
				RequestStart();
			else
				NotifyConnectSucceeded();
		}

		private void OnAppConnectFailed(object sender, ErrorEventArgs e)
		{
			m_ConnectionResult = HRESULT.E_FAIL;
			NotifyConnectFailed(e.Exception);
		}

		/// <summary>
		/// The progress state is stored as the connection result, so a later Stop(0) uses it as the
		/// error code if its sign bit is set.
		/// </summary>
		private void OnAppConnectionProgress(object sender, ConnectionProgressEventArgs e)
		{
			m_ConnectionResult = (int)e.Progress;
			NotifyConnectionProgress(e.Progress);
		}

		private void OnAppGeneralFailureError(object sender, ErrorEventArgs e)
		{
			m_ConnectionResult = HRESULT.E_FAIL;
			NotifyGeneralFailureError(e.Exception);
		}

		/// <summary>
		/// A start after the first one, while the loop is running, is a restart. Setting m_Restart
		/// makes the failing read on the old stream wait for BeginReading instead of ending the
		/// loop, and outstanding requests are failed first. Example: with the threshold at 3 and a
		/// requested version of 3, V2 headers are turned on; at the default Int32.MaxValue they
		/// stay off.
		/// </summary>
		private void OnAppRequestStart(object sender, EventArgs e)
		{
			Log.WriteDebug(DebugCategory.Message, "OnAppRequestStart");

			if (m_GotFirstRequestStart && !m_TerminateThread)
			{
				Log.WriteDebug(DebugCategory.Message, "OnAppRequestStart setting m_Restart and resetting m_BeginReading");

				m_Restart = true;

				m_BeginReading.Reset();
				SignalAllRequests();

				outgoingStream = application.OutgoingStream;
			}

			m_GotFirstRequestStart = true;

			m_UseV2Headers = application.OutgoingMediumRequestedVersion >= protocolVersionForV2Headers;
			m_ReadyToAcceptRequests = true;
			OnRequestStart();

			// After a RequestStop the incoming side has to be requested again before the medium
			// start sequence is sent.
			if (m_Stopped)
			{
				application.RequestStartIncoming();
				m_Stopped = false;
			}

			application.SendMediumStartSequence();

			if (m_AutoStart)
				NotifyConnectSucceeded();
		}

		/// <summary>
		/// Replaces the whole mask with the value from the event; rights are not combined with
		/// earlier masks.
		/// </summary>
		private void OnAppRestrictRights(object sender, WireProtocolRestrictRights e)
		{
			Log.WriteDebug(DebugCategory.Message, "OnAppRestrictRights rights mask {0}", e.RightsMask);
			RightsMask = e.RightsMask;
		}

		private void OnAppMediumStart(object sender, EventArgs e)
		{
			Log.WriteDebug(DebugCategory.Message, "OnAppMediumStart");
		}

		/// <summary>
		/// Picks up both streams before setting the events, so the released loop and writers see
		/// the new streams.
		/// </summary>
		private void OnAppBeginReading(object sender, EventArgs e)
		{
			Log.WriteDebug(DebugCategory.Message, "OnAppBeginReading called.");
			incomingStream = application.IncomingStream;
			outgoingStream = application.OutgoingStream;

			Log.WriteDebug(DebugCategory.Message, "OnAppBeginReading setting m_BeginReading");
			m_BeginReading.Set();
			m_BeginWriting.Set();
		}

		/// <summary>
		/// Blocks new request IDs before the subclass hook runs, and sets m_Stopped so the next
		/// RequestStart asks for incoming data again.
		/// </summary>
		private void OnAppRequestStop(object sender, EventArgs e)
		{
			Log.WriteDebug(DebugCategory.Message, "OnAppRequestStop");

			m_ReadyToAcceptRequests = false;
			OnRequestStop();
			m_Stopped = true;

			application.ResetOutgoingStream();
			application.SendMediumStopSequence();
		}

		private void OnAppViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs e)
		{
			OnViewerEnteredJoint(e);
		}

		private void OnAppViewerLeftJoint(object sender, WireProtocolViewerEnteredJointArgs e)
		{
			OnViewerLeftJoint(e);
		}

		/// <summary>
		/// Fires at most once per connect, since Connect resets the flag; with no subscriber the
		/// flag stays clear, so a later call can still fire.
		/// </summary>
		protected void NotifyConnectSucceeded()
		{
			if (ConnectSucceeded != null && !m_ConnectSucceededFired)
			{
				m_ConnectSucceededFired = true;
				ConnectSucceeded(this, new ConnectedEventArgs());
			}
		}

		protected void NotifyConnectFailed(Exception Error)
		{
			ConnectFailed?.Invoke(this, new ErrorEventArgs(Error));
		}

		protected void NotifyGeneralFailureError(Exception Error)
		{
			GeneralFailureError?.Invoke(this, new ErrorEventArgs(Error));
		}

		protected void NotifyDisconnected(int hResult)
		{
			Disconnected?.Invoke(this, new DisconnectedEventArgs(hResult));
		}

		protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState Progress)
		{
			ConnectionProgress?.Invoke(this, new ConnectionProgressEventArgs(Progress));
		}




		// These are stubs which we override in the derived classes
		protected virtual void CloseData(int ErrorCode)
		{
		}








		/// <summary>
		/// Closes the application and removes the handlers; the viewer-joint and rights handlers
		/// are removed only on the server side, the one path that adds them. Then it sets the
		/// terminate flag and both events to release a loop or writers that are blocked, and waits
		/// up to 30 seconds for the loop before clearing it so Start can run again.
		/// </summary>
		private void InternalDisconnect()
		{
			Log.WriteInfo("MessageServer[0x{0:x}] InternalDisconnect {1} via {2}, {3}",
				GetHashCode(), CurrentConnection?.Station, CurrentConnection?.Protocol, CurrentConnection?.Application);

			if (application != null)
			{
				application.Close(false);
				application.ConnectFailed -= OnAppConnectFailed;
				application.ConnectSucceeded -= OnAppConnectSucceeded;
				application.Disconnected -= OnAppDisconnected;
				application.ConnectionProgress -= OnAppConnectionProgress;
				application.GeneralFailureError -= OnAppGeneralFailureError;
				application.MediumStart -= OnAppMediumStart;
				application.RequestStart -= OnAppRequestStart;
				application.BeginReading -= OnAppBeginReading;
				application.RequestStop -= OnAppRequestStop;

				if (m_OnServerSideOfConnection)
				{
					application.ViewerEnteredJoint -= OnAppViewerEnteredJoint;
					application.ViewerLeftJoint -= OnAppViewerLeftJoint;
					application.RestrictRights -= OnAppRestrictRights;
				}
			}

			m_TerminateThread = true;
			m_BeginReading.Set();
			m_BeginWriting.Set();

			if (msgServerThread != null)
			{
				msgServerThread.Wait(30000); //wait a max of 30 seconds
				msgServerThread = null;
			}

			ReplyTarget = null;
		}

		/// <summary>
		/// For each slot 1..15 that still has a reply target, it sends a synthetic disconnect
		/// message with ID 0, then frees the slot and wakes one waiter. The section is released
		/// around each Reply so the target can call back into this object.
		/// </summary>
		private void SignalAllRequests()
		{
			SimpleLock critlock = new SimpleLock(ref m_CriticalSection, true);

			Log.WriteInfo(DebugCategory.Message, "SignalAllRequests");

			Message message = new Message(0, PrxNetClientDef.ASMSG_ERR_DISCONNECT, null);

			for (int nRequestSlot = 1; nRequestSlot < MAX_REQUESTS; nRequestSlot++)
			{
				var pRequest = m_Requests[nRequestSlot];

				if (pRequest.m_ReplyTarget != null)
				{
					//  Note that we MUST copy the pReplyTarget reference here, because 
					//  pRequest.m_ReplyTarget will be reset by the Reply callback.
					Log.WriteDebug(DebugCategory.Message, "SignalAllRequests replying with disconnect, request slot({0})", nRequestSlot);
					var pReplyTarget = pRequest.m_ReplyTarget;
					critlock.Unlock();
					pReplyTarget.Reply(message);
					critlock.Lock();
					pRequest.m_ReplyTarget = null;
					FreeRequest(nRequestSlot);
					m_Signal.Set();
				}
			}

			critlock.Unlock();
		}

		// These require m_CriticalSection to be locked by the caller

		private int GetRequest()
		{
			int nRequestSlot = m_nFreeRequest;
			if (nRequestSlot != -1)
			{
				m_Requests[nRequestSlot].m_IsFree = false;
				m_nFreeRequest = m_Requests[nRequestSlot].m_Next;
				m_Requests[nRequestSlot].m_Next = -1;
			}
			Log.WriteDebug(DebugCategory.Message, "GetRequest returns {0}", nRequestSlot);
			return nRequestSlot;
		}

		/// <summary>
		/// Pushes the slot onto the head of the list, so the most recently freed slot is the next
		/// one handed out. Slot 0, a double free or a target still set is only logged; the slot is
		/// freed anyway.
		/// </summary>
		private void FreeRequest(int i)
		{
			if (i == 0 || m_Requests[i].m_IsFree || m_Requests[i].m_ReplyTarget != null)
			{
				Log.WriteWarning(DebugCategory.Message, "FreeRequest called in ERROR: i={0}, IsFree={1}, ReplyTarget={2}, OwnerThreadId={3}",
					i,
					m_Requests[i].m_IsFree,
					m_Requests[i].m_ReplyTarget == null ? "null" : m_Requests[i].m_ReplyTarget.ToString(),
					 m_CriticalSection.threadId);
			}

			m_Requests[i].m_IsFree = true;
			m_Requests[i].m_Next = m_nFreeRequest;
			m_nFreeRequest = i;
		}

		/// <summary>
		/// m_nInc doubles from 1 to 2, 4, 8, 16 and stops at the first power of two not below
		/// MAX_REQUESTS, giving mask 15. Freeing slots 1 to 15 in order leaves the list as 15, 14,
		/// ..., 1, so the first ID issued comes from slot 15.
		/// </summary>
		private void InitRequests()
		{
			m_nInc = 1;
			while (m_nInc < MAX_REQUESTS)
				m_nInc <<= 1;   //  Increment in powers of two to give MaxRequests uniqueness

			m_nMask = m_nInc - 1;
			m_Requests = new RequestSlot[MAX_REQUESTS];

			m_nFreeRequest = -1;

			m_Requests[0] = new RequestSlot();

			m_Requests[0].m_IsFree = false;
			m_Requests[0].m_ID = 0; //  Ensures errors respond with no reply, since ID = 0
			m_Requests[0].m_Next = 0; //  We never dereference this one..
			m_Requests[0].m_ReplyTarget = null;

			m_CriticalSection.Lock(() =>
			{
				for (int i = 1; i < MAX_REQUESTS; i++)
				{
					m_Requests[i] = new RequestSlot();
					m_Requests[i].m_IsFree = false; //so that FreeRequest doesnt break
					m_Requests[i].m_ID = (uint)i;
					m_Requests[i].m_ReplyTarget = null;
					FreeRequest(i);
				}
			});
		}
		
		public ClientApplication DirectAccessASF => application;

		public ClientApplication ClientApp => application;

		public uint RightsMask { get; set; }

		/// <summary>
		/// Builds a readable name for the message type and logs it with its slot, ID and size. Some
		/// branches read from the message, so the reader is rewound at the end.
		/// </summary>
		private void DebugMessage(string prefix, Message message)
		{
			var opcodestring = "";
			// Only the invoke command for slot 0 is named; invokes for other slots fall through to
			// the unknown case.
			if (message.Type == (Message.MakeSlotCommand(PrxNetClientDef.ASMSG_RPC_CMD_INVOKE, 0)))
			{
				var rpcCommand = new RpcCommand(message);
				opcodestring = $" = MSG_RPC_CMD_INVOKE nFunction={rpcCommand.Function}";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_ERR_DISCONNECT)
				opcodestring = " = MSG_ERR_DISCONNECT!";

			else if (message.Type == PrxNetClientDef.ASMSG_RESULT)
			{
				// At least 8 bytes means a result code followed by data, 4 to 7 means the code
				// alone; anything shorter adds no description.
				if (message.Size >= 8)
					opcodestring = $" = MSG_RESULT with data, hr={message.Result:X}";
				else if (message.Size >= 4)
					opcodestring = $" = MSG_RESULT hr={message.Result:X}";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_DATASET)
			{
				if (message.Size > 0)
				{
					var pszDataset = Encoding.UTF8.GetString(message.Data, 0, (int)message.Size);
					opcodestring = $" = MSG_DB_DATASET({pszDataset})";
				}
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_FLAGS)
			{
				var nFlags = message.Reader.ReadUInt16();
				opcodestring = $" = MSG_DB_FLAGS({nFlags:X})";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_QUERY)
				opcodestring = $" = MSG_DB_QUERY";

			else if (message.Type == PrxNetClientDef.ASMSG_DB_QUERYEX)
			{
				var nFields = new Record(message.Data).GetNumFields();
				opcodestring = $" = MSG_DB_QUERYEX({nFields} params)";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_SET)
			{
				var nFields = new Record(message.Data).GetNumFields();
				opcodestring = $" = MSG_DB_SET({nFields} fields)";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_GET)
				opcodestring = $" = MSG_DB_GET";

			else if (message.Type == PrxNetClientDef.ASMSG_DB_DELETE)
				opcodestring = $" = MSG_DB_DELETE";

			else if (message.Type == PrxNetClientDef.ASMSG_DB_SET_GET)
			{
				var nFields = new Record(message.Data).GetNumFields();
				opcodestring = $" = MSG_DB_SET_GET({nFields} fields)";
			}

			else if (message.Type == PrxNetClientDef.ASMSG_DB_NOTIFICATION)
				opcodestring = $" = MSG_DB_NOTIFICATION";

			else if (message.Type == PrxNetClientDef.ASMSG_DB_DELETEEX)
				opcodestring = $" = MSG_DB_DELETEEX";

			else if (message.Type == PrxNetClientDef.ASMSG_DB_ROW)
			{
				var nFields = new Record(message.Data).GetNumFields();
				opcodestring = $" = MSG_DB_ROW({nFields} fields)";
			}

			else
				opcodestring = $" = @@UNKNOWN!";

			Log.WriteInfo(DebugCategory.Message, "{0} slot({1}), id(0x{2:X4}), type(0x{3,8:X8}), size({4}){5}", prefix, (message.ID & m_nMask), message.ID, message.Type, message.Size, opcodestring);

			// Rewinds the reader so that the handler receiving the message reads it from the start
			// after the DB_FLAGS branch has read from it.
			message.Reader.BaseStream.Seek(0, SeekOrigin.Begin);
		}

		/// <summary>
		/// Created on first use and bound to this instance.
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger(Debug.Log, this);
				return instanceLogger;
			}
		}

		/// <summary>
		/// One reply slot: m_Next links free slots (-1 ends the list), m_ID is the last ID issued
		/// from the slot, and m_ReplyTarget is set while a reply is still expected.
		/// </summary>
		private class RequestSlot
		{
			public bool m_IsFree;
			public int m_Next;
			public UInt32 m_ID;
			public IMsgSrvReplyTarget m_ReplyTarget;
		}
	}
}
