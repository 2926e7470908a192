using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Contexte sauvé d'un équipement : ses propriétés, voies et périodes, dans le fichier
    /// Context/&lt;nom&gt;.ctx du dossier donné (les valeurs gardent leur type).
    /// </summary>
    public class EquipmentContext
    {
        private const int LOGID = 1005;
        private const string CONTEXT_FOLDER = "Context";
        private static readonly XmlSerializer m_Serializer = new XmlSerializer(typeof(EquipmentContext));

        public string EquipmentName { get; set; }
        public List<CurrentState> Properties { get; set; } = new List<CurrentState>();
        public List<CurrentState> Channels { get; set; } = new List<CurrentState>();
        public List<CurrentState> TimePeriods { get; set; } = new List<CurrentState>();
        public List<CurrentState> UniversalPeriods { get; set; } = new List<CurrentState>();

        /// <summary>
        /// Relit le contexte d'un équipement ; null quand il n'y a pas de fichier ou qu'il est illisible.
        /// </summary>
        public static EquipmentContext Deserialize(string folder, string equipmentName)
        {
            string file = Path.Combine(folder, CONTEXT_FOLDER, equipmentName + ".ctx");
            if (!File.Exists(file))
                return null;
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    return (EquipmentContext)m_Serializer.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Serialize(string folder)
        {
            // Appelé depuis le thread de sauvegarde : une erreur est journalisée, le fichier précédent
            // est alors perdu mais le thread continue.
            try
            {
                string directory = Path.Combine(folder, CONTEXT_FOLDER);
                Directory.CreateDirectory(directory);
                using (FileStream stream = File.Create(Path.Combine(directory, EquipmentName + ".ctx")))
                {
                    m_Serializer.Serialize(stream, this);
                }
            }
            catch (Exception e)
            {
                LogHandler.Write(0, LOGID, "Context of " + EquipmentName + " not saved: " + e.Message, "DebugFile", SeverityLevel.Warning);
            }
        }
    }
}
