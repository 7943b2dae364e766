using Dalravik.PLC.SLMP;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// The simulator memory: a 64 KiB area per SLMP device code, one byte per point for bit
    /// devices and two bytes per word for word devices. Writes share one lock.
    /// </summary>
    public static class MapUtils
    {
        private static readonly object lock0 = new object();
        private static readonly Dictionary<int, byte[]> kvMem = new Dictionary<int, byte[]>();

        static readonly SlmpDevice[] devices =
        {
            SlmpDevice.X, SlmpDevice.Y, SlmpDevice.B, SlmpDevice.M, SlmpDevice.L, SlmpDevice.W, SlmpDevice.D,
            SlmpDevice.R, SlmpDevice.ZR, SlmpDevice.LB, SlmpDevice.LW, SlmpDevice.Z, SlmpDevice.MR, SlmpDevice.SD,
        };

        /// <summary>
        /// The device of an SLMP device code, or null for a code no device has.
        /// </summary>
        public static SlmpDevice WhichDevice(int devCode)
        {
            return devices.FirstOrDefault(x => x.Code == devCode);
        }

        /// <summary>
        /// isBit: data holds one byte, 0 or 1, per point from address. Otherwise data holds words
        /// from the word address; on a bit device each word is 16 points from the device number
        /// address, the first in the lowest bit.
        /// </summary>
        public static void WriteMemory(bool isBit, int devCode, int address, byte[] data)
        {
            lock (lock0)
            {
                var mem = WhichMemory(devCode);
                if (isBit || !WhichDevice(devCode).IsBit)
                {
                    var offset = isBit ? address : address * 2;
                    Assert.IsTrue(offset >= 0 && offset + data.Length <= mem.Length, "Out of range {0} {1}", devCode, address);
                    Array.Copy(data, 0, mem, offset, data.Length);
                    return;
                }
                Assert.IsTrue(address >= 0 && address + data.Length * 8 <= mem.Length, "Out of range {0} {1}", devCode, address);
                for (int i = 0; i < data.Length * 8; i++) mem[address + i] = (byte)((data[i / 8] >> (i % 8)) & 1);
            }
        }

        /// <summary>
        /// The points (isBit, one byte each) or words from address, laid out as WriteMemory takes
        /// them.
        /// </summary>
        public static byte[] ReadMemory(bool isBit, int devCode, int address, int points)
        {
            lock (lock0)
            {
                var mem = WhichMemory(devCode);
                if (isBit || !WhichDevice(devCode).IsBit)
                {
                    var offset = isBit ? address : address * 2;
                    var size = isBit ? points : points * 2;
                    Assert.IsTrue(offset >= 0 && offset + size <= mem.Length, "Out of range {0} {1}", devCode, address);
                    var bs = new byte[size];
                    Array.Copy(mem, offset, bs, 0, size);
                    return bs;
                }
                Assert.IsTrue(address >= 0 && address + points * 16 <= mem.Length, "Out of range {0} {1}", devCode, address);
                var words = new byte[points * 2];
                for (int i = 0; i < points * 16; i++) words[i / 8] |= (byte)(mem[address + i] << (i % 8));
                return words;
            }
        }

        private static byte[] WhichMemory(int devCode)
        {
            Assert.NotNull(WhichDevice(devCode), "Unknown Device {0}", devCode);
            if (!kvMem.ContainsKey(devCode)) kvMem[devCode] = new byte[1024 * 64];
            return kvMem[devCode];
        }
    }
}
