/*
 * Enumerates the value types a data item can carry, numbered 0 to 4, with alias names sharing
 * those codes, so MEASURE, ANA and Double all equal Reel64, which is 2.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public enum DataType
    {
        Undef = 0,
        Logical = 1,
        Reel64 = 2,
        Reel32 = 3,
        String = 4
        ,
        // Noms employés par les appelants (codes de type sur le fil)
        UNDEFINED = Undef,
        ALARM = Logical, DIGITAL = Logical, SOR = Logical, Boolean = Logical, LOGIC_BITS = Logical, INT = Logical, Int = Logical, Alarm = Logical, Events = Logical,
        MEASURE = Reel64, ANA = Reel64, Double = Reel64, Numeric64 = Reel64, UInt = Reel64, TS = Reel64,
        COMPTEUR = Reel32, Float = Reel32, Numeric32 = Reel32,
        Text = String
    }
}
