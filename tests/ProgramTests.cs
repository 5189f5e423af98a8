using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace DeleteSites.Tests
{
    // One class, so that the tests run one after another on the one registry that Mono opens for
    // this process: HKLM lives under MONO_REGISTRY_PATH, set before the first key is read.
    public class ProgramTests
    {
        private const string Application = "Software\\Bravalio\\WebServices\\Application\\2.0";
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "DeleteSites.Tests." + Guid.NewGuid().ToString("N"));

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
        }

        private static void Register(int siteIndex, params string[] names)
        {
            foreach (string name in names)
            {
                Registry.LocalMachine.CreateSubKey(Application + "\\" + siteIndex + "\\Sites\\" + name).Close();
            }
        }

        [Fact]
        public void GetSitesFromRegistryGivesTheNamesOfOneSiteAndNullForASiteWithNone()
        {
            Program.DeleteKey();
            Register(1, "app", "shop");
            Register(2, "other");

            string[] sites = Program.getSitesFromRegistry(1);
            Array.Sort(sites);

            Assert.Equal(new[] { "app", "shop" }, sites);
            Assert.Null(Program.getSitesFromRegistry(3));
        }

        [Fact]
        public void DeleteKeyRemovesTheProductKeyWithAllBelowIt()
        {
            Register(1, "app");
            Registry.LocalMachine.CreateSubKey("Software\\Other").Close();

            Assert.True(Program.DeleteKey());

            Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\Bravalio"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("Software\\Other"));
        }
    }
}
