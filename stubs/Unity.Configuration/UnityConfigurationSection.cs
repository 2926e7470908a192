// Stand-in for Unity's XML configuration (Microsoft.Practices.Unity.Configuration): the "unity" section
//   <section name="unity" type="Microsoft.Practices.Unity.Configuration.UnityConfigurationSection, Microsoft.Practices.Unity.Configuration" />
//   <unity>
//     <alias alias="IContract" type="Namespace.IContract, Assembly" />
//     <container name="...">
//       <register type="IContract" mapTo="Namespace.Implementation, Assembly">
//         <lifetime type="singleton" />
//         <constructor><param name="x" value="text" /></constructor>
//       </register>
//     </container>
//   </unity>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity.Configuration
{
    /// <summary>The "unity" section: type aliases and containers.</summary>
    public class UnityConfigurationSection : IConfigurationSectionHandler
    {
        public List<AliasElement> TypeAliases { get; private set; } = new List<AliasElement>();

        public List<ContainerElement> Containers { get; private set; } = new List<ContainerElement>();

        public object Create(object parent, object configContext, XmlNode section)
        {
            UnityConfigurationSection result = new UnityConfigurationSection();
            result.TypeAliases = section.SelectNodes("alias").Cast<XmlElement>()
                .Select(x => new AliasElement { Alias = x.GetAttribute("alias"), TypeName = x.GetAttribute("type") }).ToList();
            result.Containers = section.SelectNodes("container").Cast<XmlElement>().Select(c => new ContainerElement
            {
                Name = c.GetAttribute("name"),
                Registrations = c.SelectNodes("register").Cast<XmlElement>().Select(r => new RegisterElement
                {
                    TypeName = r.GetAttribute("type"),
                    MapToName = r.GetAttribute("mapTo"),
                    Name = r.HasAttribute("name") ? r.GetAttribute("name") : null,
                    Singleton = r.SelectSingleNode("lifetime[@type='singleton']") != null,
                    ConstructorValues = r.SelectNodes("constructor/param").Cast<XmlElement>().Select(p => (object)p.GetAttribute("value")).ToArray()
                }).ToList()
            }).ToList();
            return result;
        }

        /// <summary>Registers in container the registrations of the container element of that name.</summary>
        public void Configure(IUnityContainer container, string configuredContainerName)
        {
            ContainerElement element = Containers.FirstOrDefault(x => x.Name == configuredContainerName);
            if (element == null)
                throw new ArgumentException("No unity container named " + configuredContainerName, "configuredContainerName");

            foreach (RegisterElement register in element.Registrations)
            {
                Type from = ResolveType(register.TypeName);
                Type to = string.IsNullOrEmpty(register.MapToName) ? from : ResolveType(register.MapToName);
                InjectionMember[] members = register.ConstructorValues.Length > 0
                    ? new InjectionMember[] { new InjectionConstructor(register.ConstructorValues) }
                    : new InjectionMember[0];
                container.RegisterType(from, to, register.Name,
                    register.Singleton ? new ContainerControlledLifetimeManager() : null, members);
            }
        }

        private Type ResolveType(string name)
        {
            AliasElement alias = TypeAliases.FirstOrDefault(x => x.Alias == name);
            return Type.GetType(alias != null ? alias.TypeName : name, true);
        }
    }

    public class AliasElement
    {
        public string Alias { get; set; }
        public string TypeName { get; set; }
    }

    public class ContainerElement
    {
        public string Name { get; set; }
        public List<RegisterElement> Registrations { get; set; }
    }

    public class RegisterElement
    {
        public string TypeName { get; set; }
        public string MapToName { get; set; }
        public string Name { get; set; }
        public bool Singleton { get; set; }
        public object[] ConstructorValues { get; set; }
    }
}
