// Stand-in for ADSI's IIS provider (System.DirectoryServices with "IIS://" paths), which this machine
// lacks. The metabase is the XML file that IIS_METABASE names: an element is a node, its element name
// the node's schema class, its Name attribute the node's name and its other attributes the node's
// properties. Names match case-insensitively, as IIS does.
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private XElement node;
        private string path;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        private DirectoryEntry(XElement node, string path)
        {
            this.node = node;
            this.path = path;
        }

        public string Path
        {
            get { return path; }
        }

        public string Name
        {
            get { return Get("Name"); }
        }

        public string SchemaClassName
        {
            get { return Node.Name.LocalName; }
        }

        public DirectoryEntry Parent
        {
            get { return new DirectoryEntry(Node.Parent, path.Substring(0, path.LastIndexOf('/'))); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        ///<summary>
        ///ADSI releases its COM object here; this entry holds no handle
        ///</summary>
        public void Dispose()
        {
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (!Same(methodName, "Get"))
            {
                throw new NotSupportedException(methodName);
            }
            return Get((string)args[0]);
        }

        ///<summary>
        ///The node, read from the metabase on first use as ADSI binds: "IIS://localhost/W3SVC/1/Root"
        ///names the top element (localhost), then a child at each step
        ///</summary>
        internal XElement Node
        {
            get
            {
                if (node == null)
                {
                    string[] names = path.Substring(path.IndexOf("//") + 2).Split('/');
                    XElement top = XDocument.Load(MetabaseFile).Root;
                    node = Same(Attribute(top, "Name"), names[0]) ? top : null;
                    for (int i = 1; i < names.Length && node != null; i++)
                    {
                        node = Child(node, names[i], null);
                    }
                    if (node == null)
                    {
                        throw new COMException("The system cannot find the path specified: " + path);
                    }
                }
                return node;
            }
        }

        internal static string MetabaseFile
        {
            get { return Environment.GetEnvironmentVariable("IIS_METABASE"); }
        }

        internal string Get(string property)
        {
            return Attribute(Node, property);
        }

        internal DirectoryEntry Entry(XElement child)
        {
            return new DirectoryEntry(child, path + "/" + Attribute(child, "Name"));
        }

        internal static XElement Child(XElement parent, string name, string schemaClassName)
        {
            return parent.Elements().FirstOrDefault(e => Same(Attribute(e, "Name"), name) && (schemaClassName == null || Same(e.Name.LocalName, schemaClassName)));
        }

        private static string Attribute(XElement element, string name)
        {
            return (string)element.Attributes().FirstOrDefault(a => Same(a.Name.LocalName, name));
        }

        private static bool Same(string a, string b)
        {
            return string.Compare(a, b, true) == 0;
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private DirectoryEntry entry;

        internal DirectoryEntries(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public IEnumerator GetEnumerator()
        {
            return entry.Node.Elements().Select(entry.Entry).ToList().GetEnumerator();
        }

        ///<summary>
        ///The child of that name and schema class; like ADSI's, it throws where there is none
        ///</summary>
        public DirectoryEntry Find(string name, string schemaClassName)
        {
            XElement child = DirectoryEntry.Child(entry.Node, name, schemaClassName);
            if (child == null)
            {
                throw new COMException("The system cannot find the path specified: " + entry.Path + "/" + name);
            }
            return entry.Entry(child);
        }

        ///<summary>
        ///Takes the child and all below it out of the metabase, and saves the file
        ///</summary>
        public void Remove(DirectoryEntry child)
        {
            XDocument metabase = entry.Node.Document;
            child.Node.Remove();
            metabase.Save(DirectoryEntry.MetabaseFile);
        }
    }

    public class PropertyCollection
    {
        private DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry.Get(propertyName)); }
        }
    }

    public class PropertyValueCollection
    {
        private object value;

        internal PropertyValueCollection(object value)
        {
            this.value = value;
        }

        public object Value
        {
            get { return value; }
        }
    }
}
