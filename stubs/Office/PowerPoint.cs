// Plain stand-in for Microsoft.Office.Interop.PowerPoint: PowerPoint is a host program, so this
// works on the .pptx file itself (a zip of XML parts): slides in order, notes text, page size,
// custom properties, Save/SaveAs, a slide's advance on time. Slide.Export writes a blank image of
// the asked size.
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSaveAsFileType { ppSaveAsDefault = 11 }

    public enum PpPlaceholderType { ppPlaceholderBody = 2 }

    public class Application
    {
        public Presentations Presentations { get; } = new Presentations();

        /// <summary>
        /// Does nothing here; PowerPoint's Quit closes the program.
        /// </summary>
        public void Quit() { }
    }

    /// <summary>Reached with new ApplicationClass(): GetObject finds no PowerPoint to attach to.</summary>
    public class ApplicationClass : Application { }

    public class Presentations
    {
        /// <summary>
        /// WithWindow is ignored, and a missing or damaged file fails with the file or zip
        /// library's exception rather than the COMException PowerPoint raises.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow) =>
            new Presentation(FileName, ReadOnly == MsoTriState.msoTrue || Untitled == MsoTriState.msoTrue);
    }

    public class Presentation
    {
        internal static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        internal static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        internal const string RelType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        readonly List<string> names = new List<string>();
        readonly Dictionary<string, byte[]> bytes = new Dictionary<string, byte[]>();
        readonly Dictionary<string, XDocument> xml = new Dictionary<string, XDocument>();
        string fileName;
        bool readOnly;

        internal Presentation(string path, bool readOnly)
        {
            fileName = path;
            this.readOnly = readOnly;
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var entry in zip.Entries)
                {
                    using var ms = new MemoryStream();
                    using (var s = entry.Open()) { s.CopyTo(ms); }
                    names.Add(entry.FullName);
                    bytes[entry.FullName] = ms.ToArray();
                }
            }
            var pres = Part("ppt/presentation.xml").Root;
            var sz = pres.Element(P + "sldSz");
            PageSetup = new PageSetup { SlideWidth = (float)(long)sz.Attribute("cx") / 12700f, SlideHeight = (float)(long)sz.Attribute("cy") / 12700f };
            var list = pres.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>();
            Slides = new Slides(list.Select(id => new Slide(this, Target("ppt/presentation.xml", (string)id.Attribute(R + "id")))).ToList());
        }

        /// <summary>
        /// Kept but never written: Save and SaveAs here produce an unprotected file, where
        /// PowerPoint would protect it with this password.
        /// </summary>
        public string Password { get; set; }
        public Slides Slides { get; }
        public PageSetup PageSetup { get; }

        public DocumentProperties CustomDocumentProperties
        {
            get
            {
                const string name = "docProps/custom.xml";
                if (!Exists(name))
                {
                    AddPart(name, DocumentProperties.NewPart(), "application/vnd.openxmlformats-officedocument.custom-properties+xml");
                    AddRelation("", name, "custom-properties");
                }
                return new DocumentProperties(Part(name).Root);
            }
        }

        /// <summary>Fails on a deck opened read-only or untitled, as PowerPoint does.</summary>
        public void Save()
        {
            if (readOnly) throw new IOException("The presentation is read-only: " + fileName);
            Write(fileName);
        }

        /// <summary>
        /// FileFormat and EmbedTrueTypeFonts are ignored: the parts are written back as a .pptx
        /// package whatever is asked, and no fonts are embedded.
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            Write(FileName);
            fileName = FileName;
            readOnly = false;
        }

        /// <summary>
        /// Does nothing: the deck stays loaded and usable, unlike PowerPoint, where a closed
        /// presentation's object can no longer be used.
        /// </summary>
        public void Close() { }

        void Write(string path)
        {
            using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
            foreach (var name in names)
            {
                using var s = zip.CreateEntry(name).Open();
                if (xml.TryGetValue(name, out var doc))
                {
                    using var w = new StreamWriter(s, new System.Text.UTF8Encoding(false));
                    doc.Save(w, SaveOptions.DisableFormatting);
                }
                else s.Write(bytes[name]);
            }
        }

        internal bool Exists(string name) => names.Contains(name);

        internal XDocument Part(string name)
        {
            if (!xml.TryGetValue(name, out var doc))
            {
                using var ms = new MemoryStream(bytes[name]);
                xml[name] = doc = XDocument.Load(ms);
            }
            return doc;
        }

        /// <summary>A binary part, typed by its extension (e.g. mp3 as audio/mpeg).</summary>
        internal void AddPart(string name, byte[] data, string extension)
        {
            names.Add(name);
            bytes[name] = data;
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            var types = Part("[Content_Types].xml").Root;
            if (!types.Elements(ct + "Default").Any(d => ((string)d.Attribute("Extension")).ToLowerInvariant() == extension))
            {
                types.AddFirst(new XElement(ct + "Default", new XAttribute("Extension", extension), new XAttribute("ContentType", extension == "mp3" ? "audio/mpeg" : "audio/" + extension)));
            }
        }

        internal void AddPart(string name, XDocument doc, string contentType)
        {
            names.Add(name);
            xml[name] = doc;
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            Part("[Content_Types].xml").Root.Add(new XElement(ct + "Override", new XAttribute("PartName", "/" + name), new XAttribute("ContentType", contentType)));
        }

        static string RelsName(string part) =>
            part == "" ? "_rels/.rels" : Path.GetDirectoryName(part).Replace('\\', '/') + "/_rels/" + Path.GetFileName(part) + ".rels";

        IEnumerable<XElement> Relations(string part) =>
            Exists(RelsName(part)) ? Part(RelsName(part)).Root.Elements(Rel + "Relationship") : Enumerable.Empty<XElement>();

        /// <summary>The part that a relationship of the given part points at, by id or by type.</summary>
        internal string Target(string part, string id = null, string type = null)
        {
            var rel = Relations(part).FirstOrDefault(r => id != null ? (string)r.Attribute("Id") == id : (string)r.Attribute("Type") == RelType + type);
            if (rel == null) return null;
            var target = (string)rel.Attribute("Target");
            if (target.StartsWith("/")) return target.TrimStart('/');
            var segments = new List<string>(Path.GetDirectoryName(part).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
            foreach (var seg in target.Split('/'))
            {
                if (seg == "..") segments.RemoveAt(segments.Count - 1);
                else if (seg != ".") segments.Add(seg);
            }
            return string.Join("/", segments);
        }

        internal string AddRelation(string from, string to, string type)
        {
            var relsName = RelsName(from);
            if (!Exists(relsName))
            {
                names.Add(relsName);
                xml[relsName] = new XDocument(new XElement(Rel + "Relationships"));
            }
            var root = Part(relsName).Root;
            string id = "rId" + (root.Elements().Count() + 1);
            while (root.Elements().Any(r => (string)r.Attribute("Id") == id)) id += "a";
            root.Add(new XElement(Rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type.Contains("://") ? type : RelType + type),
                new XAttribute("Target", "/" + to)));
            return id;
        }
    }

    public class PageSetup
    {
        public float SlideWidth { get; internal set; }
        public float SlideHeight { get; internal set; }
    }

    public class Slides
    {
        readonly List<Slide> slides;

        internal Slides(List<Slide> slides) { this.slides = slides; }

        public int Count => slides.Count;

        /// <summary>1-based, as in PowerPoint.</summary>
        public Slide this[int index] => slides[index - 1];
    }

    public class Slide
    {
        readonly Presentation pres;
        readonly string part;

        internal Slide(Presentation pres, string part)
        {
            this.pres = pres;
            this.part = part;
        }

        public Shapes Shapes => new Shapes(pres.Part(part).Root, pres: pres, part: part);

        /// <summary>The notes page; a slide with no notes part has no placeholders until one is added.</summary>
        public SlideRange NotesPage => new SlideRange(this);

        internal string NotesPart => pres.Target(part, type: "notesSlide");

        internal XElement NotesRoot => NotesPart == null ? null : pres.Part(NotesPart).Root;

        internal XElement AddNotesPart()
        {
            var P = Presentation.P;
            int n = 1;
            while (pres.Exists("ppt/notesSlides/notesSlide" + n + ".xml")) n++;
            string name = "ppt/notesSlides/notesSlide" + n + ".xml";
            pres.AddPart(name, new XDocument(new XElement(P + "notes", new XAttribute(XNamespace.Xmlns + "a", Presentation.A),
                new XAttribute(XNamespace.Xmlns + "r", Presentation.R), new XAttribute(XNamespace.Xmlns + "p", P),
                new XElement(P + "cSld", new XElement(P + "spTree",
                    new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
                    new XElement(P + "grpSpPr"))))),
                "application/vnd.openxmlformats-officedocument.presentationml.notesSlide+xml");
            pres.AddRelation(part, name, "notesSlide");
            pres.AddRelation(name, part, "slide");
            var master = pres.Target("ppt/presentation.xml", type: "notesMaster");
            if (master != null) pres.AddRelation(name, master, "notesMaster");
            return pres.Part(name).Root;
        }

        public SlideShowTransition SlideShowTransition => new SlideShowTransition(pres.Part(part).Root);

        /// <summary>Writes a blank (white) PNG of the asked size, whatever the filter name.</summary>
        public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight) =>
            File.WriteAllBytes(FileName, Png.Blank(ScaleWidth, ScaleHeight));
    }

    /// <summary>The slide's p:transition element; advancing on time is its advTm attribute, in milliseconds.</summary>
    public class SlideShowTransition
    {
        readonly XElement slide;

        internal SlideShowTransition(XElement slide) { this.slide = slide; }

        XElement Transition
        {
            get
            {
                var P = Presentation.P;
                var transition = slide.Element(P + "transition");
                if (transition == null)
                {
                    // The schema puts it after cSld and clrMapOvr, before timing and extLst.
                    transition = new XElement(P + "transition");
                    var next = slide.Element(P + "timing") ?? slide.Element(P + "extLst");
                    if (next != null) next.AddBeforeSelf(transition); else slide.Add(transition);
                }
                return transition;
            }
        }

        /// <summary>
        /// Both setters are write-only here and share advTm. Setting this to false removes the
        /// time, so a later true brings back 0 s, and setting AdvanceTime turns advancing on.
        /// PowerPoint keeps AdvanceOnTime and AdvanceTime as separate readable settings.
        /// </summary>
        public MsoTriState AdvanceOnTime
        {
            set => Transition.SetAttributeValue("advTm", value == MsoTriState.msoTrue ? (int?)Transition.Attribute("advTm") ?? 0 : null);
        }

        /// <summary>Seconds.</summary>
        public float AdvanceTime
        {
            set => Transition.SetAttributeValue("advTm", (int)Math.Round(value * 1000));
        }
    }

    public class SlideRange
    {
        readonly Slide slide;

        internal SlideRange(Slide slide) { this.slide = slide; }

        /// <summary>
        /// A slide without a notes part gives empty Placeholders here; in PowerPoint every notes
        /// page already has its placeholders.
        /// </summary>
        public Shapes Shapes => new Shapes(slide.NotesRoot, slide);
    }

    public class Shapes
    {
        readonly XElement root;
        readonly Slide notesOf;
        readonly Presentation pres;
        readonly string part;

        internal Shapes(XElement root, Slide notesOf = null, Presentation pres = null, string part = null)
        {
            this.root = root;
            this.notesOf = notesOf;
            this.pres = pres;
            this.part = part;
        }

        XElement Tree => root.Element(Presentation.P + "cSld").Element(Presentation.P + "spTree");

        public Placeholders Placeholders => new Placeholders(root == null ? new List<Shape>() :
            Tree.Elements(Presentation.P + "sp").Where(sp => sp.Descendants(Presentation.P + "ph").Any()).Select(sp => new Shape(sp)).ToList());

        /// <summary>Adds the body placeholder to a notes page, making the notes part when there is none.</summary>
        public Shape AddPlaceholder(PpPlaceholderType Type)
        {
            // Type is ignored: a body placeholder with idx 1 is added whatever type is asked for
            // and whether or not one already exists.
            var P = Presentation.P;
            var tree = root == null ? notesOf.AddNotesPart().Element(P + "cSld").Element(P + "spTree") : Tree;
            int id = tree.Descendants(P + "cNvPr").Select(c => (int)c.Attribute("id")).DefaultIfEmpty(1).Max() + 1;
            var sp = new XElement(P + "sp",
                new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Notes Placeholder " + id)),
                    new XElement(P + "cNvSpPr"), new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))),
                new XElement(P + "spPr"),
                new XElement(P + "txBody", new XElement(Presentation.A + "bodyPr"), new XElement(Presentation.A + "p")));
            tree.Add(sp);
            return new Shape(sp);
        }

        /// <summary>
        /// Only position and size are written, with no preset line geometry or outline. An end left
        /// of or above the start gives a negative extent, where PowerPoint sets flipH or flipV
        /// instead.
        /// </summary>
        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            var P = Presentation.P;
            int id = Tree.Descendants(P + "cNvPr").Select(c => (int)c.Attribute("id")).DefaultIfEmpty(1).Max() + 1;
            var line = new XElement(P + "cxnSp",
                new XElement(P + "nvCxnSpPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Line " + id)), new XElement(P + "cNvCxnSpPr"), new XElement(P + "nvPr")),
                new XElement(P + "spPr", new XElement(Presentation.A + "xfrm",
                    new XElement(Presentation.A + "off", new XAttribute("x", (long)(BeginX * 12700)), new XAttribute("y", (long)(BeginY * 12700))),
                    new XElement(Presentation.A + "ext", new XAttribute("cx", (long)((EndX - BeginX) * 12700)), new XAttribute("cy", (long)((EndY - BeginY) * 12700))))));
            Tree.Add(line);
            return new Shape(line);
        }

        /// <summary>Embeds a sound file in the deck and puts its icon on the slide.</summary>
        public Shape AddMediaObject2(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            // LinkToFile and SaveWithDocument are ignored: the sound is always copied into the
            // deck, where PowerPoint can link to the file instead.
            XNamespace P = Presentation.P, A = Presentation.A, R = Presentation.R;
            string ext = Path.GetExtension(FileName).ToLowerInvariant();
            int n = 1;
            while (pres.Exists("ppt/media/media" + n + ext)) n++;
            string media = "ppt/media/media" + n + ext;
            pres.AddPart(media, File.ReadAllBytes(FileName), ext.TrimStart('.'));
            string link = pres.AddRelation(part, media, "audio");
            string embed = pres.AddRelation(part, media, "http://schemas.microsoft.com/office/2007/relationships/media");
            int id = Tree.Descendants(P + "cNvPr").Select(c => (int)c.Attribute("id")).DefaultIfEmpty(1).Max() + 1;
            XNamespace p14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
            var pic = new XElement(P + "pic",
                new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", Path.GetFileName(FileName))), new XElement(P + "cNvPicPr"),
                    new XElement(P + "nvPr", new XElement(A + "audioFile", new XAttribute(R + "link", link)),
                        new XElement(P + "extLst", new XElement(P + "ext", new XAttribute("uri", "{DAA4B4D4-6D71-4841-9C94-3DA1FC1BBB5E}"),
                            new XElement(p14 + "media", new XAttribute(XNamespace.Xmlns + "p14", p14), new XAttribute(R + "embed", embed)))))),
                new XElement(P + "blipFill"),
                new XElement(P + "spPr", new XElement(A + "xfrm",
                    new XElement(A + "off", new XAttribute("x", (long)(Left * 12700)), new XAttribute("y", (long)(Top * 12700))),
                    new XElement(A + "ext", new XAttribute("cx", (long)(Width * 12700)), new XAttribute("cy", (long)(Height * 12700))))));
            Tree.Add(pic);
            return new Shape(pic);
        }
    }

    public class Placeholders
    {
        readonly List<Shape> shapes;

        internal Placeholders(List<Shape> shapes) { this.shapes = shapes; }

        public int Count => shapes.Count;

        /// <summary>1-based, as in PowerPoint.</summary>
        public Shape this[int index] => shapes[index - 1];
    }

    public class Shape
    {
        readonly XElement element;

        internal Shape(XElement element) { this.element = element; }

        public MsoTriState HasTextFrame => element.Element(Presentation.P + "txBody") != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextFrame TextFrame => new TextFrame(element.Element(Presentation.P + "txBody"));

        public void Delete() => element.Remove();
    }

    public class TextFrame
    {
        readonly XElement body;

        internal TextFrame(XElement body) { this.body = body; }

        public MsoTriState HasText => TextRange.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextRange TextRange => new TextRange(body);
    }

    public class TextRange
    {
        readonly XElement body;

        internal TextRange(XElement body) { this.body = body; }

        /// <summary>Paragraphs are joined with "\r" and line breaks are "\v", as PowerPoint gives them.</summary>
        public string Text
        {
            get => string.Join("\r", body.Elements(Presentation.A + "p").Select(p =>
                string.Concat(p.Elements().Select(e => e.Name.LocalName == "br" ? "\v" : (string)e.Element(Presentation.A + "t") ?? ""))));
            set
            {
                var A = Presentation.A;
                body.Elements(A + "p").Remove();
                foreach (var para in (value ?? "").Replace("\r\n", "\r").Split('\r', '\n'))
                {
                    var p = new XElement(A + "p");
                    var lines = para.Split('\v');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0) p.Add(new XElement(A + "br"));
                        if (lines[i].Length > 0) p.Add(new XElement(A + "r", new XElement(A + "t", lines[i])));
                    }
                    body.Add(p);
                }
            }
        }
    }

    /// <summary>A blank white RGB PNG, deflated with ZLibStream; System.Drawing does not run off Windows.</summary>
    static class Png
    {
        static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        internal static byte[] Blank(int width, int height)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                Array.Fill(row, (byte)0xFF);
                row[0] = 0; // filter type None
                for (int y = 0; y < height; y++) z.Write(row);
            }
            var header = new byte[13];
            BE(header, 0, (uint)width);
            BE(header, 4, (uint)height);
            header[8] = 8; // bit depth
            header[9] = 2; // RGB
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[8 + data.Length + 4];
            BE(b, 0, (uint)data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            BE(b, 8 + data.Length, ~crc);
            s.Write(b);
        }
    }
}
