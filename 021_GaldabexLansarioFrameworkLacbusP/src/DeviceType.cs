/*
 * Numbers device kinds; Unknow is -1 and Gtb shares DeviceSMS's code 5.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public enum DeviceType
    {
        Unknow = -1,
        LS = 0,
        LT = 1,
        Waterflux = 2,
        S500 = 3,
        AS = 4,
        DeviceSMS = 5,
        Gtb = DeviceSMS,
        S4 = 20
    }
}
