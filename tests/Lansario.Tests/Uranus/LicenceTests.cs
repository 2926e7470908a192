using System;
using System.Threading.Tasks;
using Galdabex.Uranus.Framework.LicenseFactory;
using Galdabex.Uranus.Framework.LicenseFactory.Configuration;
using Galdabex.Uranus.Framework.LicenseFactory.Model;
using Galdabex.Uranus.Framework.LicenseFactory.SafeNet;
using Xunit;

namespace Lansario.Tests.Uranus
{
    /// <summary>
    /// Licence read as WorkerService.GetOptions makes it (product "OPUA"); the kernel refuses Demonstration/Default.
    /// shp.config lives under CommonApplicationData/Lansario.Tests/Uranus (App.config "environment").
    /// </summary>
    [Collection("Uranus")]
    public class LicenceTests : IDisposable
    {
        private const ushort DEVID = 34228;
        private readonly ConfigurationService m_Shp = new ConfigurationService();

        public LicenceTests()
        {
            // xunit creates a new instance per test, so the constructor and Dispose both clear the
            // attached unit and shp.config; every test starts and ends with neither.
            Superpro.DetachUnit();
            m_Shp.DeleteConfigFile();
        }

        public void Dispose()
        {
            Superpro.DetachUnit();
            m_Shp.DeleteConfigFile();
        }

        [Fact]
        public void NoShpConfig_GivesDemonstrationWithTheOptionLayout()
        {
            OperatingMode om = new SentinelHardwareProtectionService().GetOperatingMode("OPUA");

            Assert.Equal(SentinelHardwareProtectionService.DEMOOPERATINGMODEKEY, om.Key);
            Assert.False(om.IsDonglePresent);
            Assert.Equal(3, om.SoftwareOptions.Encodings.Count);
            Assert.Equal(65535, om.SoftwareOptions["Opc"].Value);
        }

        [Fact]
        public void DongleModeWithoutDongle_IsRefused()
        {
            m_Shp.WriteSetting(m_Shp.SHP_PROTECTIONMODE_SETTING, m_Shp.SHP_PMDongle);
            m_Shp.WriteSetting(m_Shp.SHP_SERIALNUMBER_SETTING, "OPUA-12345");

            Assert.Equal(SentinelHardwareProtectionService.DEMOOPERATINGMODEKEY, new SentinelHardwareProtectionService().GetOperatingMode("OPUA").Key);
        }

        [Fact]
        public void DonglePresentWithoutValidProtectionNumber_IsRefused()
        {
            Superpro.AttachUnit(DEVID, new ushort[] { 4242 });
            m_Shp.WriteSetting(m_Shp.SHP_PROTECTIONMODE_SETTING, m_Shp.SHP_PMDongle);
            m_Shp.WriteSetting(m_Shp.SHP_SERIALNUMBER_SETTING, "OPUA-12345");
            // A well-formed number that does not match this unit makes GetOperatingMode throw
            // rather than fall back to demonstration.
            m_Shp.WriteSetting(m_Shp.SHP_PROTECTIONNUMBER_SETTING, "0011-2233-4455-6677-8899-AABB-CCDD-EEFF");

            Assert.Throws<ShpException>(() => new SentinelHardwareProtectionService().GetOperatingMode("OPUA"));
        }

        [Fact]
        public void DongleAnsweringWordZero_DoesNotHang()
        {
            Superpro.AttachUnit(DEVID, new ushort[] { 0 });
            m_Shp.WriteSetting(m_Shp.SHP_PROTECTIONMODE_SETTING, m_Shp.SHP_PMDongle);
            m_Shp.WriteSetting(m_Shp.SHP_SERIALNUMBER_SETTING, "OPUA-12345");

            // Run on a task so that a read that never returns fails the test after 10 s instead of
            // hanging it.
            Task<ushort> read = Task.Run(() => new SentinelHardwareProtectionService().GetPhysicalKey());

            Assert.True(read.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(0, read.Result);
        }

        [Fact]
        public void Date16AndOptionLayout_ReadTheProtectionNumberBits()
        {
            Date16 deadline = new DateTime(2030, 1, 31).ToDate16();
            // Year offset in bits 9 and up, month in bits 5 to 8, day in bits 0 to 4: 30<<9 + 1<<5
            // + 31 = 15360 + 32 + 31 = 15423.
            Assert.Equal((30 << 9) | (1 << 5) | 31, deadline.Value);

            // Clear bits only: version 7, deadline, Opc 22235 (Specific), PL 12, DL 40 (Numeric), AlarmReport (Boolean).
            byte[] raw = new byte[15];
            raw[0] = 7;
            BitConverter.GetBytes((ushort)deadline.Value).CopyTo(raw, 1);
            BitConverter.GetBytes((ushort)22235).CopyTo(raw, 3);
            raw[6] = 12;
            raw[8] = 40;
            // Value 2 sets only the bit read back as AlarmReport; OperatingReport and MimicDiagram
            // stay 0.
            raw[12] = 2;
            OperatingMode om = new SentinelHardwareProtectionService().GetDefaultOperatingMode("OPUA");
            om.SoftwareOptions.Read(new ProtectionNumber(raw));

            Assert.Equal(7, om.SoftwareOptions.Version);
            Assert.Equal(new DateTime(2030, 1, 31), new Date16(om.SoftwareOptions["Deadline"].Value).ToDate());
            Assert.Equal(22235, om.SoftwareOptions["Opc"].Value);
            Assert.Equal(12, om.SoftwareOptions["PliMaxCount"].Value);
            Assert.Equal(40, om.SoftwareOptions["PlniMaxCount"].Value);
            // PLMaxCount follows PlniMaxCount (40) here, not PliMaxCount (12).
            Assert.Equal(40, om.SoftwareOptions.PLMaxCount);
            Assert.Equal(new[] { 0, 1, 0 }, new[] { om.SoftwareOptions["OperatingReport"].Value, om.SoftwareOptions["AlarmReport"].Value, om.SoftwareOptions["MimicDiagram"].Value });
        }
    }
}
