namespace Galdabex.Uranus.Framework.Logger
{
    /// <summary>
    /// Niveau de gravité d'une trace.
    /// 030 écrit Debug..Failure, 025 écrit COMMENT/INFORMATION/WARNING : les deux jeux portent les mêmes valeurs.
    /// </summary>
    public enum Severity
    {
        Debug = 0,
        COMMENT = Debug,
        Information = 1,
        INFORMATION = Information,
        Warning = 2,
        WARNING = Warning,
        Error = 3,
        Failure = 4
    }
}
