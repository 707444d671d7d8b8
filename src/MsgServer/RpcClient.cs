using System;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    //  Sends an outgoing RPC over a MessageServer and waits for its reply.
    //  There is a parallel structure RpcCommand which represents an outgoing RPC and RpcReply which represents an incoming one
    public class RpcClient : IMsgSrvReplyTarget
    {
        RpcCommand request_;
        RpcReply reply_;
        MessageServer messageServer_;
        AsyncAutoResetEvent done_;
        int result_;
        public object ReplyTarget { get; set; }

        /// <summary>
        /// The constructor only encodes the function. Parameters must be added before one of the
        /// Invoke methods is called.
        /// </summary>
        public RpcClient(MessageServer messageserver, UInt32 function)
        {
            Log.WriteInfo(DebugCategory.RPC, "RpcClient encoding outgoing function ({0})", function);
            messageServer_ = messageserver;
            done_ = new AsyncAutoResetEvent(false);
            result_ = 0;
            request_ = new RpcCommand(function);
        }

        /// <summary>
        /// Add a string to the parameters to be sent. 
        /// </summary>
        /// <param name="str">The string to add as a parameter</param>
        public void AddParam(string str)
        {
            request_.AddParam(str);
        }

        /// <summary>
        /// Add an integer to the as an input parameter.
        /// </summary>
        /// <param name="n">The integer to add as a parameter.</param>
        public void AddParam(int n)
        {
            request_.AddParam(n);
        }

        /// <summary>
        /// Add a long to the as an input parameter.
        /// </summary>
        /// <param name="n">The integer to add as a parameter.</param>
        public void AddParam(long n)
        {
            request_.AddParam(n);
        }

        /// <summary>
        /// Add a record.
        /// </summary>
        /// <param name="rec">The record to send.</param>
        public void AddParam(Record rec)
        {
            request_.AddParam(rec);
        }

        /// <summary>
        /// Add an indication there is an output parameter to be returned by the mointor
        /// </summary>
        /// <param name="fmtchar"></param>
        public void AddOutParam(byte fmtchar)
        {
            request_.AddOutParam(fmtchar);
        }

        /// <summary>
        /// Invoke the RPC.  This is a blocking call
        /// </summary>
        /// <returns></returns>
        public int Invoke()
        {
            // Needs a server, a command and a non-zero function. Otherwise it returns -1978727926
            // without sending anything.
            if (this.messageServer_ == null || this.request_ == null || this.request_.Function == 0)
            {
                return -1978727926;
            }

            int result = InvokeDoIt();
            if (HRESULT.FAILED(result))
            {
                return result;
            }
            // Waits 30000 ms, which is 30 seconds. A send failure or a timeout returns its own
            // code, and only a completed wait returns the code Reply stored in result_.
            result = Wait(30000);
            if (HRESULT.FAILED(result))
            {
                return result;
            }

            return result_;
        }

        /// <summary>
        /// Invokes the RPC asynchronously.
        /// </summary>
        /// <returns></returns>
        public async Task<int> InvokeAsync()
        {
            if (this.messageServer_ == null || this.request_ == null || this.request_.Function == 0)
            {
                return -1978727926;
            }

            int result = await InvokeDoItAsync();
            if (HRESULT.FAILED(result))
            {
                return result;
            }
            result = await WaitAsync(30000);
            if (HRESULT.FAILED(result))
            {
                return result;
            }

            return result_;
        }

        /// <summary>
        /// Invoke an RPC call, returning without waiting for a reply (the rest of the data is discarded).
        /// </summary>
        /// <returns>Status of the request</returns>
        public int InvokeNoWait()
        {
            if (this.messageServer_ == null || this.request_ == null || this.request_.Function == 0)
            {
                return -1978727926;
            }
            // Fire and forget: send errors are not observed and no reply is awaited. A later reply
            // can still update result_, because this object is registered as the reply target.
            _ = Task.Run(async () => await InvokeDoItAsync());
            return 0;
        }
         

        private int InvokeDoIt()
        {
            Log.WriteInfo(DebugCategory.RPC, "InvokeDoIt invoking outgoing function ({0})", request_.Function);
            // Reset comes before the ID is requested, so a Set from an earlier call cannot satisfy
            // this wait.
            done_.Reset();
            UInt32 id;
            int result = messageServer_.RequestMessageID(this, out id);
            if (HRESULT.FAILED(result))
            {
                return result;
            }
            Message request = new Message();
            request.ID = id;
            request.SetMessage(Message.MakeSlotCommand(Const.MSG_SLOT_RPC, Const.MSG_RPC_CMD_INVOKE), request_.GetBytes());
            return messageServer_.Request(request);
        }

        private async Task<int> InvokeDoItAsync()
        {
            Log.WriteInfo(DebugCategory.RPC, "InvokeDoItAsync invoking outgoing function ({0})", request_.Function);
            done_.Reset();
            (int result, uint id) = await messageServer_.RequestMessageIDAsync(this);
            if (HRESULT.FAILED(result))
            {
                return result;
            }
            Message request = new Message();
            request.ID = id;
            request.SetMessage(Message.MakeSlotCommand(Const.MSG_SLOT_RPC, Const.MSG_RPC_CMD_INVOKE), request_.GetBytes());
            return await messageServer_.RequestAsync(request);
        }

        private int Wait(int ms)
        {
            // Blocks the caller. A false result means done_ was not set within ms.
            if (done_.WaitAsync().TimeoutAfterDontTrow(TimeSpan.FromMilliseconds(ms)).Result)
            {
                return 0;
            }
            return -1978728180;
        }

        private async Task<int> WaitAsync(int ms)
        {
            return (await done_.WaitAsync().TimeoutAfterDontTrow(TimeSpan.FromMilliseconds(ms))) ? 0 : -1978728180;
            

        }

        public int ResultCode
        {
            get { return result_; }
        }
        public object[] ResultParams
        {
            // reply_ is assigned only when a reply succeeded, so read this only after a successful
            // Invoke.
            get { return reply_.Params; }
        }

        public MessageServer MessageServer
        { 
            get { return this.messageServer_; } 
            set { this.messageServer_ = value; } 
        }

        public uint Function
        {
            get { return this.request_.Function; } 
            // This replaces the whole RpcCommand, which discards any parameters added so far.
            set { this.request_ = new RpcCommand(value); }
        }

        public int ReplyTargetID(out int ID)
        {
            ID = 0;
            return 0;
        }

        public int Reply(Message message)
        {
            switch (message.Type)
            {
                case (Const.MSG_RESULT):
                    result_ = message.Result;
                    Log.WriteInfo(DebugCategory.RPC, "Reply received result (0x{0:X})", result_);
                    // only unpack the reply when the call succeeded
                    if (HRESULT.SUCCEEDED(result_))
                    {
                        // Decoding uses the request's format so the output parameters line up with
                        // what was asked for.
                        reply_ = new RpcReply(message, request_.Format);
                    }
                    done_.Set();
                    break;
                case (Const.MSG_ERR_DISCONNECT):
                    Log.WriteWarning(DebugCategory.RPC, "Reply received disconnect!");
                    result_ = -1978727924;
                    done_.Set();
                    break;
                default:
                    Log.WriteError(DebugCategory.RPC, "Reply received unexpected result {0}", message.Type);
                    result_ = -1978727919; 
                    done_.Set();
                    break;
            }
            return (0);
        }

        InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }

        InstanceLogger instanceLogger;
    }
}
