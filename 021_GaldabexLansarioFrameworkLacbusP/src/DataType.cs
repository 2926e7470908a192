namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Data type codes for information values. Undef is 0, so an unset field reads as undefined.
    /// </summary>
    public enum DataType
    {
        Undef = 0,
        Logical = 1,
        Reel64 = 2,
        Reel32 = 3,
        String = 4
    }
}
