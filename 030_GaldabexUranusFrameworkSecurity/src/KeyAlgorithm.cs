/*
 * Names two key algorithms, each carrying a matching Description text.
 */
using System.ComponentModel;

namespace Galdabex.Uranus.Framework.Security
{
    public enum KeyAlgorithm
    {
        [Description("ECC")]
        ECC,

        [Description("RSA")]
        RSA
    }
}
