using System.ComponentModel;
using System.IO;
using Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject;
using Galdabex.Lansario.Framework.Cryptography;
using Galdabex.Lansario.Framework.ResourcesLoading;
using Galdabex.Uranus.Framework.Environment;
using Galdabex.Uranus.Framework.Extension;
using Xunit;

namespace Lansario.Tests.Basics
{
    public class BasicsTests
    {
        private enum Sample { [Description("Described")] WithDescription, Plain }

        [Fact]
        public void Extensions_find_occurrences_and_enum_names()
        {
            Assert.Equal(3, "a,b,c".IndexOfOccurence(',', 1));
            Assert.Equal(3, "a,b,".IndexOfOccurence(',', 1));
            Assert.Equal(-1, "a,b".IndexOfOccurence(',', 2));
            Assert.Equal("Described", Sample.WithDescription.ToName());
            Assert.Equal("Plain", Sample.Plain.ToName());
        }

        [Fact]
        public void Cryptographer_round_trips_and_rejects_garbage()
        {
            var cryptographer = new Cryptographer();
            string cipher = cryptographer.EncryptString("licence é");
            Assert.NotEqual("licence é", cipher);
            Assert.Equal("licence é", new Cryptographer().DecryptString(cipher));
            Assert.Null(cryptographer.DecryptStream(new byte[32]));
        }

        [Fact]
        public void Product_file_is_read_back_and_a_missing_one_gives_null()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lansario-product") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "product.lic",
                "<Product><Name>Kernel</Name><Licence><MaxNumberOfDataLogger>7</MaxNumberOfDataLogger></Licence></Product>");
            Product product = Product.Deserialize(folder, "product.lic");
            Assert.Equal("Kernel", product.Name);
            Assert.Equal(7, product.Licence.MaxNumberOfDataLogger);
            Assert.Null(Product.Deserialize(folder, "absent.lic"));
        }

        [Fact]
        public void ResourcesLoader_reads_globalization_strings()
        {
            var loader = new ResourcesLoader("Galdabex.Lansario.Framework.Globalization.Resources", "Galdabex.Lansario.Framework.Globalization", "en-US");
            Assert.Equal("Start", loader.Get("Global_Start"));
            Assert.Equal("Restore the configuration : x ?", loader.GetFormat("STADBRestore_ValidationQuestion", "x"));
            Assert.Null(loader.Get("NoSuchId"));
            Assert.Equal("### RESOURCE [NoSuchId] NOT FOUND ###", loader.GetFormat("NoSuchId"));
        }

        [Fact]
        public void Environment_reads_its_section_with_defaults_for_missing_keys()
        {
            // The test process's App.config sets company, product and language, but no copyright.
            Assert.Equal("Lansario.Tests", UranusEnvironment.GetCompany());
            Assert.Equal("en", UranusEnvironment.GetLanguage());
            Assert.StartsWith("Copyright (C) FENVITOR", UranusEnvironment.GetCopyright());
            Assert.Equal(System.Environment.CurrentDirectory, UranusEnvironment.GetLanguageResourcesFolder());
        }
    }
}
