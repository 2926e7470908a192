using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Xunit;

namespace Lansario.Tests.Cooperate
{
    /// <summary>
    /// ConfigurationBusiness reads &lt;dir of its assembly&gt;\Configuration\GaldabexOPCUAServer.xml;
    /// each test puts its file there and the sample is put back after it. Tests of other areas
    /// reading that file join the collection, so that they do not run at the same time.
    /// </summary>
    [Collection("Configuration file")]
    public class ConfigurationTests : IDisposable
    {
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cooperate", "Data");
        private static readonly string ConfigFile = Path.Combine(
            Path.GetDirectoryName(typeof(ConfigurationBusiness).Assembly.Location), "Configuration", "GaldabexOPCUAServer.xml");

        private static void Use(string dataFile, string extra = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            string text = File.ReadAllText(Path.Combine(DataDir, dataFile));
            if (extra != null)
            {
                text = text.Replace("</GaldabexOPCUAServer>", extra + "</GaldabexOPCUAServer>");
            }
            File.WriteAllText(ConfigFile, text);
            ConfigurationBusiness.MaxNumberOfTelecontrolRTU = 2;
            ConfigurationBusiness.MaxNumberOfDataLogger = 1;
        }

        public void Dispose()
        {
            Use("Sample.xml");
        }

        [Fact]
        public void Sample_file_loads_parameters_and_equipments()
        {
            Use("Sample.xml");
            Assert.False(ConfigurationBusiness.LoadConfiguration());
            Assert.Equal("Information", ConfigurationBusiness.LoadLogsLevel());

            Parameters parameters = ConfigurationBusiness.GetParameters();
            Assert.Equal(15502, parameters.PortNumber);
            Assert.Equal(15000, parameters.FrameTimeout);
            Assert.Equal(EnumSecurityMode.None, parameters.Endpoints.Single().MessageSecurityMode);
            Assert.Equal("operator", parameters.Clients.Single().UserName);

            List<Equipment> equipments = ConfigurationBusiness.GetEquipments();
            Equipment rtu = equipments.Single(e => e.Name == "RTU1");
            Assert.Equal(EnumEquipmentType.S500, rtu.Type);
            Assert.Equal(12, rtu.NoSite);
            Assert.Equal(EnumAuthenticationMethod.None, rtu.AuthenticationMethod);
            Assert.Equal("127.0.0.1:15503", rtu.Links.Single().IPAddress);
            Assert.Equal(EnumEquipmentType.DL, equipments.Single(e => e.Name == "DL1").Type);
        }

        [Fact]
        public void Bad_values_take_their_defaults_and_raise_the_error_flag()
        {
            Use("BadValues.xml");
            Assert.True(ConfigurationBusiness.LoadConfiguration());

            Parameters parameters = ConfigurationBusiness.GetParameters();
            Assert.Equal(15000, parameters.FrameTimeout);
            Assert.Equal(22000, parameters.ConnectionTimeout);
            Assert.Equal(502, parameters.PortNumber);
            // The only endpoint is rejected, so the default one is added.
            Assert.Equal(EnumSecurityMode.SignAndEncrypt, parameters.Endpoints.Single().MessageSecurityMode);

            // The unknown equipment type is rejected; the RTU keeps the global PC number and a
            // link with 3 tries.
            Equipment rtu = ConfigurationBusiness.GetEquipments().Single();
            Assert.Equal("RTU1", rtu.Name);
            Assert.Equal(1, rtu.PCNumber);
            Assert.Equal(3, rtu.Links.Single().NbCommTry);
        }

        [Fact]
        public void Rtu_limit_from_the_licence_rejects_the_extra_rtu()
        {
            Use("Sample.xml", "<Equipment><Name>RTU2</Name><Type>AS</Type><Address>15/1/1</Address><Links /></Equipment>"
                + "<Equipment><Name>RTU3</Name><Type>S4</Type><Address>16/1/1</Address><Links /></Equipment>");
            Assert.True(ConfigurationBusiness.LoadConfiguration());
            Assert.Equal(new[] { "RTU1", "DL1", "RTU2" }, ConfigurationBusiness.GetEquipments().Select(e => e.Name));
        }

        [Fact]
        public void Watched_file_reports_an_added_equipment_once()
        {
            Use("Sample.xml");
            ConfigurationBusiness.LoadConfiguration();
            var added = new List<string>();
            var changed = new AutoResetEvent(false);
            EventHandler<ConfigurationChangedEventArgs> handler = (s, e) =>
            {
                lock (added) { added.AddRange(e.AddedEquipments.Select(x => x.Name)); }
                changed.Set();
            };
            ConfigurationBusiness.ConfigurationChanged += handler;
            try
            {
                Assert.True(ConfigurationBusiness.StartWatching());
                string rtu2 = "<Equipment><Name>RTU2</Name><Type>AS</Type><Address>15/1/1</Address><Links /></Equipment>";
                // Each save is retried while the handler may have its watcher stopped. One save may
                // raise several file events; a later save of the same equipment must add nothing.
                int afterFirstSave = 0;
                for (int save = 0; save < 2; save++)
                {
                    bool seen = false;
                    for (int attempt = 0; attempt < 3 && !seen; attempt++)
                    {
                        Thread.Sleep(2000);
                        changed.Reset();
                        Use("Sample.xml", rtu2 + new string(' ', save * 3 + attempt + 1));
                        seen = changed.WaitOne(10000);
                    }
                    Assert.True(seen);
                    Thread.Sleep(1000);
                    lock (added) { Assert.All(added, name => Assert.Equal("RTU2", name)); afterFirstSave = save == 0 ? added.Count : afterFirstSave; }
                }
                lock (added) { Assert.Equal(afterFirstSave, added.Count); }
            }
            finally
            {
                ConfigurationBusiness.ConfigurationChanged -= handler;
                ConfigurationBusiness.StopWatching();
            }
        }

        [Fact]
        public void Uploaded_data_logger_file_is_matched_by_its_address()
        {
            Use("Sample.xml");
            ConfigurationBusiness.LoadConfiguration();
            string upload = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ConfigFile)), "DLUpdate");
            Directory.CreateDirectory(upload);
            File.WriteAllText(Path.Combine(upload, "13-1-1.lx"), "config");
            File.WriteAllText(Path.Combine(upload, "99-1-1.lx"), "config");
            List<Equipment> available = null;
            EventHandler<AvailableConfigurationEventArgs> handler = (s, e) => available = e.AvailableConfigurations;
            ConfigurationBusiness.AvailableConfiguration += handler;
            ConfigurationBusiness.UploadDLConfiguration = true;
            try
            {
                Assert.True(ConfigurationBusiness.StartConfigurationWatching());
                Equipment dl = available.Single();
                Assert.Equal("DL1", dl.Name);
                Assert.EndsWith("13-1-1.lx", dl.ConfigurationFilePath);
            }
            finally
            {
                ConfigurationBusiness.AvailableConfiguration -= handler;
                ConfigurationBusiness.StopConfigurationDLWatching();
                ConfigurationBusiness.UploadDLConfiguration = false;
                Directory.Delete(upload, true);
            }
        }
    }
}
