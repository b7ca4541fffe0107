// Stands in for Excel's file handling: reading and writing the zip parts of an .xlsx-family file
// (workbook, sheets, shared strings, external links) behind the in-memory workbooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NetOffice.ExcelApi.Enums;
using Part = System.Collections.Generic.KeyValuePair<string, byte[]>;

namespace NetOffice.ExcelApi
{
    internal static class Package
    {
        internal const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        internal const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal const string BlankSheet = "<worksheet xmlns=\"" + MainNs + "\"><sheetData/></worksheet>";
        private const string Types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" "
            + "ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>";
        private const string Ct = "ContentType=\"application/vnd.openxmlformats-officedocument.";
        private const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + RelNs;

        /// <summary>The parts of a zip file in order, or null when the bytes are not a zip.</summary>
        internal static List<Part> Read(byte[] bytes)
        {
            // Excel also reads binary .xls and text formats into cells; here any bytes other than
            // a zip give null and no cells.
            if (bytes == null || bytes.Length < 4 || bytes[0] != 'P' || bytes[1] != 'K')
                return null;
            try
            {
                List<Part> parts = new List<Part>();
                using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        MemoryStream ms = new MemoryStream();
                        using (Stream s = entry.Open())
                            s.CopyTo(ms);
                        parts.Add(new Part(entry.FullName, ms.ToArray()));
                    }
                }
                return parts;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        internal static byte[] Write(List<Part> parts)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (Part p in parts)
                {
                    using (Stream s = zip.CreateEntry(p.Key).Open())
                        s.Write(p.Value, 0, p.Value.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>A zip of (name, xml) pairs.</summary>
        private static byte[] Zip(params string[] nameXml)
        {
            List<Part> parts = new List<Part>();
            for (int i = 0; i < nameXml.Length; i += 2)
                parts.Add(new Part(nameXml[i], Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + nameXml[i + 1])));
            return Write(parts);
        }

        /// <summary>A minimal valid workbook with one empty sheet "Sheet1".</summary>
        internal static byte[] Blank() => Zip(
            "[Content_Types].xml", Types + "<Override PartName=\"/xl/workbook.xml\" " + Ct + "spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" " + Ct + "spreadsheetml.worksheet+xml\"/></Types>",
            "_rels/.rels", Rels + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            "xl/workbook.xml", "<workbook xmlns=\"" + MainNs + "\" xmlns:r=\"" + RelNs + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            "xl/_rels/workbook.xml.rels", Rels + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            "xl/worksheets/sheet1.xml", BlankSheet);

        /// <summary>A minimal chart template with an empty chart part.</summary>
        internal static byte[] BlankChartTemplate() => Zip(
            "[Content_Types].xml", Types + "<Override PartName=\"/chart/chart.xml\" " + Ct + "drawingml.chart+xml\"/></Types>",
            "_rels/.rels", Rels + "/chart\" Target=\"chart/chart.xml\"/></Relationships>",
            "chart/chart.xml", "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart/></c:chartSpace>");

        internal static byte[] Get(List<Part> parts, string name) => parts.FirstOrDefault(p => p.Key == name).Value;

        internal static XmlDocument Xml(byte[] bytes)
        {
            if (bytes == null)
                return null;
            XmlDocument doc = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            using (MemoryStream ms = new MemoryStream(bytes))
                doc.Load(ms);
            return doc;
        }

        internal static byte[] Bytes(XmlDocument doc)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                doc.Save(w);
            return ms.ToArray();
        }

        /// <summary>Elements below node (the root too, for a document) with that local name.</summary>
        internal static IEnumerable<XmlElement> Els(XmlNode node, string localName) =>
            node.SelectNodes(".//*[local-name()='" + localName + "']").Cast<XmlElement>();

        internal static XmlElement Child(XmlElement e, string localName) =>
            e.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == localName);

        /// <summary>The text of a shared or inline string, without phonetic runs.</summary>
        internal static string Text(XmlElement e) =>
            e == null ? null : string.Concat(Els(e, "t").Where(t => t.ParentNode.LocalName != "rPh").Select(t => t.InnerText));

        /// <summary>A full path; backslashes become slashes where '/' is the separator (Mono).</summary>
        internal static string Norm(string path) =>
            Path.GetFullPath(Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path);

        private const string Formats = " xlsx51 xlsm52 xltm53 xltx54 xlam55 xls56 xlsb50 xlt17 xla18 csv6 txt-4158 htm44 html44 xml46 ods60 ";

