/*
 * Keeps five in-memory images of 65536 bytes, one for each device letter M, L, D, R and Z, chosen
 * by the letter's character code. WriteBit and WriteWord change an image while holding a shared
 * lock, and ReadMemory copies bytes out of one. WhatDevice and WhichDevice map a device name or
 * code to its XgtDevice value.
 */
using Dalravik.LINQ;
using Dalravik.PLC.XGT;
using Dalravik.Utils;
using System;

namespace Zaldalor.RalveTro
{
    public static class MapUtils
    {
        /// <summary>
        /// WriteBit and WriteWord take this lock, so two writes to an image cannot interleave.
        /// </summary>
        private static readonly object lock0 = new object();

        /// <summary>
        /// Byte indexes run from 0 to 65535; Array.Copy throws when a copy range goes past the end.
        /// </summary>
        static byte[] M = new byte[1024 * 64];
        static byte[] L = new byte[1024 * 64];
        static byte[] D = new byte[1024 * 64];
        static byte[] R = new byte[1024 * 64];
        static byte[] Z = new byte[1024 * 64];
        
        public static void WriteBit(int deviceCode, int address, bool bitOn)
        {
            lock (lock0)
            {
                // Address counts bits in 16-bit words stored low byte first: address 27 gives word
                // 1 and bit 11, so byte 2, then bit 11 moves to byte 3, bit 3.
                var offset = address / 16;
                var bitOffset = address - offset * 16;
                offset *= 2;

                var mem = WhichMemory(deviceCode);

                if (bitOffset > 7)
                {
                    offset++;
                    bitOffset -= 8;
                }
                mem.bitMaskSet (offset, bitOffset, bitOn);
            }
        }

        public static void WriteWord(int dcode, int address, byte[] bs)
        {
            lock (lock0)
            {
                var mem = WhichMemory(dcode);

                // Here address is already a byte index, not a bit address as in WriteBit.
                var offset = address;
                Array.Copy(bs, 0, mem, offset, bs.Length);
            }
        }

        public static byte[] ReadMemory(int dcode, int address, int size)
        {
            Int32 offset = address;
            byte[] bs = new byte[size];
            var mem = WhichMemory(dcode);

            Array.Copy(mem, offset, bs, 0, size );
            return bs;
        }

        public static byte[] WhichMemory(int dcode)
        {
            // Codes are character values, so 77 ('M') selects M. The live array is returned, so
            // writes to it change the stored image.
            switch (dcode)
            {
                case (int)'M': return M;
                case (int)'L': return L;
                case (int)'D': return D;
                case (int)'R': return R;
                case (int)'Z': return Z;
            }
            Assert.Fail("Unknown Device {0}", dcode);
            return null;
        }

        public static XgtDevice WhatDevice(string deviceName)
        {
            switch (deviceName.Trim().ToUpper())
            {
                case "M": return XgtDevice.M;
                case "L": return XgtDevice.L;
                case "D": return XgtDevice.D;
                case "R": return XgtDevice.R;
                case "Z": return XgtDevice.Z;
            }

            Assert.Fail("Unknown Device {0}", deviceName);
            return null;
        }

        public static XgtDevice WhichDevice(int deviceCode)
        {
            switch (deviceCode)
            {
                case (int)'M': return XgtDevice.M;
                case (int)'L': return XgtDevice.L;
                case (int)'D': return XgtDevice.D;
                case (int)'R': return XgtDevice.R;
                case (int)'Z': return XgtDevice.Z;
            }

            Assert.Fail("Unknown Device {0}", deviceCode);
            return null;
        }
    }
}
