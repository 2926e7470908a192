namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Type d'équipement (mêmes noms que DeviceType).
    /// </summary>
    public enum DeviceTypeTOD
    {
        Unknow = -1, LS = 0, LT = 1, Waterflux = 2,
        S500 = 3, AS = 4, DeviceSMS = 5, Gtb = DeviceSMS,
        S4 = 20,
    }
}
