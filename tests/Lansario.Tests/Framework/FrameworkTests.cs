using System;
using System.IO;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Distributor;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.ResourcesLoading;
using Galdabex.Lansario.Framework.Validator;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Xunit;

namespace Lansario.Tests.Framework
{
    public class LogHandlerTests
    {
        private static string ReadLog(string category)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", category + ".log");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        [Fact]
        public void LineLandsInItsCategoryFileAtItsLevel()
        {
            LogHandler.Write(0, 998, "Reading configuration file OK", "FrameworkTestConfiguration", SeverityLevel.Low);
            Assert.Contains("Low\t0\t998\tReading configuration file OK", ReadLog("FrameworkTestConfiguration"));
        }

        [Fact]
        public void LevelAboveConfiguredIsFilteredOut()
        {
            SeverityLevel saved = LogHandler.m_SeverityLevel;
            try
            {
                LogHandler.m_SeverityLevel = SeverityLevel.Low;
                LogHandler.Write(0, 998, "decoding detail", "FrameworkTestFiltered", SeverityLevel.Debug);
                LogHandler.Write(0, 998, "failure", "FrameworkTestFiltered", SeverityLevel.Error);
            }
            finally
            {
                LogHandler.m_SeverityLevel = saved;
            }
            string log = ReadLog("FrameworkTestFiltered");
            Assert.DoesNotContain("decoding detail", log);
            Assert.Contains("failure", log);
        }
    }

    /// <summary>Runs the distributor in a domain whose .config is Data/distributor.config.</summary>
    public class DistributorProbe : MarshalByRefObject
    {
        public string Lookup(string id)
        {
            return Singleton<ServiceDistributor<IResourcesLoader>>.Instance.GetService().Get(id);
        }

        public string UnknownService()
        {
            try
            {
                Singleton<ServiceDistributor<IComparable>>.Instance.GetService();
                return null;
            }
            catch (ServiceDistributorException ex)
            {
                return ex.Message;
            }
        }
    }

    public class DistributorTests
    {
        private static DistributorProbe CreateProbe()
        {
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Framework", "Data", "distributor.config")
            };
            AppDomain domain = AppDomain.CreateDomain("distributor", null, setup);
            return (DistributorProbe)domain.CreateInstanceAndUnwrap(typeof(DistributorProbe).Assembly.FullName, typeof(DistributorProbe).FullName);
        }

        [Fact]
        public void ConfiguredLoaderReturnsGlobalizationString()
        {
            Assert.Equal("New station", CreateProbe().Lookup("STCBusinessObjects_DefaultStationLabel"));
        }

        [Fact]
        public void UnknownServiceIsRefused()
        {
            Assert.Contains("System.IComparable", CreateProbe().UnknownService());
        }
    }

    public class ValidatorTests
    {
        [HasSelfValidation]
        public class Suffixes
        {
            public string StateSuffix0 { get; set; }

            [SelfValidation]
            public void Validate(ValidationResults results)
            {
                if (StateSuffix0.Length > 8)
                    results.AddResult(new ValidationResult("StateSuffix0_Range", this, "Suffixes", null, null));
            }
        }

        [Fact]
        public void BadFieldIsReported()
        {
            ValidateField<Suffixes> field = ValidatorHandler.Check(new Suffixes { StateSuffix0 = "much too long" }).IsValid();
            Assert.False(field.IsValid);
            Assert.Equal(new[] { "StateSuffix0_Range" }, field.ValidResults);
        }
    }
}
