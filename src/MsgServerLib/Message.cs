/*
 * Represents one framed message: an ID, a 32-bit type whose high 16 bits hold a target slot and
 * low 16 bits an op code, and a byte payload. There are two header layouts, chosen by the caller.
 * V1 has a 16-bit total size, a 16-bit ID and a 32-bit type, while V2 adds a 16-bit version and
 * reserved fields and widens the size to 32 bits. The size field counts header plus payload, so
 * readers subtract the header size and writers add it. Messages are read from a BinaryReader or
 * asynchronously from a Stream, and are serialized to one buffer before being written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Encapsulation of message instance
    /// </summary>
    public class Message
    {
        // Header V1 = 8 bytes [ size, msg id, msg type ]
        // Header V2 = 16 bytes [ header version, reserved, size, msg id, reserved, msg type ]

        #region Public members

        // This flag indicates if this message is using v2 header or not.
        public bool m_bUseV2Header = false;
 
        public Message()
        {
            m_nID = 0;
            m_nType = 0;
            m_pData = null;
        }
        
        /// <summary>
        /// Copies the ID, the type and a fresh copy of the payload; the header-layout flag and any
        /// open stream or reader are not carried over.
        /// </summary>
        public Message(Message msg)
        {
            m_nID = msg.m_nID;
            SetMessage(msg.Type, msg.Data);
        }

        public Message(uint nID, uint nType, byte[] pData)
        {
            m_nID = nID;
            SetMessage(nType, pData);
        }

        /// <summary>
        /// Reads fields in wire order, and BinaryReader decodes them little-endian. In both layouts
        /// the ID occupies 16 bits, and the reserved fields are read only to skip them.
        /// </summary>
        public Message(BinaryReader reader, bool useV2Header)
        {
            m_bUseV2Header = useV2Header;

            if (useV2Header)
            {
                m_nVersion = reader.ReadUInt16();
                reader.ReadUInt16(); // read reserved
                uint sizeOfPayload = reader.ReadUInt32();
                uint sizeOfHeader = Const.SIZEOF_MSG_HEADER_2;
                m_nID = reader.ReadUInt16();
                reader.ReadUInt16(); // read reserved
                m_nType = reader.ReadUInt32();
                m_pData = ReadPayload(reader, sizeOfPayload, sizeOfHeader);
            }
            else
            {
                uint sizeOfPayload = reader.ReadUInt16();
                uint sizeOfHeader = Const.SIZEOF_MSG_HEADER;
                m_nID = reader.ReadUInt16();
                m_nType = reader.ReadUInt32();
                m_pData = ReadPayload(reader, sizeOfPayload, sizeOfHeader);
            }
        }

        /// <summary>
        /// Reads the payload in chunks rather than allocating the claimed size up front, so memory
        /// grows only as data arrives; for example, a 200000-byte payload is read as 81920, 81920
        /// and 36160 bytes. A size smaller than the header, or a remainder over int.MaxValue,
        /// throws InvalidDataException. If the reader runs dry early, the loop stops and the
        /// shorter payload is returned.
        /// </summary>
        private static byte[] ReadPayload(BinaryReader reader, uint sizeOfPayload, uint sizeOfHeader)
        {
            if (sizeOfPayload < sizeOfHeader || sizeOfPayload - sizeOfHeader > int.MaxValue)
            {
                throw new InvalidDataException("Invalid message size.");
            }
            const int chunkSize = 81920;
            int remaining = (int)(sizeOfPayload - sizeOfHeader);
            using (MemoryStream payload = new MemoryStream(Math.Min(remaining, chunkSize)))
            {
                while (remaining > 0)
                {
                    int requested = Math.Min(remaining, chunkSize);
                    byte[] chunk = reader.ReadBytes(requested);
                    payload.Write(chunk, 0, chunk.Length);
                    remaining -= chunk.Length;
                    if (chunk.Length < requested)
                    {
                        break;
                    }
                }
                return payload.ToArray();
            }
        }

        /// <summary>
        /// The asynchronous counterpart reads each header field with ReadSizeInBytesAsync and
        /// decodes it with BitConverter, which uses the machine's byte order. An end of stream
        /// anywhere, even mid-header, returns null rather than throwing.
        /// </summary>
        public static async Task<Message> ReadMessage(Stream stream, bool useV2Header)
        {
            Message ret = new Message();
            ret.m_bUseV2Header = useV2Header;

            uint sizeOfHeader;
            uint sizeOfPayload;

            byte[] buf = null;
            
            if (useV2Header)
            {
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                ret.m_nVersion = BitConverter.ToUInt16(buf, 0);
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                // ignore reserved 2 bytes
                buf = await ReadSizeInBytesAsync(stream, 4);
                if (buf == null)
                {
                    return null;
                }
                sizeOfPayload = BitConverter.ToUInt32(buf, 0);
                sizeOfHeader = Const.SIZEOF_MSG_HEADER_2;
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                ret.m_nID = BitConverter.ToUInt16(buf, 0);
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                // ignore reserved 2 bytes
                buf = await ReadSizeInBytesAsync(stream, 4);
                if (buf == null)
                {
                    return null;
                }
                ret.m_nType = BitConverter.ToUInt32(buf, 0);
            }
            else
            {
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                sizeOfPayload = BitConverter.ToUInt16(buf, 0);
                sizeOfHeader = Const.SIZEOF_MSG_HEADER;
                buf = await ReadSizeInBytesAsync(stream, 2);
                if (buf == null)
                {
                    return null;
                }
                ret.m_nID = BitConverter.ToUInt16(buf, 0);
                buf = await ReadSizeInBytesAsync(stream, 4);
                if (buf == null)
                {
                    return null;
                }
                ret.m_nType = BitConverter.ToUInt32(buf, 0);
            }

            // Same size check as ReadPayload, but it logs and returns null instead of throwing.
            if (sizeOfPayload < sizeOfHeader || sizeOfPayload - sizeOfHeader > int.MaxValue)
            {
                Debug.Log.WriteError(DebugCategory.Message, "ReadMessage invalid message size({0}).", sizeOfPayload);
                return null;
            }

            // A zero-length payload returns an empty array without reading, so the message gets an
            // empty payload rather than a null one.
            buf = await ReadSizeInBytesAsync(stream, (int)(sizeOfPayload - sizeOfHeader));
            if (buf == null)
            {
                return null;
            }
            ret.m_pData = buf;
            return ret;
        }

        /// <summary>
        /// Fills a buffer of exactly sizeInBytes bytes. It starts at most chunkSize long and
        /// doubles, capped at sizeInBytes, each time it fills; for example, 200000 bytes grows
        /// 81920, 163840, 200000. Returns null, discarding partial data, if the stream ends before
        /// the count is reached.
        /// </summary>
        public static async Task<byte[]> ReadSizeInBytesAsync(Stream stream, int sizeInBytes)
        {
            const int chunkSize = 81920;
            byte[] ret = new byte[Math.Min(sizeInBytes, chunkSize)];
            int sizeRead = 0;
            while (sizeRead < sizeInBytes)
            {
                if (sizeRead == ret.Length)
                {
                    Array.Resize(ref ret, (int)Math.Min((long)sizeInBytes, (long)ret.Length * 2));
                }
                int lastRead = await stream.ReadAsync(ret, sizeRead, ret.Length - sizeRead, CancellationToken.None);
                if (lastRead == 0)
                {
                    // We probably got EOS.
                    Debug.Log.WriteInfo(DebugCategory.Message, "ReadSizeInBytesAsync Got EOS.");
                    return null;
                }
                sizeRead += lastRead;
            }
            return ret;
        }

        public void Write(BinaryWriter writer, bool useV2Header)
        {
            byte[] buffer = Serialize(useV2Header);
            writer.Write(buffer);
            // Flushes after every message so the whole frame is pushed to the underlying stream.
            writer.Flush();
        }

        public async Task WriteAsync(Stream stream, bool useV2Header)
        {
            byte[] buffer = Serialize(useV2Header);
            await stream.WriteAsync(buffer, 0, buffer.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Records the chosen layout on the message, then writes header and payload into one array.
        /// The size field is payload length plus header size, cast to 16 bits in V1. Both layouts
        /// write the ID as 16 bits, and V2 always writes version 2 rather than m_nVersion.
        /// </summary>
        private byte[] Serialize(bool useV2Header)
        {
            m_bUseV2Header = useV2Header;

            uint sizeOfMessage = useV2Header ? Size + Const.SIZEOF_MSG_HEADER_2 : Size + Const.SIZEOF_MSG_HEADER;
            using (MemoryStream memoryStream = new MemoryStream((int)sizeOfMessage))
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    if (useV2Header)
                    {
                        writer.Write((UInt16)2);
                        writer.Write((UInt16)0);
                        writer.Write(sizeOfMessage);
                        writer.Write((UInt16)m_nID);
                        writer.Write((UInt16)0);
                        writer.Write(m_nType);
                    }
                    else
                    {
                        writer.Write((UInt16)sizeOfMessage);
                        writer.Write((UInt16)m_nID);
                        writer.Write(m_nType);
                    }

                    if (m_pData != null)
                    {
                        writer.Write(m_pData);
                    }
                    return memoryStream.ToArray();
                }
            }
        }

        public uint ID
        {
            get
            {
                return m_nID;
            }
            set
            {
                m_nID = value;
            }
        }

        public uint Type
        {
            get
            {
                return m_nType;
            }
            set
            {
                m_nType = value;
            }
        }

        /// <summary>
        /// The low 16 bits of the type; setting it keeps the slot bits, so type 0x00030010 with
        /// OpCode = 0x22 becomes 0x00030022.
        /// </summary>
        public uint OpCode
        {
            get
            {
                return m_nType & 0xFFFF;
            }
            set
            {
                m_nType = (m_nType & 0xFFFF0000) + (value & 0xFFFF);
            }
        }

        /// <summary>
        /// Tests the MSG_RESULT bits against the whole type, including the slot bits.
        /// </summary>
        public bool IsResult
        {
            get
            {
                return (m_nType & Const.MSG_RESULT) != 0;
            }
        }

        /// <summary>
        /// Reads the first four payload bytes as a little-endian int, rewinding the shared stream
        /// before and after so the next reader starts at offset 0. A payload under four bytes makes
        /// the read throw.
        /// </summary>
        public int Result
        {
            get
            {
                Stream.Seek(0, SeekOrigin.Begin);
                int nResult = Reader.ReadInt32();
                Stream.Seek(0, SeekOrigin.Begin);
                return nResult;
            }
        }

        /// <summary>
        /// The high 16 bits of the type; setting it shifts the value left by 16, so slot 3 on type
        /// 0x10 gives 0x00030010.
        /// </summary>
        public uint TargetSlot
        {
            get
            {
                return m_nType >> 16;
            }
            set
            {
                m_nType = (m_nType & 0x0000FFFF) + (value << 16);
            }
        }

        public uint Size
        {
            get
            {
                if (m_pData == null)
                {
                    return 0;
                }
                else
                {
                    return (uint)m_pData.Length;
                }
            }
        }

        public byte[] Data
        {
            get
            {
                return m_pData;
            }
            set
            {
                m_pData = value;
            }
        }

        /// <summary>
        /// Created once over the payload array present at that time, after a null payload is
        /// replaced by an empty array. Reader wraps this same stream, so both share one position.
        /// </summary>
        public MemoryStream Stream
        {
            get
            {
                if (m_pData == null)
                {
                    m_pData = new byte[0];
                }

                if (m_Stream == null)
                {
                    m_Stream = new MemoryStream(m_pData);
                }

                return m_Stream;
            }
        }

        public BinaryReader Reader
        {
            get
            {
                if (m_Reader == null)
                {
                    m_Reader = new BinaryReader(Stream);
                }
                return m_Reader;
            }
        }


        /// <summary>
        /// Stores a copy of the payload, so later changes to the caller's array do not affect the
        /// message. Empty or null input leaves the payload null, which Size reports as 0.
        /// </summary>
        public void SetMessage(uint nType, byte[] pData)
        {
            m_nType = nType;
            int sizeInBytes = (pData == null) ? 0 : pData.Length;
            
            m_pData = null;
            if (sizeInBytes > 0)
            {
                m_pData = new byte[sizeInBytes];
                Array.Copy(pData, m_pData, sizeInBytes);
            }
        }

        /// <summary>
        /// Create slot command value
        /// </summary>
        public static uint MakeSlotCommand(uint slot, uint command)
        {
            // For example, slot 2 with command 0x12345 gives 0x00022345, because the command is
            // masked to 16 bits; the slot is not masked.
            return ((slot << 16) | (command & 0xFFFF));
        }
        #endregion

        #region Privates

        /// <summary>
        /// Set only when a V2 header is read; Serialize does not use it.
        /// </summary>
        uint m_nVersion; // V2 only

        uint m_nID;
        uint m_nType;
        byte[] m_pData;
        BinaryReader m_Reader;
        MemoryStream m_Stream;
        #endregion
    }
}
