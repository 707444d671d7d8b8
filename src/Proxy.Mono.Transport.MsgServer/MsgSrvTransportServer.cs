/*
 * Defines fixed-layout structs that mirror the message and RPC headers on the wire, plus the
 * HRESULT-style codes a connect attempt can fail with. RPC_HEADER and RPC_REPLY_HEADER hold the
 * same fields, in the same order, that RpcCommand and RpcReply write by hand.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using System;
	using System.Runtime.InteropServices;
	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct FIELD_PREFIX
	{
		private UInt16 m_nID;
		private UInt16 m_nSize;
	}

	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MSG_HEADER
	{
		public UInt16 nSize;
		public UInt16 nID;
		public UInt32 nType;
	}

	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct MSG_HEADER_2
	{
		public UInt16 nVersion;
		/// <summary>
		/// Pack = 4 puts two bytes of padding before this field, so nSize starts at offset 4 and
		/// the struct is 16 bytes in all.
		/// </summary>
		public UInt32 nSize;
		public UInt16 nID;
		public UInt32 nType;
	}

	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RPC_ARRAY_HEADER
	{
		private UInt16 nType;
		private UInt32 nDataOffset;
		private UInt32 nLowerBound;
		private UInt32 nUpperBound;
	}

	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct RPC_HEADER
	{
		private UInt16 nVersion;
		private UInt16 nMinVersion;
		private UInt32 nFunction;
		private UInt32 nFmtOffset;
		private UInt32 nDataOffset;
	}

	//--------------------------------------------------------------
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RPC_REPLY_HEADER
	{
		private UInt32 nResult;
		private UInt32 nDataOffset;
	}

	public enum MsgSrvConnectResults
	{
		MSGSRV_E_CREDENTIALS_REQUIRED = unchecked((int)0x80040201),
		/// <summary>
		/// Implicit values count up from the first one: 0x80040202 here and 0x80040203 for the next
		/// member.
		/// </summary>
		MSGSRV_E_PASSWORD_REQUIRED,
		MSGSRV_E_EMERGENCYPASSWORD_REQUIRED
	}
}
