/*
 * Holds the numeric protocol values shared by the message server code: message types, slot
 * numbers, database commands, dataset flags, RPC parameter type codes and header sizes.
 * RemoteTable and RpcClient build each outgoing command by passing MSG_SLOT_DB or MSG_SLOT_RPC
 * with a command to Message.MakeSlotCommand. Their Reply handlers then switch on MSG_RESULT,
 * MSG_ERR_DISCONNECT and MSG_DB_ROW.
 */
using System;

namespace Proxy.Mono.Transport.MsgServer
{
    public class Const
    {
        public const UInt32 MSG_VERSION = 2;
        public const UInt32 RPC_VERSION = 1;
        public const UInt32 RPC_MIN_VERSION = 1;
        /// <summary>
        /// MSG_RESULT ends a request: the Reply handlers store its result code and release the
        /// waiting caller, while MSG_ERR_DISCONNECT also releases it but with a failure code.
        /// </summary>
        public const UInt32 MSG_RESULT = 0x8000;
        public const UInt32 MSG_ERR_DISCONNECT = 0x8001;
        public const Int32 MSG_SLOT_DB = 1;
        public const Int32 MSG_SLOT_RPC = 2;
        public const UInt32 MSG_SLOT_GATEWAY_01 = 0xC1;
        public const UInt32 MSG_SLOT_GATEWAY_02 = 0xC2;
        public const UInt32 MSG_RPC_CMD_INVOKE = 0x00000000;
        /// <summary>
        /// Database commands share the 0x0001 high word; MSG_DB_DATASET and MSG_DB_FLAGS go out
        /// with message ID 0 ahead of the command that carries the real request ID.
        /// </summary>
        public const UInt32 MSG_DB_QUERY = 0x00010000;
        public const UInt32 MSG_DB_DATASET = 0x00010001;
        public const UInt32 MSG_DB_FLAGS = 0x00010002;
        public const UInt32 MSG_DB_SET = 0x00010003;
        public const UInt32 MSG_DB_GET = 0x00010004;
        public const UInt32 MSG_DB_DELETE = 0x00010005;
        public const UInt32 MSG_DB_SET_GET = 0x00010006;
        public const UInt32 MSG_DB_NOTIFICATION = 0x00010007;
        public const UInt32 MSG_DB_DELETEEX = 0x00010008;
        public const UInt32 MSG_DB_QUERYEX = 0x00010009;

        /// <summary>
        /// Rows arrive as MSG_DB_ROW messages before the final MSG_RESULT and never complete the
        /// request on their own.
        /// </summary>
        public const UInt32 MSG_DB_ROW = 0x00018000;

        /// <summary>
        /// Bit flags that callers add together; RemoteTable sends them as the four bytes of
        /// MSG_DB_FLAGS ahead of set, set-get, notification and DELETEEX commands.
        /// </summary>
        public const UInt32 DS_CREATE = 0x0000001;
        public const UInt32 DS_UPDATE = 0x0000002;
        public const UInt32 DS_ENTIRE = 0x0000004;
        public const UInt32 DS_NOALLHOSTS = 0x00008000;
        public const UInt32 DS_NOSESSION = 0x00008000;
        public const UInt32 DS_DONTQUEUEFORUPDATE = 0x00010000;
        public const UInt32 DS_ENABLED = 0x0000010;
        public const UInt32 DS_CLEARKEYS = 0x0000020;
        public const UInt32 DS_PRE51NOTIFY = 0x80000000;
        public const UInt32 DS_DELETE = 0x0000040;
        public const UInt32 DS_DELETE_SHALLOW = 0x0000040;
        public const UInt32 DS_DELETE_DEEP = 0x0000041;

        public const UInt32 RPC_IN_I4 = 1;
        public const UInt32 RPC_IN_PTR = 2;
        public const UInt32 RPC_IN_UI1 = 3;
        public const UInt32 RPC_IN_I8 = 4;
        public const UInt32 RPC_IN_VARIANT = 5;
        /// <summary>
        /// 131 is RPC_IN_UI1 (3) plus 128.
        /// </summary>
        public const UInt32 RPC_IN_ARRAY_UI1 = 131;

        /// <summary>
        /// Each output code is its input code plus 64, e.g. RPC_OUT_I8 68 = RPC_IN_I8 4 + 64.
        /// </summary>
        public const UInt32 RPC_OUT_I4 = 65;
        public const UInt32 RPC_OUT_PTR = 66;
        public const UInt32 RPC_OUT_UI1 = 67;
        public const UInt32 RPC_OUT_I8 = 68;
        public const UInt32 RPC_OUT_VARIANT = 69;

        //  sent at front of every MSG request
        public const UInt32 SIZEOF_MSG_HEADER = 8; // sizeof(MSG_REQUEST);
        public const UInt32 SIZEOF_MSG_HEADER_2 = 16; // sizeof(MSG_REQUEST_2);

        //  sent at beginning of a RPC invoke
        public const UInt32 SIZEOF_RPC_HEADER = 16; // sizeof(RPC_HEADER);
        public const UInt32 SIZEOF_RPC_REPLY_HEADER = 8; //sizeof(RPC_REPLY_HEADER);

        public const UInt32 SIZEOF_RPC_ARRAY_HEADER = 14; //sizeof(RPC_ARRAY_HEADER);
    }

}
