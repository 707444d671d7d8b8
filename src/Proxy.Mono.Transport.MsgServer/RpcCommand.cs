/*
 * Builds and parses the RPC command payload carried in a Message. The payload is a fixed header,
 * then a zero-terminated format string with one type byte per parameter, then the packed parameter
 * data. Outgoing commands start from the function constructor, grow through AddParam and
 * AddOutParam, and are serialised by GetBytes or Package. Incoming commands are decoded by the
 * Message constructor into Params, whose slots line up with Format.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using Proxy.Mono.Transport.PrxNetClient;
	using Proxy.Mono.Transport.PrxNetClient.Asf;
	using Proxy.Mono.Utility;
	using FormattedData = Proxy.Mono.Utility.FormattedData;
	using Proxy.Mono.Utility.PrxCom;
	using System;
	using System.Text;
	using System.IO;
	using System.Collections.Generic;
	//--------------------------------------------------------------------
	public class RpcCommand
	{ //{{{
		private ushort version_;					//[P1]
		private ushort minVersion_;					//[P2]
		private uint function_;						//[P3]
		private uint fmtOffset_;					//[P4]	(typically 16)
		private uint dataOffset_;					//[P5]	(typically @ end of fmt data
		/// <summary>
		/// Always ends with a single 0 byte; each parameter's type byte sits before it, in call
		/// order.
		/// </summary>
		private byte[] fmt_;
		private object[] params_;
		private byte[] data_;
		//============================================================================
		public RpcCommand(uint function)
		{  
			version_ = (ushort)Const.RPC_VERSION;
			minVersion_ = (ushort)Const.RPC_MIN_VERSION;
			function_ = function;
			fmtOffset_ = Const.SIZEOF_RPC_HEADER;
			dataOffset_ = 0;
			data_ = new byte[0];
			fmt_ = new byte[1];
			fmt_[0] = 0;                                        
		}
		//============================================================================
		public RpcCommand(Message message)
		{  
			version_ = message.Reader.ReadUInt16();
			minVersion_ = message.Reader.ReadUInt16();
			function_ = message.Reader.ReadUInt32();
			fmtOffset_ = message.Reader.ReadUInt32();
			dataOffset_ = message.Reader.ReadUInt32();
			// The format block is read straight after the header fields, so this relies on
			// fmtOffset_ equalling the header length; a data offset below the format offset gives
			// a negative count that ReadBlock rejects.
			fmt_ = ReadBlock(message.Reader, (long)dataOffset_ - (long)fmtOffset_);
			// One slot per format byte minus the terminator; e.g. a format of {Integer, String, 0}
			// gives two slots.
			params_ = new object[Math.Max(fmt_.Length - 1, 0)];
			for(int x=0; x<params_.Length && fmt_[x]!=0;x++)
			{
				switch(fmt_[x])
				{
					case (byte)FormattedData.Taco.DataTypeConst.TacoInteger:
					{
						params_[x] = message.Reader.ReadInt32();
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoHyper:
					{
						params_[x] = message.Reader.ReadInt64();
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoString:
					{
						// Strings are a 32-bit byte count followed by that many UTF-8 bytes, with
						// no terminator.
						uint len = message.Reader.ReadUInt32();
						byte[] tmp = ReadBlock(message.Reader, len);
						params_[x]= Encoding.UTF8.GetString(tmp, 0, tmp.Length);
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoRecord:
					{
						// The array header's type and data offset are read and dropped; only the
						// bounds decide the length, e.g. bounds 0 and 9 give a 10-byte block.
						message.Reader.ReadUInt16();
						message.Reader.ReadUInt32();
						uint start = message.Reader.ReadUInt32();
						uint end = message.Reader.ReadUInt32();

						params_[x] = ReadBlock(message.Reader, (long)end - (long)start + 1);
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoInteger_Direction_Out:
					case (byte)FormattedData.Taco.DataTypeConst.TacoString_Direction_Out:
					case (byte)FormattedData.Taco.DataTypeConst.TacoHyper_Direction_Out:
					{
						// Out parameters carry no data in the command, so nothing is read; the
						// null slot keeps later indexes aligned with the format.
						params_[x] = null;
						break;
					}
					// found serial 0x43 in the wild ... add it here so we can log it ...
					// and hopefully it doesn't cause trouble
					case (byte)FormattedData.Taco.DataTypeConst.TacoRecord2:
					default:
					{
						// The slot stays null and no data bytes are consumed for it.
						Debug.Log.WriteError("ERROR: RpcCommand got a format char (0x{0:X}) it couldn't handle!", fmt_[x] );
						break;
					}
				}
			}
		}
		//============================================================================
		private static byte[] ReadBlock(BinaryReader reader, long count)
		{
			Stream stream = reader.BaseStream;
			// Guards every length taken from the message: a negative count, one too large for an
			// array, or one longer than what is left in a seekable stream throws before any
			// allocation.
			if (count < 0 || count > int.MaxValue || (stream.CanSeek && count > stream.Length - stream.Position))
			{
				throw new InvalidDataException("RPC field length exceeds message size");
			}
			return reader.ReadBytes((int)count);
		}
		//============================================================================
		public byte[] GetBytes()
		{
			// Recomputed from the current format length, so it always matches the parameters added
			// so far; e.g. with fmtOffset_ 16 and one int parameter the format is 2 bytes,
			// dataOffset_ becomes 18 and the result is 22 bytes.
			dataOffset_ = (uint)fmt_.Length + fmtOffset_;
			byte[] ret = new byte[data_.Length + dataOffset_];
			BinaryWriter buffer = new BinaryWriter(new MemoryStream(ret));
			buffer.Write(version_);
			buffer.Write(minVersion_);
			buffer.Write(function_);
			buffer.Write(fmtOffset_);
			buffer.Write(dataOffset_);
			fmt_.CopyTo(ret, fmtOffset_);
			data_.CopyTo(ret, dataOffset_);          
			return ret;
		}
		//============================================================================
		public void Package(Message message)
		{
			// The slot command is built from the RPC slot and this command's function number, and
			// the payload is the serialised command.
			message.SetMessage(Message.MakeSlotCommand(Const.MSG_SLOT_RPC,function_),GetBytes());
		}
		//=========================================================================
		private void AddParamChar(byte fmtchar)
		{
			byte[] newfmt = new byte[fmt_.Length+1];

			fmt_.CopyTo(newfmt,0);
			// The old terminator's position takes the new type byte and a fresh 0 goes at the end,
			// e.g. {I, 0} plus S becomes {I, S, 0}.
			newfmt[fmt_.Length-1] = fmtchar;          
			newfmt[fmt_.Length] = 0;
			fmt_ = newfmt;
		}
		public void AddOutParam(byte fmtchar)
		{
			AddParamChar(fmtchar);
		}

		//=========================================================================
		public void AddParam(string str)
		{
			AddParamChar((byte)FormattedData.Taco.DataTypeConst.TacoString);
			byte[] tmp = BitConverter.GetBytes((uint)System.Text.Encoding.UTF8.GetByteCount(str));
			byte[] tmp2 = System.Text.Encoding.UTF8.GetBytes(str);
			byte[] newdata = new byte[data_.Length + tmp.Length+tmp2.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			tmp2.CopyTo(newdata,data_.Length+tmp.Length);
			data_ = newdata;
		}
		//=========================================================================
		public void AddParam(int i)
		{
			AddParamChar((byte)FormattedData.Taco.DataTypeConst.TacoInteger);
			byte[] tmp = BitConverter.GetBytes((uint)i);
			byte[] newdata = new byte[data_.Length + tmp.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			data_ = newdata;
		}
		//=========================================================================
		public void AddParam(long l)
		{
			AddParamChar((byte)FormattedData.Taco.DataTypeConst.TacoHyper);
			byte[] tmp = BitConverter.GetBytes((ulong)l);
			byte[] newdata = new byte[data_.Length + tmp.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			data_ = newdata;
		}
		//=========================================================================
		public void AddParam(Record rec)
		{
			AddParamChar((byte)FormattedData.Taco.DataTypeConst.TacoRecord);
			// Each record is prefixed with an array header of type 3, the header size as data
			// offset, lower bound 0 and upper bound Length - 1, matching what the parsing
			// constructor reads back; e.g. a 10-byte record gets bounds 0 and 9.
			byte[] tmp = BitConverter.GetBytes((UInt16)3);
			byte[] tmp1 = BitConverter.GetBytes(Const.SIZEOF_RPC_ARRAY_HEADER);
			byte[] tmp2 = BitConverter.GetBytes((uint)0);
			byte[] tmp3 = BitConverter.GetBytes((uint)(rec.Data.Length - 1));
			byte[] newdata = new byte[data_.Length + Const.SIZEOF_RPC_ARRAY_HEADER + rec.Data.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			tmp1.CopyTo(newdata,data_.Length+tmp.Length);
			tmp2.CopyTo(newdata,data_.Length+tmp.Length+tmp1.Length);
			tmp3.CopyTo(newdata,data_.Length+tmp.Length+tmp1.Length+tmp2.Length);
			rec.Data.CopyTo(newdata,data_.Length+tmp.Length+tmp1.Length+tmp2.Length+tmp3.Length);
			data_ = newdata;
		}
		//=========================================================================
		public uint Function { get { return function_; } set { function_ = value; } }
		//============================================================================
		public object[] Params { get { return params_; } }
		//============================================================================
		public byte[] Format { get { return fmt_; } }
       //}}}
	}
}
