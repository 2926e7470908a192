namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// An element numbered inside its station (informations), used by
    /// Station.GetFirstAvailableNumberInStation.
    /// </summary>
    public interface IStationElement
    {
        int NumberInStation { get; }
    }
}
