namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Protocole de la station (mêmes noms que StationProtocol).
    /// </summary>
    public enum ProtocolTOD
    {
        LacbusSMS= 0, LacbusRTU= 1, SofbusSMS= 2, SofbusPL = 3,
        Lacbus = LacbusRTU, LacbusPcV2 = LacbusSMS,
    }
}
