namespace Galdabex.Lansario.Framework.Logger
{
    /// <summary>
    /// Compléments d'une trace d'événement (station, information) ajoutés en fin de ligne.
    /// </summary>
    public class EventLogComplements
    {
        public string StationNumber { get; set; }
        public string StationLabel { get; set; }
        public string InformationNumber { get; set; }
        public string InformationLabel { get; set; }
        public string Complement5 { get; set; }

        public override string ToString()
        {
            return string.Join("\t", StationNumber, StationLabel, InformationNumber, InformationLabel, Complement5);
        }
    }
}
