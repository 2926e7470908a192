/*
 * Maps an XML configuration document to a Parameters object and a list of Equipment elements, and
 * loads one from disk. The document has root element GaldabexOPCUAServer in its declared
 * namespace. Read failures are reported as FailedToReadException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
    [XmlRoot("GaldabexOPCUAServer", Namespace = "http://www.galdabex.Lansario.Configuration.com", IsNullable = false)]
    public class ConfigurationRoot
    {
        public Parameters Parameters { get; set; }

        [XmlElement("Equipment")]
        public List<SerializableEquipment> Equipments { get; set; }

        public static ConfigurationRoot Deserialize(string p_FilePath, string p_FileName)
        {
            // The two parts are joined with no separator added, so p_FilePath must already end
            // with a directory separator. For example, "cfg/" and "a.xml" give "cfg/a.xml".
            string filePath = p_FilePath + p_FileName;
            if (!File.Exists(filePath))
            {
                // A missing file throws before any reader is opened, using the constructor without
                // an inner exception.
                throw new FailedToReadException();
            }
            var serializer = new XmlSerializer(typeof(ConfigurationRoot));
            object deserializedObject;

            // To read the configFile
            StreamReader reader = new StreamReader(filePath);
            try
            {
                deserializedObject = serializer.Deserialize(reader);
                reader.Close();
            }
            catch (System.Exception e)
            {
                // The reader is closed before rethrowing, so a malformed file does not stay
                // locked. The original error is kept as the inner exception.
                reader.Close();
                //We catch first hand to release StreamReader
                throw new FailedToReadException(e);
            }
            // The cast cannot fail, because the serializer was built for ConfigurationRoot.
            return (ConfigurationRoot)deserializedObject;
        }
    }
}
