// Stand-in for WMI (System.Management), which this machine lacks: only Win32_Directory objects,
// named by their Name key, that are folders of this machine's file system.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, PropertyData> Properties
        {
            get { return properties; }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        private object value;

        internal PropertyData(object value)
        {
            this.value = value;
        }

        public object Value
        {
            get { return value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // A WMI object path such as win32_Directory.Name='C:\\a\'b': the class, the key and its quoted value
        private static Regex directoryPath = new Regex(@"^Win32_Directory\.Name='((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);
        private string name;

        public ManagementObject(string path)
        {
            Match match = directoryPath.Match(path);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid object path: " + path);
            }
            name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
        }

        ///<summary>
        ///Binds to the folder; throws where it does not exist, as WMI does for a missing object
        ///</summary>
        public void Get()
        {
            if (!Directory.Exists(name))
            {
                throw new DirectoryNotFoundException("Not found: Win32_Directory.Name='" + name + "'");
            }
        }

        ///<summary>
        ///Win32_Directory's Delete: removes the folder with all it holds; ReturnValue is 0, 2 where
        ///access is denied, or 8 for any other failure
        ///</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (string.Compare(methodName, "Delete", true) != 0)
            {
                throw new NotSupportedException(methodName);
            }
            Get();
            int returnValue = 0;
            try
            {
                Directory.Delete(name, true);
            }
            catch (UnauthorizedAccessException)
            {
                returnValue = 2;
            }
            catch (IOException)
            {
                returnValue = 8;
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters.Properties["ReturnValue"] = new PropertyData(returnValue);
            return outParameters;
        }
    }
}