        /// <summary>The file format that the extension names, else other.</summary>
        internal static XlFileFormat FormatOf(string file, XlFileFormat other)
        {
            Match m = Regex.Match(Formats, " " + Regex.Escape(Path.GetExtension(file).TrimStart('.').ToLowerInvariant()) + @"(-?\d+) ");
            return m.Success ? (XlFileFormat)int.Parse(m.Groups[1].Value) : other;
        }
    }

    /// <summary>An open workbook: the bytes of its file and the sheets read from them.</summary>
    internal class Book
    {
        internal readonly Application App;
        internal string Name, FullName;   // FullName null while never saved
        internal byte[] Bytes;
        internal bool IsZip, Saved = true;
        internal readonly List<SheetData> Sheets = new List<SheetData>();
        internal int ActiveSheet;
        internal ChartData ActiveChart;
        internal XlFileFormat Format;
        internal string SchemeFile;
        internal XmlElement Scheme;

        internal Book(Application app, string name, byte[] bytes)
        {
            App = app;
            Name = name;
            Bytes = bytes;
            List<Part> parts = Package.Read(bytes);
            IsZip = parts != null;
            if (parts == null)
                parts = Package.Read(Package.Blank());   // other bytes are kept, with one blank sheet
            XmlDocument rels = Package.Xml(Package.Get(parts, "xl/_rels/workbook.xml.rels"));
            XmlDocument sstDoc = Package.Xml(Package.Get(parts, "xl/sharedStrings.xml"));
            List<string> sst = sstDoc == null ? new List<string>() : Package.Els(sstDoc, "si").Select(Package.Text).ToList();
            XmlDocument wb = Package.Xml(Package.Get(parts, "xl/workbook.xml"));
            foreach (XmlElement s in wb == null ? new XmlElement[0] : Package.Els(wb, "sheet"))
            {
                XmlElement rel = rels == null ? null : Package.Els(rels, "Relationship").FirstOrDefault(r => r.GetAttribute("Id") == s.GetAttribute("id", Package.RelNs));
                string target = rel == null ? "worksheets/sheet" + (Sheets.Count + 1) + ".xml" : rel.GetAttribute("Target");
                string part = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                Sheets.Add(new SheetData(this, s.GetAttribute("name"), part, Package.Xml(Package.Get(parts, part)), sst));
            }
            if (Sheets.Count == 0)
                Sheets.Add(new SheetData(this, "Sheet1", "xl/worksheets/sheet1.xml", Package.Xml(Package.Get(parts, "xl/worksheets/sheet1.xml")), sst));
            XmlElement view = wb == null ? null : Package.Els(wb, "workbookView").FirstOrDefault();
            int tab;
            if (view != null && int.TryParse(view.GetAttribute("activeTab"), out tab) && tab < Sheets.Count)
                ActiveSheet = tab;
        }

        /// <summary>
        /// Writes the file: the bytes it was read from, with the parts of changed sheets rewritten
        /// and every other part copied. Bytes other than a zip are written as they are, unless
        /// cells were changed: then they go into a new blank workbook.
        /// </summary>
        internal void Write(string file, XlFileFormat format)
        {
            if (Sheets.Exists(s => s.Dirty))
            {
                List<Part> parts = Package.Read(IsZip ? Bytes : Package.Blank());
                foreach (SheetData s in Sheets.Where(x => x.Dirty))
                {
                    int i = parts.FindIndex(p => p.Key == s.Part);
                    Part part = new Part(s.Part, s.Write());
                    if (i < 0)
                        parts.Add(part);
                    else
                        parts[i] = part;
                    s.Dirty = false;
                }
                Bytes = Package.Write(parts);
                IsZip = true;
            }
            // The format argument is only recorded in Format. The bytes written are the zip or the
            // bytes as read, whereas Excel writes the file in the requested format, such as CSV
            // text.
            File.WriteAllBytes(file, Bytes);
            Saved = true;
            FullName = file;
            Name = Path.GetFileName(file);
            Format = format;
        }

        /// <summary>The targets of the file's external-link parts, ordered by their number.</summary>
        internal List<string> Links()
        {
            Regex name = new Regex(@"^xl/externalLinks/_rels/externalLink(\d+)\.xml\.rels$");
            return (Package.Read(Bytes) ?? new List<Part>()).Where(p => name.IsMatch(p.Key))
                .OrderBy(p => int.Parse(name.Match(p.Key).Groups[1].Value))
                .Select(p => Package.Els(Package.Xml(p.Value), "Relationship").FirstOrDefault()).Where(r => r != null)
                .Select(r => Regex.Replace(Uri.UnescapeDataString(r.GetAttribute("Target")), "^file:///", "", RegexOptions.IgnoreCase)).ToList();
        }
    }
}
