/*
 * Holds a 120-bit (15-byte) protection number as a BitArray and reads or writes 1-, 8- and 16-bit
 * fields at any bit offset. Values pass through BitConverter and BitArray, so bits run from least
 * to most significant within each byte and multi-byte values follow machine byte order. The number
 * converts to and from raw bytes and hex text.
 */
using System;
using System.Globalization;
using System.Collections;

namespace Galdabex.Uranus.Framework.LicenseFactory {
    public class ProtectionNumber {
        const int SIZE = 15;
        private BitArray m_Bits;

        public ProtectionNumber()
            : this(new byte[SIZE]) {
        }

        /// <summary>
        /// raw needs at least 15 bytes, and any extra bytes are ignored.
        /// </summary>
        public ProtectionNumber(byte[] raw) {
            m_Bits = new BitArray(SIZE * 8);
            for (int i = 0; i < SIZE; i++) {
                WriteByte(i * 8, raw[i]);
            }
        }

        public ProtectionNumber(string raw) {
            m_Bits = new BitArray(SIZE * 8);
            string textRaw = raw.Replace("-", "");
            // Hyphens are stripped and each hex pair fills 8 bits. More than 15 pairs write past
            // bit 119 and throw ArgumentOutOfRangeException.
            for (int i = 0; i < textRaw.Length / 2; i++) {
                byte by = byte.Parse(textRaw.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                WriteByte(i * 8, by);
            }
        }

        public byte[] ToRaw() {
            // 120 bits give exactly 15 bytes; rounding up matters only for a length that is not
            // divisible by 8.
            var arraySize = (m_Bits.Length / 8);
            if (m_Bits.Length % 8 > 0)
                arraySize++;
            var raw = new byte[arraySize];
            m_Bits.CopyTo(raw, 0);
            return raw;
        }

        public static ProtectionNumber NewProtectionNumber() {
            // The text holds 30 zero digits, which is 15 zero bytes.
            return new ProtectionNumber("00-0000-0000-0000-0000-0000-0000-0000");
        }

        public UInt16 ReadUInt16(int offset) {
            var data = Read(offset, 16);
            return BitConverter.ToUInt16(data, 0);
        }

        public void WriteUInt16(int offset, UInt16 value) {
            Write(offset, BitConverter.GetBytes(value), 16);
        }

        public Boolean ReadBoolean(int offset) {
            var data = Read(offset, 1);
            return BitConverter.ToBoolean(data, 0);
        }

        public void WriteBoolean(int offset, Boolean value) {
            Write(offset, BitConverter.GetBytes(value), 1);
        }

        public Byte ReadByte(int offset) {
            // The byte read is widened to 16 bits with a zero high byte, so on a little-endian
            // machine ToUInt16 returns it unchanged.
            var bytes = new byte[2];
            Read(offset, 8).CopyTo(bytes, 0);
            return Convert.ToByte(BitConverter.ToUInt16(bytes, 0));
        }

        public void WriteByte(int offset, Byte value) {
            // Only the low 8 bits of the two-byte Int16 are copied, and on a little-endian machine
            // those bits hold the byte.
            Write(offset, BitConverter.GetBytes((Int16)value), 8);
        }

        public override string ToString() {
            return ToRawString();
        }

        private string ToRawString() {
            return (BitConverter.ToString(ToRaw()).Replace("-", string.Empty));
        }

        private byte[] Read(int offset, int length) {
            var data = new BitArray(length);
            for (int i = 0; i < length; i++)
                data[i] = m_Bits[i + offset];

            int size;
            // Lengths under 8 still need one byte, so a 1-bit read yields 0 or 1.
            if (length >= 8)
                size = (length / 8);
            else
                size = 1;

            var ramData = new byte[size];
            data.CopyTo(ramData, 0);
            return ramData;
        }

        private void Write(int offset, byte[] bytes, int length) {
            var data = new BitArray(bytes);
            // Bits beyond length are ignored, so WriteBoolean copies only the lowest bit of its
            // byte.
            for (int i = 0; i < length; i++)
                m_Bits[i + offset] = data[i];
        }
    }
}
