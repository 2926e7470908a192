// Stand-in for Microsoft Enterprise Library Validation configuration: the "validation" section
//   <section name="validation" type="Microsoft.Practices.EnterpriseLibrary.Validation.Configuration.ValidationSettings, Microsoft.Practices.EnterpriseLibrary.Validation" />
//   <validation><type name="..."><ruleset name="default"><properties><property name="...">
//     <validator name="..." type="...StringLengthValidator..." upperBound="10" /></property></properties></ruleset></type></validation>
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;

namespace Microsoft.Practices.EnterpriseLibrary.Validation.Configuration
{
    /// <summary>The "validation" section: validated types.</summary>
    public class ValidationSettings : IConfigurationSectionHandler
    {
        public List<ValidatedTypeReference> Types { get; private set; } = new List<ValidatedTypeReference>();

        public object Create(object parent, object configContext, XmlNode section)
        {
            ValidationSettings settings = new ValidationSettings();
            settings.Types = Children(section, "type").Select(t => new ValidatedTypeReference
            {
                Name = t.GetAttribute("name"),
                Rulesets = Children(t, "ruleset").Select(r => new ValidationRulesetData
                {
                    Name = r.GetAttribute("name"),
                    Properties = r.SelectNodes("properties/property").Cast<XmlElement>().Select(p => new ValidatedPropertyReference
                    {
                        Name = p.GetAttribute("name"),
                        Validators = Children(p, "validator").Select(CreateValidatorData).ToList()
                    }).ToList()
                }).ToList()
            }).ToList();
            return settings;
        }

        private static IEnumerable<XmlElement> Children(XmlNode node, string name)
        {
            return node.SelectNodes(name).Cast<XmlElement>();
        }

        private static ValidatorData CreateValidatorData(XmlElement element)
        {
            // Only a type naming StringLengthValidator gets its bound here. Every other validator
            // becomes a bare ValidatorData holding only a name, whereas the library gives each
            // validator its own typed data.
            ValidatorData data = element.GetAttribute("type").Contains("StringLengthValidator")
                ? new StringLengthValidatorData { UpperBound = int.Parse(element.GetAttribute("upperBound")) }
                : new ValidatorData();
            data.Name = element.GetAttribute("name");
            return data;
        }
    }

    public class ValidatedTypeReference
    {
        public string Name { get; set; }
        public List<ValidationRulesetData> Rulesets { get; set; }
    }

    public class ValidationRulesetData
    {
        public string Name { get; set; }
        public List<ValidatedPropertyReference> Properties { get; set; }
    }

    public class ValidatedPropertyReference
    {
        public string Name { get; set; }
        public List<ValidatorData> Validators { get; set; }
    }

    public class ValidatorData
    {
        public string Name { get; set; }
    }

    public class StringLengthValidatorData : ValidatorData
    {
        public int UpperBound { get; set; }
    }
}
