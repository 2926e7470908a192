namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Sub-protocol of a transmission. LacbusPC is 0 and is what an unset field reads as.
    /// </summary>
    public enum SubProtocol
    {
        LacbusPC = 0,
        LacbusRTU = 1,
        SMS = 2,
        SofbusPL = 3,
        SMSText = 4
    }
}
