// Stands in for Excel's Workbook, its Worksheets collection and its theme colour scheme
// (NetOffice.ExcelApi _Workbook / Workbook / Sheets, NetOffice.OfficeApi OfficeTheme /
// ThemeColorScheme).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using NetOffice.ExcelApi.Enums;
using NetOffice.OfficeApi;

namespace NetOffice.ExcelApi
{
    public class _Workbook : COMObject
    {
        internal readonly Book B;

        internal _Workbook(Application app, Book b) : base(app, b) => B = b;

        public Application Application => B.App;
        public string Name => B.Name;
        /// <summary>The file's full path, or just the name while never saved.</summary>
        public string FullName => B.FullName ?? B.Name;
        public string Path => B.FullName == null ? "" : System.IO.Path.GetDirectoryName(B.FullName);
        public XlFileFormat FileFormat => B.Format;
        public bool Saved { get => B.Saved; set => B.Saved = value; }
        public object ActiveSheet => Sheet(B.Sheets[B.ActiveSheet]);
        public Chart ActiveChart => B.ActiveChart == null ? null : Child(B.ActiveChart, () => new Chart(this, B.ActiveChart));
        public Sheets Worksheets => Child(B.Sheets, () => new Sheets(this));
        public OfficeTheme Theme => Child(B, () => new OfficeTheme(this, B));

        /// <summary>Writes the file; a never-saved workbook goes to Documents as &lt;Name&gt;.xlsx.</summary>
        public void Save()
        {
            if (B.FullName == null)
                B.Write(Package.Norm(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), B.Name + ".xlsx")),
                    XlFileFormat.xlOpenXMLWorkbook);
            else
                B.Write(B.FullName, B.Format);
        }

        /// <summary>Writes the file under the new name, in the format its extension names (else the current one).</summary>
        public void SaveAs(string Filename) => SaveAs(Filename, null);

        public void SaveAs(string Filename, object FileFormat)
        {
            string file = Package.Norm(Filename);
            B.Write(file, FileFormat == null || FileFormat is Missing ? Package.FormatOf(file, B.Format) : (XlFileFormat)Convert.ToInt32(FileFormat));
        }

        public void Close() => Close(false);

        public void Close(bool SaveChanges)
        {
            if (SaveChanges && !B.Saved)
                Save();
            B.App.Books.Remove(B);
            if (B.App.Active == B)
                B.App.Active = B.App.Books.LastOrDefault();
        }

        public void Activate() => B.App.Active = B;

        /// <summary>The external-link targets of the file as a 1-based array, or null when none.</summary>
        public object LinkSources()
        {
            var links = B.Links();
            if (links.Count == 0)
                return null;
            Array result = Array.CreateInstance(typeof(object), new[] { links.Count }, new[] { 1 });
            for (int i = 0; i < links.Count; i++)
                result.SetValue(links[i], i + 1);
            return result;
        }

        internal Worksheet Sheet(SheetData s) => Child(s, () => new Worksheet(this, s));
    }

    public class Workbook : _Workbook
    {
        internal Workbook(Application app, Book b) : base(app, b)
        {
        }
    }

    public class Sheets : COMObject, IEnumerable
    {
        private readonly _Workbook wb;

        internal Sheets(_Workbook wb) : base(wb, wb.B.Sheets) => this.wb = wb;

        public int Count => wb.B.Sheets.Count;

        /// <summary>By 1-based number or by name.</summary>
        public Worksheet this[object index] => wb.Sheet(index is string ? wb.B.Sheets.First(s => s.Name == (string)index) : wb.B.Sheets[Convert.ToInt32(index) - 1]);

        public IEnumerator GetEnumerator()
        {
            foreach (SheetData s in wb.B.Sheets.ToArray())
                yield return wb.Sheet(s);
        }
    }
}

namespace NetOffice.OfficeApi
{
    using NetOffice.ExcelApi;

    public class OfficeTheme : COMObject
    {
        internal OfficeTheme(COMObject parent, Book b) : base(parent, b)
        {
        }

        public ThemeColorScheme ThemeColorScheme => Child(Data, () => new ThemeColorScheme(this, (Book)Data));
    }

    public class ThemeColorScheme : COMObject
    {
        private readonly Book b;

        internal ThemeColorScheme(COMObject parent, Book b) : base(parent, b) => this.b = b;

        /// <summary>The colour-scheme file last loaded, and its clrScheme (null when none).</summary>
        public string LoadedFile => b.SchemeFile;
        public string LoadedXml => b.Scheme == null ? null : b.Scheme.OuterXml;

        /// <summary>Reads the colour-scheme file and keeps its clrScheme (in memory only).</summary>
        public void Load(string Filename)
        {
            XmlDocument doc = Package.Xml(File.ReadAllBytes(Package.Norm(Filename)));
            b.Scheme = Package.Els(doc, "clrScheme").FirstOrDefault() ?? doc.DocumentElement;
            b.SchemeFile = Filename;
            b.Saved = false;
        }
    }
}
