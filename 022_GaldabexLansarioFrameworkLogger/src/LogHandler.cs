using System;
using System.Globalization;
using System.IO;

namespace Galdabex.Lansario.Framework.Logger
{
    /// <summary>
    /// Ecriture des traces dans Log\&lt;catégorie&gt;.log à côté du programme
    /// (catégories DebugFile, Equipement, Superviseur, Configuration...),
    /// filtrée par le niveau configuré m_SeverityLevel.
    /// </summary>
    public static class LogHandler
    {
        public const string DEBUGFILE = "DebugFile";
        public const string EQUIPMENTFILE = "Equipement";

        /// <summary>
        /// Composant émetteur d'une trace.
        /// </summary>
        public enum Component
        {
            Trace = 0
        }

        /// <summary>
        /// Niveau de trace configuré : les traces de niveau supérieur ne sont pas écrites.
        /// </summary>
        public static SeverityLevel m_SeverityLevel = SeverityLevel.High;

        private static readonly object m_Lock = new object();

        // libellé écrit pour chaque niveau (un niveau porte plusieurs noms) : le niveau de trace à partir duquel il est écrit
        private static readonly string[] m_LevelLabels = { "Critical", "Low", "Medium", "High", "Verbose" };

        public static void Write(long code, int id, string message, string category = DEBUGFILE,
            SeverityLevel level = SeverityLevel.Information, EventLogComplements complements = null)
        {
            if (level > m_SeverityLevel)
                return;

            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}",
                DateTime.Now, (int)level < m_LevelLabels.Length ? m_LevelLabels[(int)level] : level.ToString(), code, id, message);
            if (complements != null)
                line += "\t" + complements;

            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            try
            {
                lock (m_Lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, category + ".log"), line + Environment.NewLine);
                }
            }
            catch (IOException ex)
            {
                throw new LogHandlerException("Cannot write log " + category, ex);
            }
        }

        /// <summary>
        /// Trace dont le code est un membre d'énumération (SourceSystem, Component...).
        /// </summary>
        public static void Write(Enum code, int id, string message, string category, SeverityLevel level,
            EventLogComplements complements = null)
        {
            Write(Convert.ToInt64(code, CultureInfo.InvariantCulture), id, message, category, level, complements);
        }

        public static void Write(SubLogID subId, LogID id, string message, LogComponent component)
        {
            Write((long)subId, (int)id, message, component.ToString());
        }
    }
}
