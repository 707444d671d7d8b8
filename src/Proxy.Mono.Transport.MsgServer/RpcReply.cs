/*
 * Builds and parses the payload of an RPC reply: a result code and data offset, followed by the
 * packed values of the command's out parameters. A handler creates a reply with a result, appends
 * out values with AddReplyParam in the order the command's format lists them, and sends it with
 * GetBytes or Package. The caller decodes it with the Message constructor, passing the command's
 * format bytes so that only out-typed slots are read.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using Proxy.Mono.Transport.PrxNetClient;
	using Proxy.Mono.Transport.PrxNetClient.Asf;
	using Proxy.Mono.Utility;
	using FormattedData = Proxy.Mono.Utility.FormattedData;
	using System;
	using System.Text;
	using System.IO;
	using System.Collections.Generic;
	//####################################################################
	//=====================================================================
	public class RpcReply
	{ //{{{
		private uint result_;			//[P1]
		private uint dataOffset_;		//[P2]
		private byte[] data_;
		/// <summary>
		/// Only set by the parsing constructor; indexes match the format array, with null for in
		/// parameters.
		/// </summary>
		private object[] params_;
		public RpcReply()
		{
			result_ = 0;
			dataOffset_ = Const.SIZEOF_RPC_REPLY_HEADER;
			data_ = new byte[0];
		}
		//============================================================================
		public RpcReply(int Result)
		{
			result_ = (uint)Result;
			dataOffset_ = Const.SIZEOF_RPC_REPLY_HEADER;
			data_ = new byte[0];
		}
		//============================================================================
		public RpcReply(Message message, byte[] fmt)
		{  
			// Data is read right after these two fields, so this relies on dataOffset_ equalling
			// the 8-byte reply header.
			result_ = message.Reader.ReadUInt32();
			dataOffset_ = message.Reader.ReadUInt32();

			// Sized to the whole format, terminator included, so Params has one more slot than
			// RpcCommand.Params for the same format.
			params_ = new object[fmt.Length];
			for(int x=0; x<fmt.Length && fmt[x]!=0;x++)
			{
				switch(fmt[x])
				{
					case (byte)FormattedData.Taco.DataTypeConst.TacoInteger_Direction_Out:
					{
						params_[x] = message.Reader.ReadInt32();
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoHyper_Direction_Out:
					{
						params_[x] = message.Reader.ReadInt64();
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoString_Direction_Out:
					{
						uint len = message.Reader.ReadUInt32();
						byte[] tmp = ReadBlock(message.Reader, len);
						params_[x]= Encoding.UTF8.GetString(tmp, 0, tmp.Length);
						break;
					}
					// In parameters travel only in the command, so the reply holds no bytes for
					// them and the slot stays null; e.g. the format {Integer, Integer_Out, 0}
					// reads one Int32 into slot 1.
					case (byte)FormattedData.Taco.DataTypeConst.TacoInteger:
					case (byte)FormattedData.Taco.DataTypeConst.TacoString:
					case (byte)FormattedData.Taco.DataTypeConst.TacoHyper:
					case (byte)FormattedData.Taco.DataTypeConst.TacoRecord:
					{
						break;
					}
					case (byte)FormattedData.Taco.DataTypeConst.TacoRecord_Direction_Out:
					default:
					{
						Debug.Log.WriteError("ERROR: RpcReply got a format char (0x{0:X}) it couldn't handle!", fmt[x] );
						break;
					}
				}
			}
		}
		//============================================================================
		private static byte[] ReadBlock(BinaryReader reader, long count)
		{
			Stream stream = reader.BaseStream;
			if (count < 0 || count > int.MaxValue || (stream.CanSeek && count > stream.Length - stream.Position))
			{
				throw new InvalidDataException("RPC field length exceeds message size");
			}
			return reader.ReadBytes((int)count);
		}
		//============================================================================
		public byte[] GetBytes()
		{
			// The 8 header bytes are written first and the data block is copied at dataOffset_;
			// with the default header-size offset the two meet exactly.
			byte[] ret = new byte[data_.Length + dataOffset_];
			BinaryWriter buffer = new BinaryWriter(new MemoryStream(ret));
			buffer.Write(result_);
			buffer.Write(dataOffset_);
			data_.CopyTo(ret, dataOffset_);
			return ret;
		}                                
		//============================================================================
		public void Package(Message message)
		{
			message.SetMessage(Const.MSG_RESULT,GetBytes());
		}                                                                                          
		//=========================================================================
		public void AddReplyParam(string str)
		{
			// No type byte is written because the receiver relies on the command's format. Values
			// must therefore be added in the same order and types as its out parameters, e.g. a
			// string goes out as a 4-byte length followed by its UTF-8 bytes.
			byte[] tmp = BitConverter.GetBytes((uint)System.Text.Encoding.UTF8.GetByteCount(str));
			byte[] tmp2 = System.Text.Encoding.UTF8.GetBytes(str);
			byte[] newdata = new byte[data_.Length + tmp.Length+tmp2.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			tmp2.CopyTo(newdata,data_.Length+tmp.Length);
			data_ = newdata;
		}
		//=========================================================================
		public void AddReplyParam(int i)
		{
			byte[] tmp = BitConverter.GetBytes((uint)i);
			byte[] newdata = new byte[data_.Length + tmp.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			data_ = newdata;
		}
		//=========================================================================
		public void AddReplyParam(long l)
		{
			byte[] tmp = BitConverter.GetBytes((ulong)l);
			byte[] newdata = new byte[data_.Length + tmp.Length];
			data_.CopyTo(newdata,0);
			tmp.CopyTo(newdata,data_.Length);
			data_ = newdata;
		}
		//===========================================================================
		public object[] Params { get { return params_; } }
	} //}}}
}
