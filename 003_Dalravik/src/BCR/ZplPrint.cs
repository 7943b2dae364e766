/*
 * Sends ZPL label text to a printer along one of two routes. PrintWithPrinterName hands it to the
 * Windows spooler as a RAW job: OpenPrinter, StartDocPrinter, StartPagePrinter, WritePrinter, then
 * the matching End and Close calls. PrintWithDeviceName opens a device path with CreateFile and
 * writes the text through a FileStream. The spooler route first checks the name against the
 * installed printer list and copies the text into unmanaged ANSI memory that is freed afterwards.
 * WriteDevice and WritePrinter are static and Synchronized, so they share one lock on the type and
 * only one print runs at a time.
 */
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.OSView;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dalravik.BCR
{
    /// <summary>Zpl은 Zebra Programming Language</summary>
    public abstract class ZplPrint
    {
        static readonly Logger logger = Logger.GetLogger();

        /* PrinterName */
        public const string DEVICE_NAME_LPT1 = "LPT1";
        /// <summary>
        /// Device paths for PrintWithDeviceName; the \\.\ and \\?\ prefixes are Win32 device
        /// namespace forms that CreateFile accepts.
        /// </summary>
        public const string DEVICE_NAME_COM1 = @"COM1";
        public const string DEVICE_NAME_USB001 = @"\\.\USB001";
        public const string DEVICE_NAME_ZEBRA_TLP_2844_Z = @"\\?\USB#Vid_043e&Pid_70d4#AA04012700017690#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        public const string DEVICE_NAME_TSC = @"\\?\USB#Vid_1203&Pid_0126#000001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        /* Native Printer Win32API Api */
        const uint GENERIC_WRITE = 0x40000000,
                   OPEN_EXISTING = 3;
        /// <summary>
        /// Used by most imports below; EndPagePrinter and WritePrinter omit it and take the
        /// DllImport Winapi default instead.
        /// </summary>
        const CallingConvention std = CallingConvention.StdCall;
        /// <summary>
        /// Fixed sample label sent by TestPrintWithDeviceName; TEST2 below is the one
        /// TestPrintWithPrinterName sends.
        /// </summary>
        const string TEST = "^XA^LH0,0^BY1^FO25,47^BCN,81,N,N,N^FD>:ODZ0DHZL-0091A03J00201999999^FS^A0N,20,20^FO25,136^FDODZ0DHZL-0091A03J00201999999^FS^A0N,23,22^FO24,177^FDPart No : 0DHZL-0091A^FS^A0N,17,18^FO25,26^FDZener Diode ID^FS^A0N,23,22^FO289,177^FDLot No :002^FS^A0N,23,22^FO24,212^FDMaker : SampleCo^FS^A0N,23,22^FO289,212^FDLot Qty : 999999^FS^A0N,23,22^FO24,245^FDCategory : PROD^FS^A0N,31,30^FO24,276^FD^FS^A0N,23,22^FO289,245^FDLine : 01^FS^A0N,31,30^FO289,276^FD^FS^A0N,17,18^FO246,26^FD2010/03/18 17:36:36^FS^PQ1,0,1,Y^XZ";
        const string TEST2 = "^XA^PQ1^A0,34,35^FO30,20^FDLOT ID :  BM0B2705P0^FS^FO030,60^BY2,3:1,1^B3N,N,80,N,N^FDBM0B2705P0^FS^FO60^AF,18,18^FO030,150^FDMODEL : SPMWHT5215N26FR0S0^FS^AF,18,18^FO030,180^FDMC    : TF001(TF01)^FS^AF,18,18^FO030,210^FDQTY   : 4,773  PCS^FS^AF,18,18^FO030,240^FDDATE  : 2010/12/27 13:36^FS^XZ";
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = std)]
        static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = std)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = std)]
        static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = std)]
        static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = std)]
        static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// Managed mirror of the Win32 DOC_INFO_1 structure: three ANSI string pointers in
        /// declaration order, passed by pointer to StartDocPrinter at level 1. pOutputFile is left
        /// null, so the job goes to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        public static void TestPrintWithDeviceName(string deviceName)
        {
            PrintWithDeviceName(deviceName, TEST);
        }
        public static bool TestPrintWithPrinterName(string printerName)
        {
            return PrintWithPrinterName(printerName, TEST2);
        }
        public static List<string> GetPrinterNames()
        {
            return Mgnt.PrinterNames();
        }

        public static bool PrintWithPrinterName(string printerName, string zpl)
        {
            var watch = QuickWatch.StartNew();
            // The byte count passed on is zpl.Length, so the label is expected to hold only
            // single-byte characters; a 120-character ASCII label becomes 120 bytes here.
            var unanagedBytes = Marshal.StringToCoTaskMemAnsi(zpl); //협력적 전송용 메모리
            try
            {
                logger.Ictx($"[{printerName}] Length [{zpl.Length}] Ready");
                // List.Contains compares exactly, so the name must match an installed printer
                // character for character, case included.
                GetPrinterNames().Contains(printerName).assertTrue("Find Fail Printer '{0}'", printerName);
                // WritePrinter throws when any spooler step fails, so true means the data was written.
                WritePrinter(printerName, unanagedBytes, zpl.Length);
                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
                return false;
            }
            finally
            {
                logger.Ictx($"{watch} [{printerName}] Length [{zpl.Length}] Ready");
                // In finally so the unmanaged copy is released on both the success and the
                // exception path.
                Marshal.FreeCoTaskMem(unanagedBytes);
            }
        }

        public static void PrintWithPrinterNameAsync(string printerName, string zpl)
        {
            // Fire and forget: the bool result is dropped, so failures show only in the log.
            TaskContext.Default.start(() => PrintWithPrinterName(printerName, zpl));
        }

        //Windows OS DEVICE 명 "\\?\USB#Vid_1203&Pid_0126#000001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}"
        public static void PrintWithDeviceName(string deviceName, string zpl)
        {
            logger.Ictx($"[{deviceName}] Length [{zpl.Length}] Ready");
            AssertExt.assertFalse(deviceName.empty(), "Invalid DeviceName '{0}'", deviceName);

            // Share mode 0 asks for exclusive access and OPEN_EXISTING never creates a file, so
            // the device must already exist and be free.
            var handle = Interop32.CreateFile(
                deviceName,
                GENERIC_WRITE,
                0,
                IntPtr.Zero,
                OPEN_EXISTING,
                0,
                IntPtr.Zero);

            // A failed CreateFile returns INVALID_HANDLE_VALUE, which is -1, so this check rejects
            // it along with 0.
            AssertExt.assertTrue(handle.ToInt32() > 0, "ZPL Unknown Device [{0}]", deviceName);
            WriteDevice(handle, zpl);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void WriteDevice(IntPtr handle, string zpl)
        {
            try
            {
                // ownsHandle is true, so disposing the wrapper closes the native handle; the
                // nested usings dispose writer, stream and handle in turn.
                using (SafeFileHandle safeHandle = new SafeFileHandle(handle, true))
                {
                    using (FileStream fs = new FileStream(safeHandle, FileAccess.Write))
                    {
                        // StreamWriter defaults to UTF-8 without a byte order mark, so ASCII ZPL
                        // reaches the device byte for byte.
                        using (var sw = new StreamWriter(fs))
                        {
                            sw.Write(zpl);
                            sw.Flush();
                        }
                    }
                }
                logger.Ictx(zpl);
            }
            catch (Exception e)
            {
                // Errors end here; PrintWithDeviceName and its callers are not told the write
                // failed.
                logger.E(e);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void WritePrinter(string printerName, IntPtr pBytes, int dataLength)
        {
            Int32 dwWritten = 0;
            bool written = false;
            IntPtr hPrinter = new IntPtr(0);
            var pdoc = new DOCINFOA();
            // RAW makes the spooler pass the bytes to the printer without rendering them.
            pdoc.pDocName = "RAW Document";
            pdoc.pDataType = "RAW"; // 데이터타입: "RAW", "RAW [FF appended]", "EMF", "TEXT"

            // Normalize applies Unicode form C to the name before the lookup.
            if (OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                try
                {
                    if (StartDocPrinter(hPrinter, 1, pdoc))
                    {
                        if (StartPagePrinter(hPrinter))
                        {
                            // Counts as written only if the call succeeds and every byte was
                            // accepted; for example, 500 requested and 480 written leaves written
                            // false.
                            written = WritePrinter(hPrinter, pBytes, dataLength, out dwWritten) && dwWritten == dataLength;
                            // Each End call runs only when its matching Start succeeded; any failed
                            // step is reported by the exception thrown below.
                            EndPagePrinter(hPrinter);
                        }
                        EndDocPrinter(hPrinter);
                    }
                }
                finally
                {
                    ClosePrinter(hPrinter);
                }
            }
            // Also reached when OpenPrinter fails, since written is still false.
            if (!written)
                throw new IOException($"Print Fail Printer '{printerName}'");
        }
    }
}
