using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DeleteSites.Tests
{
    // One class, so that the tests run one after another on the one registry that Mono opens for
    // this process: HKLM lives under MONO_REGISTRY_PATH, set before the first key is read.
    public class ProgramTests
    {
        private const string Application = "Software\\Bravalio\\WebServices\\Application\\2.0";
        /// <summary>
        /// The Guid gives each test process its own folder, so separate runs never share a registry
        /// or a metabase.
        /// </summary>
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "DeleteSites.Tests." + Guid.NewGuid().ToString("N"));

        // Two sites and a node that is no site; {0} is the folder that holds the sites' homes, and
        // the second home has no separator at its end.
        private const string Metabase =
            "<IIsComputer Name='localhost'><IIsWebService Name='W3SVC'><IIsFilters Name='Filters' />" +
            "<IIsWebServer Name='1' ServerComment='Default Web Site'><IIsWebVirtualDir Name='ROOT' Path='{0}/www1/'>" +
            "<IIsWebVirtualDir Name='App' /><IIsWebVirtualDir Name='Keep' /></IIsWebVirtualDir></IIsWebServer>" +
            "<IIsWebServer Name='2' ServerComment='Shop'><IIsWebVirtualDir Name='Root' Path='{0}/www2'>" +
            "<IIsWebVirtualDir Name='Shop' /><IIsWebVirtualDir Name='Keep' /></IIsWebVirtualDir></IIsWebServer>" +
            "</IIsWebService></IIsComputer>";

        static ProgramTests()
        {
            Directory.CreateDirectory(Temp);
            // The child process started by Run inherits these variables, so it reads the same
            // registry and metabase as the test.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(Temp, "metabase.xml"));
        }

        public ProgramTests()
        {
            // This clears whatever the previous test registered. Its result is ignored because
            // before the first test there may be no key to delete.
            Program.DeleteKey();
            // Format puts Temp in place of {0}, so the second site's home becomes Temp + "/www2",
            // which GetIISSitesListsOnlyTheWebServers checks.
            File.WriteAllText(Path.Combine(Temp, "metabase.xml"), string.Format(Metabase, Temp));
        }

        private static void Register(int siteIndex, params string[] names)
        {
            foreach (string name in names)
            {
                // Register(1, "app") creates the key Application\1\Sites\app. Close releases the
                // handle that CreateSubKey returns.
                Registry.LocalMachine.CreateSubKey(Application + "\\" + siteIndex + "\\Sites\\" + name).Close();
            }
        }

        private static void SetInstallRoot(string key, string folder)
        {
            using (RegistryKey installKey = Registry.LocalMachine.CreateSubKey(key))
            {
                installKey.SetValue("InstallRoot", folder);
            }
        }

        // Starts the program as the uninstaller does, with no arguments, on this test's registry and metabase.
        private static void Run()
        {
            // CodeBase is a file URI; LocalPath turns it into a plain path, which is quoted in
            // case it holds spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Program).Assembly.CodeBase).LocalPath + "\"");
            start.UseShellExecute = false;
            // This lets Mono resolve the program's backslash paths and case differences on this
            // file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process run = Process.Start(start))
            {
                run.WaitForExit();
                // A nonzero exit code, such as from an unhandled exception in the child, fails the
                // test here.
                Assert.Equal(0, run.ExitCode);
            }
        }

        [Fact]
        public void GetSitesFromRegistryGivesTheNamesOfOneSiteAndNullForASiteWithNone()
        {
            Register(1, "app", "shop");
            Register(2, "other");

            string[] sites = Program.getSitesFromRegistry(1);
            // Sorting keeps the check independent of the order in which the registry returns
            // subkeys.
            Array.Sort(sites);

            Assert.Equal(new[] { "app", "shop" }, sites);
            // No key exists for site 3, so the program gives null rather than an empty array.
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

        [Fact]
        public void GetIISSitesListsOnlyTheWebServers()
        {
            Program.getIISSites();

            // The Filters node is also a child of W3SVC, but it is not an IIsWebServer, so it must
            // not appear.
            Assert.Equal(new[] { "Default Web Site", "Shop" }, Program.websites.Select(site => site.Name));
            Assert.Equal(new[] { 1, 2 }, Program.websites.Select(site => site.Index));
            Assert.Equal("IIS://localhost/W3SVC/2", Program.websites[1].Path);
            Assert.Equal(Temp + "/www2", Program.websites[1].Home);
        }

        [Fact]
        public void RunRemovesRegisteredVirtualDirectoriesTheirFoldersTheLicenceFileAndTheStartMenuFolder()
        {
            // "gone" is registered on the first site but has neither a virtual directory nor a
            // folder: the run goes on past it to the second site.
            Register(1, "gone", "app");
            Register(2, "shop");
            SetInstallRoot(Application, Temp + "/");
            File.WriteAllText(Path.Combine(Temp, "LICENSE.DAT"), "licence");
            // This folder sits at the file system root, and the run is expected to remove it along
            // with Tools.
            Directory.CreateDirectory("/Bravalio Web Services/Tools");
            foreach (string folder in new[] { "www1/app/bin", "www1/keep", "www2/shop" })
            {
                Directory.CreateDirectory(Path.Combine(Temp, folder));
            }
            File.WriteAllText(Path.Combine(Temp, "www1/app/bin/app.dll"), "app");

            Run();

            XDocument metabase = XDocument.Load(Path.Combine(Temp, "metabase.xml"));
            // Only the registered App and Shop entries are gone; the Keep entries and both roots
            // remain.
            Assert.Equal("ROOT Keep Root Keep", string.Join(" ", metabase.Descendants("IIsWebVirtualDir").Select(dir => (string)dir.Attribute("Name"))));
            Assert.False(Directory.Exists(Path.Combine(Temp, "www1/app")));
            Assert.False(Directory.Exists(Path.Combine(Temp, "www2/shop")));
            Assert.True(Directory.Exists(Path.Combine(Temp, "www1/keep")));
            Assert.False(File.Exists(Path.Combine(Temp, "LICENSE.DAT")));
            Assert.False(Directory.Exists("/Bravalio Web Services"));
        }

        [Fact]
        public void RunCopiesTheConsoleWhereTheManagementConsoleIsRegistered()
        {
            SetInstallRoot("Software\\Bravalio\\WebServices\\Management\\1.0", Temp);
            Directory.CreateDirectory(Path.Combine(Temp, "Administration"));
            File.WriteAllText(Path.Combine(Temp, "Administration", "BravalioWSMC.msc"), "console");
            Directory.CreateDirectory("/Bravalio/Management");
            Directory.CreateDirectory("/Bravalio Web Services");
            try
            {
                Run();

                Assert.Equal("console", File.ReadAllText("/Bravalio/Management/BravalioWSMC.msc"));
                Assert.True(Directory.Exists("/Bravalio Web Services"));
            }
            finally
            {
                // The finally block removes the folders made at the root even when Run or an
                // assertion fails, so they cannot affect later tests.
                Directory.Delete("/Bravalio", true);
                Directory.Delete("/Bravalio Web Services", true);
            }
        }
    }
}
