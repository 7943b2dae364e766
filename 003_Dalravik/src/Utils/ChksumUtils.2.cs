/*
 * Computes table-driven CRC checksums. A generator builds a 256-entry lookup table from a
 * polynomial, and the matching checksum method folds each input byte through it. Crc8GenTable
 * pairs with Crc8, and Crc16GenTable with Crc16IBM, using POLY_16_IBM as its polynomial.
 */
using System;

namespace Dalravik.Utils
{
    /// <summary>
    /// Utilities for cyclic redundancy checksum (CRC) generation to validate data integrity.
    /// </summary>
    public class ChksumUtils
    {
        /// <summary>
        /// Given in bit-reversed form, because Crc16GenTable shifts right and tests the low bit.
        /// </summary>
        public const ushort POLY_16_IBM = 0xA001;

        public static ushort Crc16IBM(ushort[] table, int initCrcV, byte[] bs)
        {
            // Only the low 16 bits of the start value are kept; an empty array returns exactly
            // that value.
            var crcV = (ushort) initCrcV;
            foreach (var b in bs)
                unchecked
                {
                    var tableIndex = (ushort) (crcV ^ b);
                    // XORs the byte into the register's low 8 bits, looks that index up, and XORs
                    // the result with the high byte shifted down; the 0xff mask keeps the index
                    // within 0..255.
                    crcV = (ushort) ((crcV >> 8) ^ table[tableIndex & 0xff]);
                }
            return crcV;
        }

        /// <summary>
        /// CRC8 checksum base on table and data
        /// </summary>
        public static byte Crc8(byte[] table, byte[] bs)
        {
            unchecked
            {
                // The register always starts at zero, since there is no start-value parameter; an
                // empty array gives 0.
                byte checksum = 0x00;
                foreach (var b in bs)
                    checksum = table[checksum ^ b];
                return checksum;
            }
        }

        /// <summary>
        /// Generate CRC8 table.
        /// </summary>
        /// <param name="poly">polynomial to use</param>
        public static byte[] Crc8GenTable(Int32 poly)
        {
            var tab = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                // Only bit 7 is tested, so any poly or carry bits above the low byte never reach
                // the byte kept by the final cast.
                var crc = i;
                for (var j = 0; j < 8; j++)
                    if ((crc & 0x80) != 0)
                        crc = ((crc << 1) ^ poly);
                    else
                        crc = crc << 1;

                tab[i] = (byte) crc;
            }
            return tab;
        }

        public static UInt16[] Crc16GenTable(Int32 poly)
        {
            var tab = new UInt16[256];

            for (var i = 0; i < tab.Length; i++)
            {
                unchecked
                {
                    UInt16 crc16Value = 0;
                    var crc16Index = (UInt16) i;

                    for (byte j = 0; j < 8; j++)
                    {
                        // Feeds byte i in one bit at a time, lowest bit first, into a zero
                        // register.
                        if (((crc16Value ^ crc16Index) & 0x0001) != 0)
                        {
                            crc16Value = (UInt16) ((crc16Value >> 1) ^ poly);
                        }
                        else
                        {
                            crc16Value = (UInt16) (crc16Value >> 1);
                        }

                        crc16Index = (UInt16) (crc16Index >> 1);
                    }

                    tab[i] = crc16Value;
                }
            }

            return tab;
        }
    }
}
