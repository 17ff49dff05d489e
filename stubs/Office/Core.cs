// Plain stand-in for Microsoft.Office.Core: the enums and the custom document properties that
// POPCORN uses, kept in the deck's docProps/custom.xml.
using System.Collections;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public enum MsoDocProperties { msoPropertyTypeString = 4 }

    public class DocumentProperties : IEnumerable<DocumentProperty>
    {
        static readonly XNamespace ns = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        static readonly XNamespace vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        readonly XElement root;

        internal DocumentProperties(XElement root) { this.root = root; }

        internal static XDocument NewPart() => new XDocument(new XElement(ns + "Properties", new XAttribute(XNamespace.Xmlns + "vt", vt)));

        /// <summary>Throws when no property has that name, as PowerPoint does.</summary>
        public DocumentProperty this[string name] =>
            this.FirstOrDefault(p => (string)p.Name == name) ?? throw new ArgumentException("No document property named " + name);

        /// <summary>
        /// linkToContent and type are ignored: the value is always stored as text, with null stored
        /// as empty text.
        /// </summary>
        public DocumentProperty Add(string name, bool linkToContent, MsoDocProperties type, object value)
        {
            int pid = root.Elements(ns + "property").Select(p => (int)p.Attribute("pid")).DefaultIfEmpty(1).Max() + 1;
            var e = new XElement(ns + "property", new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                new XAttribute("pid", pid), new XAttribute("name", name), new XElement(vt + "lpwstr", value?.ToString() ?? ""));
            root.Add(e);
            return new DocumentProperty(e);
        }

        public IEnumerator<DocumentProperty> GetEnumerator() =>
            root.Elements(ns + "property").Select(e => new DocumentProperty(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DocumentProperty
    {
        readonly XElement element;

        internal DocumentProperty(XElement element) { this.element = element; }

        public object Name => (string)element.Attribute("name");

        /// <summary>Text values as string, numbers and flags as their own types.</summary>
        public object Value
        {
            // Only a getter here; Office's DocumentProperty.Value can also be set.
            get
            {
                var v = element.Elements().First();
                switch (v.Name.LocalName)
                {
                    case "i4": return (int)v;
                    case "r8": return (double)v;
                    case "bool": return (bool)v;
                    default: return v.Value;
                }
            }
        }

        public void Delete() => element.Remove();
    }
}
