// Stand-in for the OPC UA SDK's app.config section handler: keeps the raw XML of the UaApplicationConfiguration section,
// which 032's ApplicationInstance reads (SectionInformation.GetRawXml) and deserializes as a UaSchema SecuredApplication.
// Declared in <exe>.config as:
//   <section name="UaApplicationConfiguration" type="NormeTra.UaBase.ApplicationConfigurationSection, NormeTra.UaBase"/>
using System.Configuration;
using System.Xml;

namespace NormeTra.UaBase
{
    public class ApplicationConfigurationSection : ConfigurationSection
    {
        protected override void DeserializeSection(XmlReader reader)
        {
            reader.MoveToContent();
            SectionInformation.SetRawXml(reader.ReadOuterXml());
        }

        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return SectionInformation.GetRawXml();
        }
    }
}
