// Stands in for Excel's Application and Workbooks objects (NetOffice.ExcelApi): the open
// workbooks kept in memory, each holding the bytes of its file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NetOffice.ExcelApi.Enums;

namespace NetOffice.ExcelApi
{
    public class Application : COMObject
    {
        internal readonly List<Book> Books = new List<Book>();
        internal Book Active;

        public Application() : base(null, null)
        {
        }

        public bool EnableEvents { get; set; } = true;
        public string Version { get; set; } = "16.0";
        /// <summary>Excel's program folder (WPS is told by "WPS Office" in it).</summary>
        public string Path { get; set; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        public string Caption { get; set; } = "Microsoft Excel";
        public Workbooks Workbooks => Child(this, () => new Workbooks(this));
        public Workbook ActiveWorkbook => Active == null ? null : Proxy(Active);
        public OfficeApi.CommandBars CommandBars => Child(this, () => new OfficeApi.CommandBars(this));

        /// <summary>
        /// The selected cells of the active sheet, or the active chart. Setting a Range selects it
        /// (as a person's click does); setting a Chart makes it the active chart.
        /// </summary>
        public object Selection
        {
            get
            {
                if (Active == null)
                    return null;
                if (Active.ActiveChart != null)
                    return Proxy(Active).ActiveChart;
                SheetData s = Active.Sheets[Active.ActiveSheet];
                return new Range(this, s, s.Sel);
            }
            set
            {
                if (value is Range)
                    ((Range)value).Select();
                ChartData c = value is Chart ? (ChartData)((Chart)value).Data : null;
                if (c != null)
                    (Active = c.Sheet.Book).ActiveChart = c;
            }
        }

        internal Workbook Proxy(Book b) => Child(b, () => new Workbook(this, b));
    }

    public class Workbooks : COMObject, IEnumerable
    {
        private readonly Application app;

        internal Workbooks(Application app) : base(app, app) => this.app = app;

        public int Count => app.Books.Count;

        public IEnumerator GetEnumerator()
        {
            foreach (Book b in app.Books.ToArray())
                yield return app.Proxy(b);
        }

        /// <summary>A new blank workbook (Book1, Book2...).</summary>
        public Workbook Add() => Add(null);

        /// <summary>A new unsaved workbook made from the template file's bytes, named after it.</summary>
        public Workbook Add(object Template)
        {
            string file = Template == null ? null : Package.Norm((string)Template);
            string prefix = file == null ? "Book" : System.IO.Path.GetFileNameWithoutExtension(file);
            int n = 1;
            while (app.Books.Exists(x => string.Equals(x.Name, prefix + n, StringComparison.OrdinalIgnoreCase)))
                n++;
            return Show(new Book(app, prefix + n, file == null ? Package.Blank() : File.ReadAllBytes(file)) { Format = XlFileFormat.xlWorkbookDefault });
        }

        /// <summary>Opens the file, or activates it when it is open already.</summary>
        public Workbook Open(string Filename)
        {
            string full = Package.Norm(Filename), name = System.IO.Path.GetFileName(full);
            Book b = app.Books.Find(x => string.Equals(x.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (b != null)
            {
                app.Active = b;
                return app.Proxy(b);
            }
            if (!File.Exists(full))
                throw new COMException("'" + Filename + "' could not be found.");
            if (app.Books.Exists(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("A workbook named '" + name + "' is already open.");
            b = new Book(app, name, File.ReadAllBytes(full)) { FullName = full };
            b.Format = Package.FormatOf(full, b.IsZip ? XlFileFormat.xlOpenXMLWorkbook : XlFileFormat.xlCurrentPlatformText);
            return Show(b);
        }

        /// <summary>Excel's full Open; the stand-in opens (and "repairs") the file the same way.</summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad) => Open(Filename);

        private Workbook Show(Book b)
        {
            app.Books.Add(b);
            app.Active = b;
            return app.Proxy(b);
        }
    }
}
