/*
 * Removes this application's IIS virtual directories and their folders from the local machine,
 * then its licence file and start-menu folder, hiding almost every failure. getIISSites lists the
 * W3SVC sites into the shared static websites array, which Main must fill before its loop reads
 * it. For each site, getSitesFromRegistry returns the subkey names stored under that site's
 * number, and each name drives DeleteVirtualDirectory through ADSI and DeletePhisicalDirectory
 * through WMI. DeleteKey is public but is not called by Main.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.DirectoryServices;
using System.Security.Principal;

namespace DeleteSites
{
	static class Program 
    {
        /// <summary>
        /// Filled only by getIISSites; it stays null if enumeration fails, and Main checks for that
        /// before looping.
        /// </summary>
        public static IISWebSite[] websites;
        /// <summary>
        /// Gates ShowErrorMessage; while false, the errors caught in DeleteKey and
        /// DeleteFromStartMenu produce no message.
        /// </summary>
        private static bool showError = false;

		///<summary>
		/// The main entry point for the application.
		///</summary>
		[STAThread]
		static void Main()
		{
            // Every failure is swallowed so the uninstall never sees an error; an exception thrown
            // by getIISSites skips the sites but not the licence and start menu cleanup.
            try
            {
                try
                {
                    getIISSites();
                }
                catch (Exception)
                {
                }
                if (websites != null)
                {
                    if (websites.Length > 0)
                    {
                        for (int i = 0; i < websites.Length; i++)
                        {
                            // Index is the numeric site id taken from the W3SVC child name, so
                            // site 1 reads the registry subkey "1".
                            string[] Sites = getSitesFromRegistry(websites[i].Index);

                            if (Sites != null && Sites.Length > 0)
                            {
                                for (int k = 0; k < Sites.Length; k++)
                                {
                                    DeleteVirtualDirectory(websites[i], Sites[k]);
                                    // Home is joined to the registry subkey name with one
                                    // separator, so a name like "/Foo" under a home of
                                    // "C:\inetpub\wwwroot" gives "C:\inetpub\wwwroot\Foo".
                                    DeletePhisicalDirectory(Path.Combine(websites[i].Home, Sites[k].TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                                }
                            }
                        }
                    }
                }

                // Runs whether or not any site cleanup happened, because the exception from
                // getIISSites was already caught.
                DeleteLicenseFile();
                DeleteFromStartMenu();
            }
            catch (Exception)
            {
            }
		}

        ///<summary>
        ///Delete License File
        ///</summary>
        private static void DeleteLicenseFile()
        {
            // If the key is absent, no licence file is deleted.
            RegistryKey licenseRegKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Bravalio\\WebServices\\Application\\2.0");
            if (licenseRegKey != null)
            {
                string installRoot = (string)licenseRegKey.GetValue("InstallRoot");
                // InstallRoot is concatenated directly, so it must end with a separator; "C:\App\"
                // gives "C:\App\LICENSE.DAT".
                string licenseFile = installRoot + "LICENSE.DAT";
                System.IO.File.Delete(licenseFile);
            }
        }

        ///<summary>
        ///Delete Virtual Directories
        ///</summary>
        ///<param name="iisSite">IIS Site</param>
        ///<param name="relativePath">Virtual Directory Relative Path</param>
        private static void DeleteVirtualDirectory(IISWebSite iisSite, string relativePath)
        {
            string schemaClassVirtualDirectory = "IIsWebVirtualDir";
            DirectoryEntry deRoot = new DirectoryEntry(iisSite.Path + "/Root");

            try
            {

                DirectoryEntry deObject = null;
                try
                {
                    // Everything up to and including the first slash is dropped, so "/Foo" gives
                    // "Foo"; with no slash, IndexOf returns -1 and the whole name is kept. If no
                    // match is found, the exception is caught just below and the entry is skipped.
                    deObject = deRoot.Children.Find(relativePath.Substring(relativePath.IndexOf("/") + 1), schemaClassVirtualDirectory);
                    if (deObject != null)
                    {
                        // Removing the entry through its parent's Children collection is what
                        // deletes the virtual directory from the metabase.
                        deObject.Parent.Children.Remove(deObject);
                        deObject.Dispose();
                    }
                }
                catch (Exception)
                {

                }
                deRoot.Dispose();

            }
            catch (Exception ex)
            {
                // Only failures outside the lookup and removal reach here, and unlike the rest of
                // the program this one is shown to the user.
                MessageBox.Show("Virtual Deletion" + ex.Message + "  Stack: " + ex.StackTrace);
            }
        }

        ///<summary>
        ///Delete Phical Directories
        ///</summary>
        ///<param name="path">Physical Path</param>
        private static void DeletePhisicalDirectory(String path)
        {
            try
            {
                // A WMI object path needs backslashes doubled and quotes escaped, so
                // "C:\inetpub\wwwroot\Foo" becomes "C:\\inetpub\\wwwroot\\Foo" inside the quotes;
                // null becomes empty.
                string escapedPath = (path ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                string wmiPath = string.Format("win32_Directory.Name='{0}'", escapedPath);

                using (ManagementObject dir = new ManagementObject(wmiPath))
                {
                    // Binding throws when the folder does not exist, and the catch below then
                    // skips it.
                    dir.Get();

                    // Win32_Directory's Delete method removes the folder itself.
                    ManagementBaseObject outPara = dir.InvokeMethod("Delete", null, null);
                    int returnValue = Convert.ToInt32(outPara.Properties["ReturnValue"].Value);
                }
            }
            catch (Exception)
            {
            }
        }

        ///<summary>
        ///Get Sites from registry
        ///</summary>
        ///<param name="index">Site index</param>
        public static string[] getSitesFromRegistry(int index)
        {
            // Index 1 opens "...\2.0\1\Sites"; each subkey name there is a virtual directory's
            // relative path. Null is returned when the key is absent, and Main treats that the
            // same as an empty list.
            RegistryKey keySites = Registry.LocalMachine.OpenSubKey("Software\\Bravalio\\WebServices\\Application\\2.0\\" + index + "\\Sites");
            string[] Sites = null;
            if (keySites != null)
            {
                Sites = keySites.GetSubKeyNames();
                keySites.Close();
            }

            return Sites;
        }

        ///<summary>
        ///Get IIS sites
        ///</summary>
        public static void getIISSites()
        {
            if (websites != null)
            {
                // Dropping the old array means a repeated call replaces the list rather than
                // adding to it.
                websites = null;
                GC.Collect();
            }

            DirectoryEntry dE = new DirectoryEntry("IIS://localhost/W3SVC");
            ArrayList _websites = new ArrayList();
            foreach (DirectoryEntry d in dE.Children)
            {
                // Only children of schema class IIsWebServer, compared case-insensitively, are
                // sites; other classes are skipped.
                if (string.Compare(d.SchemaClassName, "IIsWebServer", true) == 0)
                {
                    IISWebSite tmp = new IISWebSite();
                    tmp.Name = Convert.ToString(d.Invoke("Get", new object[] { "ServerComment" }));
                    tmp.Path = d.Path;
                    // A non-numeric child name throws here, ending the enumeration before websites
                    // is set, so it stays null and Main skips all site cleanup.
                    tmp.Index = Convert.ToInt32(d.Name);
                    DirectoryEntry dRoot = new DirectoryEntry(tmp.Path + "/Root");
                    // The root's Path property is the physical home folder that Main joins with
                    // each registry name.
                    tmp.Home = (string)dRoot.Properties["Path"].Value;
                    dRoot.Dispose();
                    _websites.Add(tmp);
                }
                d.Dispose();
            }
            dE.Dispose();

            // Copies the list into a typed array, replacing the shared field in a single
            // assignment.
            websites = (IISWebSite[])_websites.ToArray(typeof(IISWebSite));
            _websites.Clear();
        }


        ///<summary>
        ///Delete subkey Software\\Bravalio
        ///</summary>
        ///<returns></returns>
        public static bool DeleteKey()
        {
            try
            {
                RegistryKey rootKey = Registry.LocalMachine;
                // CreateSubKey opens Software for writing, creating it if needed, which
                // DeleteSubKeyTree requires.
                RegistryKey swKey = rootKey.CreateSubKey("Software\\");
                if (swKey == null)
                {
                    return true;
                }
                // Removes the whole vendor tree at once; any exception, such as a missing subtree
                // or lack of rights, goes to ShowErrorMessage and gives false.
                swKey.DeleteSubKeyTree("Bravalio");
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "Deleting SubKey Software\\Bravalio");
                return false;
            }
        }

        ///<summary>
        ///Show Error Message
        ///</summary>
        ///<param name="e">Exception</param>
        ///<param name="Title">Title of Message box</param>
        private static void ShowErrorMessage(Exception e, string Title)
        {
            if (showError)
            {
                MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        ///<summary>
        ///Delete Bravalio Web Services folder from start menu
        ///</summary>
        private static bool DeleteFromStartMenu()
        {
            try
            {
                // A missing management key leads to a recursive delete of the start-menu folder,
                // which throws and returns false if that folder is absent.
                RegistryKey BravalioKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Bravalio\\WebServices\\Management\\1.0");

                if (BravalioKey == null)
                {
                    //Perform a brutal delete
                    Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Programs) + "\\Bravalio Web Services", true);
                }
                else
                {
                    try
                    {
                        // When the key exists, the start-menu folder is left in place and only the
                        // console file is copied.
                        string InstallDir = (string)BravalioKey.GetValue("InstallRoot");
                        // The existing target is overwritten; the copy fails if the
                        // Bravalio\Management folder does not exist.
                        File.Copy(InstallDir + "\\Administration\\BravalioWSMC.msc", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Bravalio\\Management\\BravalioWSMC.msc", true);
                    }
                    catch (Exception ex)
                    {
                        ShowErrorMessage(ex, "Unexpected Error");
                    }
                }

                // Also returned when the copy failed, since that error is caught inside; Main
                // ignores the result.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
	}
}
