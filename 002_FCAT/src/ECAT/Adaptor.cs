/*
 * Wraps a WinPcap adapter handle to exchange raw EtherCAT frames over one configured network card.
 * Open lists the pcap devices and finds the .NET interface named by the LanName option. It matches
 * that interface to a pcap device by its Id, opens the device, sizes the kernel buffer and
 * installs a filter for EtherType 0x88a4. It also fills the shared Ethernet header template ethII
 * with the destination and local MAC addresses. CapSend puts that header and a two-byte EtherCAT
 * frame header in front of each payload and transmits it, while CapRead returns the next filtered
 * frame as a managed byte array. Both use the handle in opened, so Open must run first, and Close
 * sets the handle back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;

using Microsoft.Win32;

namespace FCAT.ECAT {
    /// <summary>
    /// WinPcap is an open source library for packet capture and network analysis for the Win32 platform.
    /// It includes a kernel-level packet filter, a low-level dynamic link library (packet.dll) and a high-level and system independent library (wpcap.dll).
    /// 
    /// WinPcap,Packet Capture Library for Win32
    /// https://www.winpcap.org/docs/docs_40_2/html/group__wpcap.html
    /// </summary>
    public class Adaptor {
        private static Dalravik.Logging.Logger logger = Logger.GetLogger();
        /// <summary>
        /// Options are read once, when the type is first used, so changing them later has no effect
        /// on adapters. The value is passed to pcap_open as its read timeout in milliseconds, which
        /// bounds how long CapRead waits before pcap_next_ex returns 0.
        /// </summary>
        private static int timeout = Dalravik.LINQ.NumberExt.intOf(EnumExt.option(OptName.Timeout, "10"), 0);
        /// <summary>
        /// Trimmed and upper-cased so that Open can match interface names without regard to case,
        /// for example " fcat" matches an interface named "Fcat".
        /// </summary>
        private static string optLanName = EnumExt.option(OptName.LanName, "FCAT").Trim().ToUpper();
        /// <summary>
        /// Each dash-separated pair is parsed as hex, so the default "ff-ff-ff-ff-ff-ff" gives six
        /// 0xff bytes, the Ethernet broadcast address. Open copies these bytes into the start of
        /// ethII.
        /// </summary>
        private static byte[] optDstMacAdr = StringExt.split(EnumExt.option(OptName.DstMacAdr, "ff-ff-ff-ff-ff-ff"), "-").Select(x => byte.Parse(x, System.Globalization.NumberStyles.HexNumber)).ToArray();

        /// <summary>
        /// Ethernet II header template: bytes 0-5 hold the destination MAC, bytes 6-11 the source
        /// MAC and bytes 12-13 the EtherType 0x88a4 in network byte order. Open overwrites the
        /// first twelve bytes, so frames sent before Open would carry these placeholder addresses.
        /// </summary>
        private byte[] ethII = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x88, 0xa4 };

        /// <summary>
        /// Native pcap_t handle. Zero means not open; CapSend checks for this, and Close uses it to
        /// make a second call do nothing.
        /// </summary>
        IntPtr opened = IntPtr.Zero;
        /// <summary>
        /// Set by Open. Until then MacAdr and LanRegistryOptions have no interface to read, and
        /// MacAdr would throw a NullReferenceException.
        /// </summary>
        NetworkInterface netif;
        /// <summary>
        /// The flags 4 | 8 | 16 give 28. Promiscuous mode is not among them.
        /// </summary>
        int openMode = (int)(OpenMode.NoCaptureRemote | OpenMode.NoCaptureLocal | OpenMode.MaxResponse);

        /// <summary>
        /// pcap filter expression that keeps only EtherCAT frames, so CapRead never sees other
        /// traffic on the card.
        /// </summary>
        private const string FILTER = "ether proto 0x88a4";
        private const int MAX_PACKET_SIZE = 65536;
        private const string WPCAP = "wpcap";
        private const CharSet ansi = CharSet.Ansi;
        private const CallingConvention cdc = CallingConvention.Cdecl;

        private static Type NT_PCAP_IF = typeof(pcap_if);
        private static Type NT_PCAP_STAT = typeof(pcap_stat);
        private static Type NT_PCAP_HDR = typeof(pcap_pkthdr_windows);

        public System.Net.NetworkInformation.PhysicalAddress MacAdr { get { return netif.GetPhysicalAddress(); } }
        System.Net.NetworkInformation.UnicastIPAddressInformation IpAdr { get { return netif.GetIPProperties().UnicastAddresses[0]; } }
        System.Net.NetworkInformation.GatewayIPAddressInformation GwAdr { get { return netif.GetIPProperties().GatewayAddresses[0]; } }

        // ====================================================================================================================
        // 
        // ====================================================================================================================
        /// <summary>
        /// Closes the opened adapter.
        /// </summary>
        public void Close() {
            // Zeroing the handle after pcap_close keeps LastError, CapRead and CapSend from using
            // a freed handle.
            if (opened != IntPtr.Zero) {
                pcap_close(opened);
                logger.I("Pcap closed {0}", opened);
                opened = IntPtr.Zero;
                Dalravik.LINQ.MonitorExt.wait(500);
            }
        }
        /// <summary>
        /// Finds the configured lan card, opens it with pcap_open and sets the EtherCAT filter.
        /// https://www.winpcap.org/docs/docs_40_2/html/group__wpcapfunc.html#gb9a86c17eb3f68ead70a44922d34c0e2
        /// </summary>
        public void Open() {
            var values = IntPtr.Zero;
            var errbuf = new StringBuilder(256);
            // pcap_findalldevs returns a native linked list. Each node is copied into a managed
            // pcap_if, whose strings become managed strings, before pcap_freealldevs releases the
            // list.
            AssertExt.assertEqual(pcap_findalldevs(ref values, errbuf), 0, errbuf.ToString());
            var ifVector = new List<pcap_if>();
            for (var ix = values; ix != IntPtr.Zero;) { //Loop ALL Lan Card
                var pif = (pcap_if)Marshal.PtrToStructure(ix, NT_PCAP_IF);
                ifVector.Add(pif);
                ix = pif.Next;
            }
            pcap_freealldevs(values);

            // The interface is looked up by its display name, compared upper-case against
            // optLanName. It is also stored in netif for MacAdr and LanRegistryOptions.
            var fcat = netif = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name.ToUpper().Equals(optLanName));
            AssertExt.assertNotNull(fcat, $"{optLanName} lancard not found");

            LINQ.copyTo(optDstMacAdr, ethII, 0);
            // The source MAC in ethII is the card's own hardware address, written at offset 6
            // right after the destination address.
            LINQ.copyTo(fcat.GetPhysicalAddress().GetAddressBytes(), ethII, 6);

            // WinPcap device names end with the adapter's GUID, which is what NetworkInterface.Id
            // holds on Windows. This suffix test links the two enumerations.
            var pif2 = ifVector.FirstOrDefault(x => x.Name.EndsWith(fcat.Id));
            AssertExt.assertNotNull(pif2, $"{fcat.Id} not found");

            errbuf.Clear();
            // The snapshot length of 65536 bytes covers any Ethernet frame. No remote
            // authentication is given, so a local device is opened.
            opened = pcap_open(pif2.Name, MAX_PACKET_SIZE, openMode, timeout, IntPtr.Zero, errbuf);
            AssertExt.assertNotEqual(opened, IntPtr.Zero, "Unable to open the adapter {0}", errbuf);

            logger.I($"{optLanName} {fcat.Description}({LanRegistryOptions()}) {opened}");
            logger.I(Marshal.PtrToStringAnsi(pcap_lib_version()));

            var optBufSizeK = EnumExt.option(OptName.BufSizeK, "128");
            // The option is in kilobytes. The default "128" becomes 131072 bytes of kernel buffer.
            AssertExt.assertEqual(pcap_setbuff(opened, Dalravik.LINQ.NumberExt.intOf(optBufSizeK) * 1024), 0, "pcap_setbuff fail {0}", LastError);

            #region pcap_setfilter
            // The bpf_program struct is allocated on the unmanaged heap because pcap_compile
            // writes the instruction count and pointer into it.
            var pProgram = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(bpf_program)));
            // The filter is compiled with optimization on and a netmask of 0. The netmask only
            // matters for broadcast tests, which this filter has none of.
            AssertExt.assertEqual(pcap_compile(opened, pProgram, FILTER, 1, 0), 0, "pcap_setbuff fail {0}", LastError);
            var setfilter = pcap_setfilter(opened, pProgram);
            AssertExt.assertEqual(setfilter, 0, "pcap_setfilter fail {0}", LastError);

            // pcap_freecode reads bf_insns from the struct to release the instructions, so it must
            // run before FreeHGlobal frees the struct itself. The filter stays active after this
            // because pcap_setfilter has already taken it in.
            pcap_freecode(pProgram);
            Marshal.FreeHGlobal(pProgram);
            #endregion
        }
        /// <summary>
        /// Finds the driver registry key of netif and logs an error for each listed power-saving or
        /// interrupt-moderation setting that is not "0". It returns the driver date for the log
        /// line in Open. Any exception, including a missing class key, is logged and yields an
        /// empty string.
        /// </summary>
        string LanRegistryOptions() {
            AssertExt.assertNotNull(netif);
            List<string> configs = new List<string> { "*InterruptModeration", "SavePowerNowEnabled", "EEELinkAdvertisement",
                "ReduceSpeedOnPowerDown", "PowerSavingMode"
                , "EEE", "AdvancedEEE", "*EEE" //RTL8106. cat C:\Windows\INF\rt106x64.PNF
            };
            try {
                var registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\");

                for (var ix = 0; ix < registryKey.SubKeyCount; ix++) {
                    // Subkeys are addressed as four-digit numbers, for example ix = 7 gives the
                    // path ending in "0007\".
                    var subkey = StringExt.format(@"{0}{1:d4}\", @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", ix);
                    var osk = Registry.LocalMachine.OpenSubKey(subkey, false);
                    if (osk != null && (string)osk.GetValue("NetCfgInstanceId") == netif.Id) {
                        // A missing value defaults to "0", so a setting the driver does not define
                        // is treated as off and produces no log line.
                        configs.Where(x => !osk.GetValue(x, "0").ToString().Equals("0")).each(x => logger.E($"{x} change off"));
                        return StringExt.format("driver_date:{0}", osk.GetValue("DriverDate", "?"));
                    }
                }
            } catch (Exception er) {
                logger.E(er);
            }
            return string.Empty;
        }
        uint[] Stats() {
            var pstat = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(pcap_stat)));
            try {
                if (pcap_stats(opened, pstat) != 0) { return new uint[3]; }
                var cst = (pcap_stat)Marshal.PtrToStructure(pstat, NT_PCAP_STAT);
                return new[] { cst.recv, cst.drop, cst.ifdrop };
            } finally {
                Marshal.FreeHGlobal(pstat);
            }
        }

        /// <summary>
        /// rc=-2 Capture loop terminated by pcap_breakloop.
        /// rc=-1 An error occurred.
        /// rc=0 Read Timeout Elapsed.          
        /// </summary>
        public byte[] CapRead(QuickWatch qw) {
            // pcap_next_ex points these two pointers at its own header and data buffers. The
            // buffers are owned by pcap and stay valid only until the next call.
            var rcHeader = IntPtr.Zero;
            var rcData = IntPtr.Zero;
            var rc = pcap_next_ex(opened, ref rcHeader, ref rcData);
            // A return of 1 means a packet was read. A return of 0 means the read timeout passed
            // with no frame, and a negative value means an error or a broken loop. qw appears only
            // in the timeout message.
            if (rc == 0) {
                AssertExt.assertTrue(false, $"EtherCAT timeout {qw} '{LastError}'");
            } else if (rc < 0) {
                AssertExt.assertTrue(false, $"EtherCAT loop terminated [{rc}] {LastError}");
            }
            var cpath = (pcap_pkthdr_windows)Marshal.PtrToStructure(rcHeader, NT_PCAP_HDR);
            // The frame is copied into a managed array sized from the header's lenpkt, so the
            // caller keeps the data after later reads reuse pcap's buffer. The array starts with
            // the 14-byte Ethernet header.
            var data = new byte[cpath.lenpkt];
            Marshal.Copy(rcData, data, 0, cpath.lenpkt);
            return data;
        }
        public void CapSend(MemoryBuffer catd) {
            AssertExt.assertTrue(opened != IntPtr.Zero, "CapSend adaptor closed");
            if (catd.Length > 0) {
                // 16 bytes of overhead: the 14-byte Ethernet header plus the 2-byte EtherCAT frame
                // header.
                var cat = (MemoryBuffer)(16 + catd.Length); // CAP_FRM_HDR + catd.Length
                cat.Append(ethII);

                // https://www.ethercat.org/en/technology.html
                cat.AppendLeUshort(0x1000 | catd.Length);
                cat.Append(catd);
                // pcap_sendpacket takes a native buffer. The frame is copied there, and the
                // finally block frees it even when the send fails.
                IntPtr pdata = Marshal.AllocHGlobal(cat.Length);
                try {
                    Marshal.Copy(cat.ToBytes, 0, pdata, cat.Length);
                    if (pcap_sendpacket(opened, pdata, cat.Length) != 0) {
                        AssertExt.assertTrue(false, $"CapSend fail,{LastError}");
                    }
                } finally {
                    Marshal.FreeHGlobal(pdata);
                }
            } else { AssertExt.assertTrue(false, "CapSend length 0"); }
        }

        /// <summary>
        /// Reads the error text pcap keeps for the opened handle. It is used in failure messages
        /// just after a pcap call fails.
        /// </summary>
        string LastError { get { return Marshal.PtrToStringAnsi(pcap_geterr(opened)); } }

        // ====================================================================================================================
        // WinpCap API
        // ====================================================================================================================
        /// <summary>
        /// Sends a raw packet
        /// https://www.winpcap.org/docs/docs_40_2/html/group__wpcapfunc.html#gb28c0a8710ce9adfaff6c06db3c5e797
        /// </summary>
        [DllImport(WPCAP, CharSet = ansi, CallingConvention = cdc), SuppressUnmanagedCodeSecurity]
        static extern int pcap_sendpacket(IntPtr opened, IntPtr pdata, int size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
        private delegate void pcap_handler(IntPtr param, IntPtr header, IntPtr pkt_data);

        /// <summary>
        /// https://www.winpcap.org/docs/docs_40_2/html/group__wpcapfunc.html#gb99e8e54ee88835b63cf0f1cd3f50f8a
        /// Read the next packet from a pcap_t 
        /// 1  The packet has been read without problems.  
        /// 0  The packet buffer timeout expired.  NULL as header and pkt_data value. 
        /// -1  An error occurred while reading the packet.  NULL as header and pkt_data value.  
        /// -2  EOF, i.e. no more packets to read from an offline file.
        /// </summary>
        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pcap_next_ex(IntPtr adaptHandle, ref IntPtr header, ref IntPtr data);

        [DllImport(WPCAP, CharSet = ansi, CallingConvention = cdc), SuppressUnmanagedCodeSecurity]
        static extern int pcap_dispatch(IntPtr adaptHandle, int count, pcap_handler callback, IntPtr ptr);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pcap_compile(IntPtr adaptHandle, IntPtr program, String str, int optimize, uint netmask);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int pcap_setfilter(IntPtr adaptHandle, IntPtr program);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void pcap_freecode(IntPtr prog);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int pcap_setbuff(IntPtr adapter, int bufSize);

        //https://www.winpcap.org/docs/docs_40_2/html/group__wpcapfunc.html#gb9a86c17eb3f68ead70a44922d34c0e2
        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr pcap_open(string dev, int pktLen, int mode, int readTimeout, IntPtr remoteAuth, StringBuilder errbuf);

        //https://www.winpcap.org/docs/docs_40_2/html/group__wpcapfunc.html#ga36a6d899e8cad67e63cea73f734541ba
        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int pcap_close(IntPtr adapter);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int pcap_setdirection(IntPtr adapter, int d);

        /// <summary>
        /// https://www.winpcap.org/docs/docs_40_2/html/group__remote.html#ga810b3858fd7af2e561096a195fbd6469
        /// Returns a list of all the devices that can be opened with pcap_open()
        /// </summary>
        [DllImport(WPCAP, CharSet = ansi, CallingConvention = cdc), SuppressUnmanagedCodeSecurity]
        static extern int pcap_findalldevs(ref IntPtr values, StringBuilder sb);

        [DllImport(WPCAP, CharSet = ansi, CallingConvention = cdc)]
        static extern void pcap_freealldevs(IntPtr values);

        [DllImport(WPCAP, CharSet = ansi, CallingConvention = cdc), SuppressUnmanagedCodeSecurity]
        static extern IntPtr pcap_geterr(IntPtr adapter);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int pcap_stats(IntPtr adapter, IntPtr ps);

        [DllImport(WPCAP, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr pcap_lib_version();

        // ====================================================================================================================
        // TYPES
        // ====================================================================================================================
        enum OpenMode : short { //WinPcap pcap_open
            Promiscuous = 1, //PCAP_OPENFLAG_PROMISCUOUS
            DataTransferUdp = 2, //PCAP_OPENFLAG_DATATX_UDP
            NoCaptureRemote = 4, //PCAP_OPENFLAG_NOCAPTURE_RPCAP
            NoCaptureLocal = 8, //PCAP_OPENFLAG_NOCAPTURE_LOCAL
            MaxResponse = 16, //PCAP_OPENFLAG_MAX_RESPONSIVENESS
        }

        /// <summary>
        /// Mirrors the native bpf_program layout. Only its size is used here, to allocate the block
        /// pcap_compile fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct bpf_program {
            public uint bf_len;
            public IntPtr bf_insns;
        }

        /// <summary>
        /// Field order mirrors the native pcap_if node. Next links to the following device and is
        /// zero at the end of the list, which ends the loop in Open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct pcap_if {
            public IntPtr Next;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Name;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Description;
            public IntPtr Address;
            public uint Flags;
        }
        /// <summary>
        /// On Windows the timestamp is two 32-bit fields, so the header is 16 bytes. lencap is the
        /// captured length and lenpkt the length on the wire, and CapRead copies lenpkt bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct pcap_pkthdr_windows {
            public uint second;
            public uint micro;
            public int lencap;
            public int lenpkt;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct pcap_stat {
            public uint recv; // number of packets received
            public uint drop; // number of packets dropped because there was no room in the operating system's buffer when they arrived, because packets weren't being read fast enough
            public uint ifdrop; // number of packets dropped by the network interface or its driver
        }
    }

}
