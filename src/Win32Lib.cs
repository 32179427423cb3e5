/*
 * Declares the P/Invoke entry for the native GetIfTable and the managed layout of one MIB_IFROW,
 * so that rows of the native interface table can be marshalled into structs.
 */
using System;
using System.Runtime.InteropServices;

namespace CyreZo
{
    /// <summary>
    /// GetIfTable fills a buffer of pdwSize bytes with a row count followed by the rows. When the
    /// buffer is too small, it writes the needed size into pdwSize and returns a nonzero code.
    /// bOrder true sorts the rows by interface index.
    /// </summary>
    public class Win32Lib
    {
        // iphlpapi.dll on Windows; elsewhere stubs/iphlpapi.c built as libiphlpapi.so.
        [DllImport("iphlpapi.dll")]
        public static extern int GetIfTable(IntPtr pIfTable, ref uint pdwSize, bool bOrder);
    }

    // The Win32 MIB_IFROW, 860 bytes: getIfTable steps through MIB_IFTABLE by its size.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MIB_IFROW
    {
        /// <summary>
        /// 256 UTF-16 characters, 512 bytes, because CharSet is Unicode.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string wszName;
        public uint dwIndex;
        public uint dwType;
        public uint dwMtu;
        public uint dwSpeed;
        public uint dwPhysAddrLen;
        /// <summary>
        /// Only the first dwPhysAddrLen of these 8 bytes hold the address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint dwAdminStatus;
        public uint dwOperStatus;
        public uint dwLastChange;
        /// <summary>
        /// dwInOctets and dwOutOctets are 32-bit counters and wrap around past uint.MaxValue.
        /// </summary>
        public uint dwInOctets;
        public uint dwInUcastPkts;
        public uint dwInNUcastPkts;
        public uint dwInDiscards;
        public uint dwInErrors;
        public uint dwInUnknownProtos;
        public uint dwOutOctets;
        public uint dwOutUcastPkts;
        public uint dwOutNUcastPkts;
        public uint dwOutDiscards;
        public uint dwOutErrors;
        public uint dwOutQLen;
        public uint dwDescrLen;
        /// <summary>
        /// Description bytes, of which dwDescrLen are used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] bDescr;
    }
}
