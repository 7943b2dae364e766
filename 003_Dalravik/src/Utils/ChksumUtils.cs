/*
 * Computes table-driven checksums: Crc16GenTable builds a 256-entry table for a reflected
 * (LSB-first) 16-bit polynomial and Crc16IBM folds bytes through it, while Crc8GenTable and Crc8
 * do the same MSB-first for 8 bits. Each table must be generated with the matching polynomial and
 * passed into every checksum call, as nothing is cached here.
 */
namespace Dalravik.Utils {
    /// <summary>
    /// 크로스SUM(Crc16) 라이브러리 고려 Rx Byte와 CRC-16 Table 검증
    /// </summary>
    public class ChksumUtils {
        /// <summary>
        ///     IBM CRC-16 入力初期값 가장 큰 poly 값은 16 bit이여야 함
        /// </summary>
        public const ushort POLY_16_IBM = 0xA001;//≒32768 + 8192 + 1

        /// <summary>
        /// 초기화된 Table을 이용한 CRC-16 IBM 계산
        /// </summary>
        /// <param name="initCrcV">초기화 값</param>
        /// <param name="bs">19장 '00 00 00 0D 00 00 00 59 00 00 03 E8 00 01 C1' 02장 '3F 00', +CRC_16(03장 '8B F6')</param>
        /// <returns></returns>
        public static ushort Crc16IBM(ushort[] table, int initCrcV, byte[] bs) {
            // The start value is cut to 16 bits, so -1 becomes 0xFFFF, and empty input returns it
            // unchanged.
            ushort crc = (ushort)initCrcV;
            for (int i = 0; i < bs.Length; i++) {
                //빅에디안,리틀에디안 구분 현재는 리틀 엔디안
                ushort b = (ushort)(crc ^ bs[i]);
                // The low byte of crc XOR input picks the entry: crc 0x1234 with byte 0x56 gives
                // index 0x62 and a new crc of 0x0012 ^ table[0x62].
                crc = (ushort)((crc >> 8) ^ table[b & 0x00FF]);
            }
            return crc;
        }

        public static byte Crc8(byte[] table, byte[] bs) {
            byte crc = 0x00;
            foreach (byte b in bs) {
                crc = table[crc ^ b];
            }
            return crc;
        }
        public static byte[] Crc8GenTable(int poly) {
            byte[] table = new byte[256];
            for (int i = 0; i < 256; i++) {
                int curByte = i;
                for (byte bit = 0; bit < 8; bit++) {
                    if ((curByte & 0x80) != 0) {
                        curByte <<= 1;
                        curByte ^= poly;
                    } else {
                        curByte <<= 1;
                    }
                }
                // curByte is an int and keeps bits above bit 7 after shifting, and only this cast
                // drops them: with poly 0x07, i = 1 reaches 0x80 after seven shifts, then 0x107,
                // and stores 0x07.
                table[i] = (byte)curByte;
            }
            return table;
        }

        /// <summary>
        /// IBM CRC-16 Table
        /// </summary>
        /// <returns>1Byte 데이터 CRC-16 8Bit 변환Table</returns>
        public static ushort[] Crc16GenTable(int poly) {
            ushort[] table = new ushort[256];
            for (ushort v = 0; v < table.Length; v++) {
                ushort crc = 0;
                ushort c = v;
                for (byte i = 0; i < 8; i++) {
                    // With poly 0xA001, v = 1 first gives 0xA001, and seven more shift-and-XOR
                    // steps give table[1] = 0xC0C1.
                    if (((crc ^ c) & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ poly);
                    else
                        crc >>= 1;
                    c >>= 1;
                }
                table[v] = crc;
            }
            return table;
        }
    }
}
