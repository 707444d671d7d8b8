/*
 * Declares the record-level contract for a message-server dataset, together with a byte-packed
 * RECORD layout. Every dataset method returns an int status and exchanges data as Record objects,
 * with nFlags and nBitFlags passed through as raw bit fields.
 */
namespace Proxy.Mono.Transport.MsgServer
{
    using System;
    using System.Runtime.InteropServices;
    using Proxy.Mono.Utility.PrxCom;

    //####################################################################
    //=====================================================================
    public interface IMsgSrvDataset
    {
        //---------------------------------------------------------------------
        int EnumStart(Record record);
        int EnumNext();
        int GetCurrent(out Record record);
        int EnumEnd();

        int SetRecord(uint nFlags, Record record);
        int SetGetRecord(uint nFlags, Record record, out Record recordGet);
        int DeleteRecord(uint nFlags, Record record);
        int GetRecord(Record record, out Record recordGet);
        int EnableNotification(uint nFlags, uint nBitFlags, Record record);
    }

    //#####################################################################
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RECORD
    {
        /// <summary>
        /// With Pack = 1 the three fields sit back to back, with no padding between the array
        /// reference and the two counts.
        /// </summary>
        private byte[] m_pData;
        private UInt32 m_nSize;
        private UInt32 m_nAlloc;
    }
}
