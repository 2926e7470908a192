// Stand-in stations: reader of the data files that drive the stand-in RTU and data logger
// (one "keyword values..." entry per line, '#' starts a comment, hex may hold spaces).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Lansario.Stubs.Stations
{
    public static class DataFile
    {
        /// <summary>
        /// Entries of the file: the keyword then its values
        /// </summary>
        public static List<string[]> Read(string path)
        {
            var entries = new List<string[]>();
            foreach (string raw in File.ReadAllLines(path))
            {
                int comment = raw.IndexOf('#');
                string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (char.IsWhiteSpace(raw[0]) && entries.Count > 0)
                {
                    entries[entries.Count - 1] = entries[entries.Count - 1].Concat(fields).ToArray();
                }
                else
                {
                    entries.Add(fields);
                }
            }
            return entries;
        }

        /// <summary>
        /// Number in decimal, or hexadecimal with 0x
        /// </summary>
        public static uint Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Bytes of the hex values (all the remaining fields of the entry)
        /// </summary>
        public static byte[] Hex(IEnumerable<string> fields)
        {
            string hex = string.Concat(fields);
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Odd number of hex digits: " + hex);
            }
            return Enumerable.Range(0, hex.Length / 2)
                .Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }

        /// <summary>
        /// Hex text of bytes
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
