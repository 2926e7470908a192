/*
 * Maps each software option to a bit offset in a ProtectionNumber and copies values between them.
 * Iterate lays out options one after another inside each encoding, and starts each encoding at the
 * sum of the sizes of the encodings before it. Read and Write pass Iterate an action that reads or
 * writes each field according to its size.
 */
using System;

namespace Galdabex.Uranus.Framework.LicenseFactory {

    public static class SoftwareOptionsExtensions {
        private sealed class IterationInfo {
            public Model.EncodedOption Option { get; set; }
            public int Offset { get; set; }
        }

        public static void Read(this Model.SoftwareOptions so, ProtectionNumber pn) {
            if (pn == null)
                throw new ArgumentNullException("pn");

            // Options whose size is not 1, 8 or 16 keep their value but still advance the offset.
            so.Iterate((x) => {
                if (x.Option.Size == 1)
                    x.Option.Value = Convert.ToInt16(pn.ReadBoolean(x.Offset));

                if (x.Option.Size == 8)
                    x.Option.Value = pn.ReadByte(x.Offset);

                if (x.Option.Size == 16)
                    x.Option.Value = pn.ReadUInt16(x.Offset);
            });
        }

        public static void Write(this Model.SoftwareOptions so, ProtectionNumber pn) {
            if (pn == null)
                throw new ArgumentNullException("pn");

            so.Iterate((x) => {
                if (x.Option.Size == 1)
                    pn.WriteBoolean(x.Offset, Convert.ToBoolean(x.Option.Value));

                // Convert.ToByte and Convert.ToUInt16 throw OverflowException when a value exceeds
                // 255 or 65535.
                if (x.Option.Size == 8)
                    pn.WriteByte(x.Offset, Convert.ToByte(x.Option.Value));

                if (x.Option.Size == 16)
                    pn.WriteUInt16(x.Offset, Convert.ToUInt16(x.Option.Value));
            });
        }

        private static void Iterate(this Model.SoftwareOptions so, Action<IterationInfo> action) {
            int offset = 0;
            int cumulatedsize = 0;

            foreach (Model.Encoding encoding in so.Encodings) {
                foreach (Model.EncodedOption option in encoding.EncodedOptions) {
                    action.Invoke(new IterationInfo() {
                        Option = option,
                        Offset = offset
                    });
                    offset += option.Size;
                }

                // Unused bits at the end of an encoding are skipped. For example, with encodings
                // of 16 and 8 bits and options of 1 and 8 bits in the first, those options sit at
                // offsets 0 and 1, and the second encoding starts at 16.
                cumulatedsize += encoding.Size;
                offset = cumulatedsize;
            }
        }
    }
}
