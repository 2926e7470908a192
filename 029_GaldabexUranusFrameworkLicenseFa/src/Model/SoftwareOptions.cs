/*
 * Adds option lookups to SoftwareOptions, by encoding key and option key or by option key alone,
 * and derives values from them.
 */
using System;
using System.Linq;

namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    public partial class SoftwareOptions
    {
        #region Properties
        public int PLMaxCount
        {
            // Takes the larger of the two numeric counts, so 3 and 5 give 5.
            get { return Math.Max(this[Encoding.NUMERIC, EncodedOption.PLIMAXCOUNT].Value, this[Encoding.NUMERIC, EncodedOption.PLNIMAXCOUNT].Value); }
        }

        public int Version
        {
            get { return this[Encoding.SPECIFIC, EncodedOption.VERSION].Value; }
        }
        #endregion

        #region Methods

        public EncodedOption this[string encodingKey, string optionKey]
        {
            get { return Encodings[encodingKey].EncodedOptions[optionKey]; }
        }

        public EncodedOption this[string optionKey]
        {
            // Returns the first match across all encodings in order, or null if none matches.
            get { return Encodings.SelectMany(x => x.EncodedOptions).FirstOrDefault(x => x.Key == optionKey); }
        }

        #endregion
    }
}
