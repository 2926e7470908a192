using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Class that provides the functionnality for bit stream
    /// </summary>
    public class BitStream : IFormattable
    {
        #region private members
        /// <summary>
        /// Scale for byte-indexed access; BITLENGTH makes index a bit position instead.
        /// </summary>
        private const int BYTELENGTH = 8;
        private const int BITLENGTH = 1;
        private const int ENCODING_CODEPAGE = 1252;

        private BitArray m_Bits;
        private bool m_FixedLength;
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor creates an empty bit array
        /// </summary>
        public BitStream()
        {
            this.m_Bits = new BitArray(0);
        }

        /// <summary>
        /// Contructor for fixed size bit array
        /// </summary>
        /// <param name="size"></param>
        public BitStream(int size)
            : this(new byte[size])
        {
            // size is in bytes; the stream holds size * 8 zero bits and any write past them throws
            // OverflowException.
            this.m_FixedLength = true;
        }

        /// <summary>
        /// constructor taking a byte array parameter
        /// </summary>
        /// <param name="raw"></param>
        public BitStream(byte[] raw)
        {
            // The reversal makes bit 0 the most significant bit of raw[0], so {0x80} sets only bit
            // 0.
            this.m_Bits = new BitArray(GetReverseBits(new BitArray(raw)));
        }

        /// <summary>
        /// Constructor taking a string parameter
        /// </summary>
        /// <param name="raw"></param>
        public BitStream(string raw)
        {
            // Separators are removed so text such as "0A-1B" from ToString() parses the same as
            // "0A1B".
            raw = raw.Replace("-", string.Empty);
            raw = raw.Replace("|", string.Empty);
            raw = raw.Replace("/", string.Empty);
            raw = raw.Replace(".", string.Empty);
            raw = raw.Replace(" ", string.Empty);
            raw = raw.Replace("\t", string.Empty);

            // Four bits per hex digit are allocated up front, so the WriteByte calls below never
            // grow the array. Non-hex characters make byte.Parse throw FormatException.
            this.m_Bits = new BitArray(raw.Length * 4);
            for (int i = 0; i < raw.Length / 2; i++)
            {
                byte octet = byte.Parse(raw.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                WriteByte(i, octet);
            }
        }

        /// <summary>
        /// Constrcutor taking a BitArray parameter
        /// </summary>
        /// <param name="bitArray"></param>
        public BitStream(BitArray bitArray)
        {
            // Copies the array as it is, without the reversal the byte[] constructor applies, so
            // bitArray[0] becomes the first bit of the stream.
            this.m_Bits = new BitArray(bitArray);
        }
        #endregion

        #region public methods

        /// <summary>
        /// Convert the bit array to a byte array
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return GetReverseBits(this.m_Bits);
        }

        /// <summary>
        /// Get the size of the bit array
        /// </summary>
        public int Length
        {
            // Counts bits, not bytes.
            get { return this.m_Bits.Length; }
        }

        /// <summary>
        /// Convert the next 64 bits to a double at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public double ReadDouble(int index)
        {
            // The stream holds the value's bytes in reverse of BitConverter's order, which is
            // big-endian on a little-endian host.
            return BitConverter.ToDouble(Read(index, BYTELENGTH, 8 * BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (64 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">Double value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteDouble(int index, double value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 8 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 32 bits to a float at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public float ReadSingle(int index)
        {
            return BitConverter.ToSingle(Read(index, BYTELENGTH, 4 * BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (32 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">Float value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteSingle(int index, float value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 4 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 64 bits to a ulong at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public ulong ReadUInt64(int index)
        {
            return BitConverter.ToUInt64(Read(index, BYTELENGTH, 8 * BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (64 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">UInt64 value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteUInt64(int index, ulong value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 8 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 32 bits to a uint at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public uint ReadUInt32(int index)
        {
            return BitConverter.ToUInt32(Read(index, BYTELENGTH, 4 * BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (32 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">Uint32 value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteUInt32(int index, uint value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 4 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 16 bits to a ushort at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public ushort ReadUInt16(int index)
        {
            return BitConverter.ToUInt16(Read(index, BYTELENGTH, 2 * BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (16 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">Uint16 value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteUInt16(int index, ushort value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 2 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 8 bits to a boolean at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public bool ReadBoolean(int index)
        {
            // Any nonzero byte reads as true.
            return BitConverter.ToBoolean(Read(index, BYTELENGTH, BYTELENGTH), 0);
        }
        /// <summary>
        /// Write the specified value (8 bits) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">boolean value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteBoolean(int index, bool value)
        {
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 1 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next 8 bits to a byte at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public byte ReadByte(int index)
        {
            //convert 16bits to char
            var bytes = new byte[2];
            // Read returns a single byte; the zero high byte makes the char equal to that byte, so
            // Convert.ToByte stays in range.
            Read(index, BYTELENGTH, BYTELENGTH).CopyTo(bytes, 0);
            return Convert.ToByte(BitConverter.ToChar(bytes, 0));
        }
        /// <summary>
        /// Write the specified value (8 bit) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">byte value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteByte(int index, byte value)
        {
            // Only the low 8 of the 16 bits from GetBytes(short) are written, and they hold value.
            Write(index, BYTELENGTH, BitConverter.GetBytes((short)value), 1 * BYTELENGTH);
        }
        /// <summary>
        /// Convert the next bits to an array of bytes with the specified number of bytes at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="count">Number of bytes to read</param>
        /// <returns></returns>
        public byte[] ReadBytes(int index, int count)
        {
            int length = 0;
            // Throws OverflowException instead of wrapping to a negative or short bit count.
            checked // Avoid overflow
            {
                length = count * BYTELENGTH;
            }
            // Read returns the bytes last-first; Reverse restores stream order.
            return Read(index, BYTELENGTH, length).Reverse().ToArray();
        }
        /// <summary>
        /// Write the specified value (n bytes) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">byte value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteBytes(int index, byte[] value)
        {
            int length = 0;
            checked // Avoid overflow
            {
                length = value.Length * BYTELENGTH;
            }
            // Reversed so that Write, which starts from the most significant end, puts value[0]
            // first.
            Write(index, BYTELENGTH, value.Reverse().ToArray(), length);
        }
        /// <summary>
        /// Convert the next 8 bits to a char at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <returns></returns>
        public char ReadChar(int index)
        {
            var bytes = new byte[2];
            // The high byte stays zero, so the result is always in the range 0 to 255.
            Read(index, BYTELENGTH, BYTELENGTH).CopyTo(bytes, 0);
            return BitConverter.ToChar(bytes, 0);
        }
        /// <summary>
        /// Write the specified value (1 byte) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">char value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteChar(int index, char value)
        {
            // Only the low byte of the UTF-16 char is written; a char above 0xFF loses its high
            // byte.
            Write(index, BYTELENGTH, BitConverter.GetBytes(value), 1 * BYTELENGTH);
        }
        /// <summary>
        /// Write specified by up to 32 bits at the specifed index
        /// </summary>
        /// <param name="index">Index of the first bit</param>
        /// <param name="value">Value</param>
        /// <param name="length">Length in bits</param>
        public void WriteBits(int index, uint value, int length)
        {
            // Bits of value above length are dropped.
            if (length > 32) { throw new ArgumentException("Bit length should not exceed 32"); }
            Write(index, BITLENGTH, BitConverter.GetBytes(value), length);
        }
        /// <summary>
        /// Read the specified number of bits starting from the index bit
        /// </summary>
        /// <param name="index">Index of the first bit</param>
        /// <param name="length">Number of bits to extract</param>
        /// <returns></returns>
        public uint ReadBits(int index, int length)
        {
            // At most 4 bytes come back, so they fit this buffer. The field is right-aligned:
            // reading 4 bits holding 1010 returns 10, and a zero length returns 0.
            if (length > 32) { throw new ArgumentException("Bit length should not exceed 32"); }
            var bytes = new byte[4];
            Read(index, BITLENGTH, length).ToArray().CopyTo(bytes, 0); 
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Reads length units of baseSize bits starting at bit index * baseSize and returns them in
        /// stream order. If the bit count is not a multiple of 8, the first byte holds the leading
        /// bits right-aligned.
        /// </summary>
        public byte[] ReadBits(int index, int baseSize, int length)
        {
            return Read(index,baseSize,length * baseSize).Reverse().ToArray();
        }
        /// <summary>
        /// Convert the next bits to a string with the specified number of bytes at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="count">Number of bytes to read</param>
        /// <returns></returns>
        public string ReadString(int index, int count)
        {
            int length = 0;
            checked // Avoid overflow
            {
                length = count * BYTELENGTH;
            }
            return Encoding.GetEncoding(ENCODING_CODEPAGE).GetString(Read(index, BYTELENGTH, length).Reverse().ToArray());
        }
        /// <summary>
        /// Write the specified value (string) at the specified index
        /// </summary>
        /// <param name="index">Index of the first byte</param>
        /// <param name="value">string value to write</param>
        /// <remarks>Note that index is the byte index and not the bit index</remarks>
        public void WriteString(int index, string value)
        {
            // The bit count comes from value.Length, which matches the encoded byte count because
            // codepage 1252 encodes each char as one byte.
            Write(index, BYTELENGTH, Encoding.GetEncoding(ENCODING_CODEPAGE).GetBytes(value).Reverse().ToArray(), value.Length * BYTELENGTH);
        }

        public void WriteStringBaseAscii(int index,string value)
        {
            byte[] tabInBytes = Encoding.GetEncoding(1252).GetBytes(value).Reverse().ToArray();
            for (int i = 0; i < tabInBytes.Length; ++i)
            {
                // Bytes outside 7-bit ASCII are replaced with a space (0x20).
                if (tabInBytes[i] > 127)
                    tabInBytes[i] = 0x20;
            }
            Write(index, BYTELENGTH, tabInBytes, value.Length * BYTELENGTH);

        }


        /// <summary>
        /// Convert the bit array to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // ToArray on an empty stream yields one zero byte, so the empty case is handled here.
            // Otherwise the output is hex pairs joined by '-', e.g. "12-34".
            if (Length == 0) { return string.Empty; }else{ return BitConverter.ToString(ToArray()); }
        }
        /// <summary>
        /// Add 2 bit arrays together
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static BitStream operator +(BitStream b1, BitStream b2)
        {
            // Concatenation goes through hex text, so each operand is padded to whole bytes, a
            // partial byte gaining leading zero bits, and the result is always growable. Neither
            // operand may be null.
            return new BitStream(b1.ToString() + b2.ToString());
        }
       
        /// <summary>
        /// Equal operator
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool operator ==(BitStream b1, BitStream b2)
        {
            // Streams are equal when their hex text matches, so a 4-bit and an 8-bit stream of
            // zeros compare equal.
            if ((object)b1 == null)
            { return (object)b2 == null; }else if ((object)b2 == null)
            { return false; }else
            { return b1.ToString().Equals(b2.ToString()); }
        }

          /// <summary>
        /// Not equeal operator
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool operator !=(BitStream b1, BitStream b2)
        {
             return !(b1 == b2);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Derived from the same text as ==, so equal streams hash alike.
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Add 2 bit arrays together
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static BitStream Add(BitStream b1, BitStream b2)
        {
            return new BitStream(b1.ToString() + b2.ToString());
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Packs index 0 into the least significant bit of byte 0, rounding up to whole bytes: 12
        /// bits give 2 bytes. Zero bits still give one zero byte.
        /// </summary>
        private static byte[] GetBytes(BitArray bits)
        {
            // Calculate the byte size needed.
            int numBytes = bits.Length;
            int bytes = 0;
            if (numBytes >= BYTELENGTH)
            {
                bytes = numBytes / BYTELENGTH;
                if (numBytes % BYTELENGTH != 0) { bytes++; }
            }
            else { bytes = 1; }

            // Allocate the byte array
            var Array = new byte[bytes];

            // Copy the BitArray into the byte array
            bits.CopyTo(Array, 0);

            return Array;
        }
        /// <summary>
        /// Converts between bytes and the internal layout, where bit 0 is the most significant bit
        /// of the first byte. For whole bytes it returns them in stream order. When the bit count
        /// is not a multiple of 8, the leading bits are right-aligned in the first byte: a 12-bit
        /// stream gives two bytes, the first holding bits 0-3 in its low nibble.
        /// </summary>
        private static byte[] GetReverseBits(BitArray bits)
        {
            int numBits = bits.Length;
            var reverseBits = new BitArray(numBits);
            var i = numBits - 1;
            var j = 0;
            while (i >= 0)
            {
                reverseBits[j] = bits[i];
                i--;
                j++;
            }
            return GetBytes(reverseBits).Reverse().ToArray();
        }
        /// <summary>
        /// Copies the field starting at bit index * baseSize into a new array in reverse, so the
        /// field's last (least significant) bit lands in bit 0 of byte 0. The result is
        /// little-endian: 16 bits holding 0x12 0x34 come back as {0x34, 0x12}, which BitConverter
        /// turns into 0x1234 on a little-endian host. Reading past Length throws from the BitArray
        /// indexer; reads never grow the stream.
        /// </summary>
        private byte[] Read(int index, int baseSize, int length)
        {
            var bits = new BitArray(length);
            var i = length - 1;
            var j = 0;
            while (i >= 0)
            {
                bits[j] = this.m_Bits[i + (index * baseSize)];
                i--;
                j++;
            }
            return GetBytes(bits);
        }

        /// <summary>
        /// Writes the low length bits of bytes, taken as a little-endian number, most significant
        /// bit first from bit index * baseSize. WriteUInt16(0, 0x1234) passes {0x34, 0x12} and
        /// leaves 0x12 0x34 in the stream. Bits of bytes above length are dropped.
        /// </summary>
        private void Write(int index, int baseSize, byte[] bytes, int length)
        {
            var bits = new BitArray(bytes);
            var extension = (index * baseSize) + length - this.m_Bits.Length;
            // The size check runs before any bit is written, so a fixed-size stream that would
            // overflow is left unchanged. A growable stream is extended with zero bits, which also
            // fills any gap when writing past the end.
            if (extension > 0)
            {
                if (this.m_FixedLength) { throw new OverflowException(string.Format(CultureInfo.InvariantCulture, "The size of the bit array has been set to {0}.",this.m_Bits.Length)); }
                else { this.m_Bits.Length += extension; }
            }
            var i = length - 1;
            var j = 0;
            while (i >= 0)
            {
                this.m_Bits[j + (index * baseSize)] = bits[i];
                i--;
                j++;
            }
        }

        #endregion

        #region "IFormattable methods"

        /// <summary>
        /// Formats the value of the current instance using the specified format.
        /// </summary>
        /// <param name="format">
        /// A single format character as below.
        ///		Format = c | [ccccccccc]
        ///			A single character separator
        ///		Format = null or Empty
        ///			No separator
        /// </param>
        /// <returns>
        /// The value of the current instance in the specified format
        /// </returns>
        public string ToString(string format)
        {
            return ToString(format, null);
        }

        /// <summary>
        /// Formats the value of the current instance using the specified format.
        /// </summary>
        /// <param name="format">
        /// A single format character as below.
        ///		Format = c | [ccccccccc]
        ///			A single character separator
        ///		Format = null or Empty
        ///			No separator
        /// </param>
        /// <param name="formatProvider">
        /// The System.IFormatProvider to use when formatting value.-or- null
		///		to obtain the format information from the current locale setting of the
		///		operating system.
        /// </param>
        /// <returns>
        /// The value of the current instance in the specified format.
        /// </returns>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Only the first character of format is used as the byte separator: "" gives "1234",
            // ":" gives "12:34".
            if (string.IsNullOrEmpty(format)) { return BitConverter.ToString(ToArray()).Replace("-", string.Empty); }
            else
            {
                char c = format[0];
                return BitConverter.ToString(ToArray()).Replace('-', c);
            }
        }

        #endregion
    }
}
