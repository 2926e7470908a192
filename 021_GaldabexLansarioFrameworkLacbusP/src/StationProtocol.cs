namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// The protocol a station speaks. LacbusSMS is 0, so an unset Protocol property reads as
    /// LacbusSMS.
    /// </summary>
    public enum StationProtocol
    {
        /// <summary>représente la "LacbusSMS"</summary>
        LacbusSMS= 0,

        /// <summary>représente la "LacbusRTU"</summary>
        LacbusRTU= 1,

        /// <summary>représente la "SofbusSMS"</summary>
        SofbusSMS= 2,

        /// <summary>représente la "SofbusPL"</summary>
        SofbusPL = 3,

        // Noms employés par les appelants
        Lacbus = LacbusRTU,
        LacbusPcV2 = LacbusSMS,
    }
}
