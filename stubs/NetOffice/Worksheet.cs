// Stands in for Excel's Worksheet and Range objects (NetOffice.ExcelApi): the cells, merged areas
// and selection of a sheet, kept in memory and written back into the sheet's part of the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using NetOffice.ExcelApi.Enums;

namespace NetOffice.ExcelApi
{
    internal class Cell
    {
        internal object Value;
        internal string Formula, Id, Style;   // Formula "=..." or null
        internal XmlElement Raw;             // the cell's element as read from the file, while unchanged
    }

    internal class SheetData
    {
        internal readonly Book Book;
        internal readonly string Name, Part;
        internal XmlDocument Doc;
        internal readonly Dictionary<long, Cell> Cells = new Dictionary<long, Cell>();
        internal readonly Dictionary<int, XmlElement> Rows = new Dictionary<int, XmlElement>();
        internal readonly List<int[]> Merges = new List<int[]>();   // areas are {row1, col1, row2, col2}
        internal readonly List<ChartData> Charts = new List<ChartData>();
        internal int[] Sel = { 1, 1, 1, 1 };
        internal bool Dirty;

        internal SheetData(Book book, string name, string part, XmlDocument doc, List<string> sst)
        {
            Book = book;
            Name = name;
            Part = part;
            Doc = doc;
            int r = 0, i;
            double d;
            foreach (XmlElement row in doc == null ? new XmlElement[0] : Package.Els(doc, "row"))
            {
                r = int.TryParse(row.GetAttribute("r"), out i) ? i : r + 1;
                Rows[r] = row;
                int c = 0;
                foreach (XmlElement x in row.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "c"))
                {
                    c = x.HasAttribute("r") ? Ref(x.GetAttribute("r"))[1] : c + 1;
                    Cell cell = new Cell { Raw = x, Style = x.GetAttribute("s") };
                    XmlElement f = Package.Child(x, "f"), v = Package.Child(x, "v");
                    cell.Formula = f != null && f.InnerText != "" ? "=" + f.InnerText : null;
                    string t = x.GetAttribute("t"), text = v == null ? null : v.InnerText;
                    cell.Value = t == "s" ? (int.TryParse(text, out i) && i < sst.Count ? sst[i] : null)
                        : t == "inlineStr" ? Package.Text(Package.Child(x, "is"))
                        : t == "b" ? (object)(text == "1")
                        : (t == "" || t == "n") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : text;
                    Cells[Key(r, c)] = cell;
                }
            }
            if (doc != null)
                Merges.AddRange(Package.Els(doc, "mergeCell").Select(m => Ref(m.GetAttribute("ref"))));
        }

        internal static long Key(int r, int c) => ((long)r << 16) | (long)c;

        internal Cell Get(int r, int c, bool create)
        {
            Cell cell;
            if (!Cells.TryGetValue(Key(r, c), out cell) && create)
                Cells[Key(r, c)] = cell = new Cell { Style = "" };
            return cell;
        }

        internal void Changed(Cell cell)
        {
            if (cell != null)
                cell.Raw = null;
            Dirty = true;
            Book.Saved = false;
        }

        /// <summary>From the first to the last cell with content or merged (A1 for an empty sheet).</summary>
        internal int[] UsedArea()
        {
            IEnumerable<int[]> cells = Cells.Where(kv => kv.Value.Raw != null || kv.Value.Value != null || kv.Value.Formula != null)
                .Select(kv => new[] { (int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF) }).Select(a => new[] { a[0], a[1], a[0], a[1] });
            return cells.Concat(Merges).Aggregate((int[])null, (u, a) => u == null ? a : Union(u, a)) ?? new[] { 1, 1, 1, 1 };
        }

        internal static int[] Union(int[] a, int[] b) =>
            new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]) };

        internal static long Overlap(int[] a, int[] b)
        {
            long rows = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]) + 1, cols = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]) + 1;
            return rows > 0 && cols > 0 ? rows * cols : 0;
        }

        /// <summary>"B3", "$B$3" or "A1:C5" to an area.</summary>
        internal static int[] Ref(string address)
        {
            int[][] ends = address.Replace("$", "").ToUpperInvariant().Split(':').Select(s =>
            {
                int i = 0, col = 0;
                while (i < s.Length && char.IsLetter(s[i]))
                    col = col * 26 + (s[i++] - 'A' + 1);
                return new[] { int.Parse(s.Substring(i)), col, int.Parse(s.Substring(i)), col };
            }).ToArray();
            return Union(ends[0], ends[ends.Length - 1]);
        }

        internal static string Address(int r, int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26)
                s = (char)('A' + (c - 1) % 26) + s;
            return s + r;
        }

        internal static string Address(int[] a) => Address(a[0], a[1]) + (a[0] == a[2] && a[1] == a[3] ? "" : ":" + Address(a[2], a[3]));

        /// <summary>The sheet's part with its rows, cells, merged areas and dimension rebuilt; other elements kept.</summary>
        internal byte[] Write()
        {
            Doc = Doc ?? Package.Xml(Encoding.UTF8.GetBytes(Package.BlankSheet));
            XmlElement root = Doc.DocumentElement;
            string ns = root.NamespaceURI;
            XmlElement sheetData = Package.Els(Doc, "sheetData").FirstOrDefault() ?? (XmlElement)root.AppendChild(Doc.CreateElement("sheetData", ns));
            foreach (XmlElement e in Rows.Values.Concat(new[] { sheetData }))
            {
                while (e.HasChildNodes)
                    e.RemoveChild(e.FirstChild);
            }
            ILookup<int, KeyValuePair<long, Cell>> byRow = Cells.OrderBy(kv => kv.Key).ToLookup(kv => (int)(kv.Key >> 16));
            foreach (int r in byRow.Select(g => g.Key).Union(Rows.Keys).OrderBy(x => x))
            {
                XmlElement row;
                bool had = Rows.TryGetValue(r, out row);
                row = row ?? Doc.CreateElement("row", ns);
                foreach (KeyValuePair<long, Cell> kv in byRow[r])
                {
                    XmlElement c = kv.Value.Raw ?? Build(ns, kv.Value);
                    if (c != null)
                        row.AppendChild(c).Attributes.Prepend(Doc.CreateAttribute("r")).Value = Address(r, (int)(kv.Key & 0xFFFF));
                }
                if (!had && !row.HasChildNodes)
                    continue;
                Rows[r] = row;
                row.RemoveAttribute("spans");
                row.Attributes.Prepend(Doc.CreateAttribute("r")).Value = r.ToString();
                sheetData.AppendChild(row);
            }
            foreach (XmlElement old in Package.Els(Doc, "mergeCells").ToList())
                old.ParentNode.RemoveChild(old);
            if (Merges.Count > 0)
            {
                XmlElement mc = Doc.CreateElement("mergeCells", ns);
                mc.SetAttribute("count", Merges.Count.ToString());
                foreach (int[] m in Merges)
                    ((XmlElement)mc.AppendChild(Doc.CreateElement("mergeCell", ns))).SetAttribute("ref", Address(m));
                // mergeCells follows these in a sheet part
                string before = " sheetData sheetCalcPr sheetProtection protectedRanges scenarios autoFilter sortState dataConsolidate customSheetViews ";
                root.InsertAfter(mc, root.ChildNodes.OfType<XmlElement>().LastOrDefault(n => before.Contains(" " + n.LocalName + " ")));
            }
            XmlElement dim = Package.Els(Doc, "dimension").FirstOrDefault();
            if (dim != null)
                dim.SetAttribute("ref", Address(UsedArea()));
            return Package.Bytes(Doc);
        }

        private XmlElement Build(string ns, Cell cell)
        {
            object v = cell.Value;
            if (v == null && cell.Formula == null && cell.Style == "")
                return null;
            XmlElement c = Doc.CreateElement("c", ns);
            if (cell.Style != "")
                c.SetAttribute("s", cell.Style);
            if (cell.Formula != null)
                c.AppendChild(Doc.CreateElement("f", ns)).InnerText = cell.Formula.Substring(1);
            // Text is saved as an inline string in the cell itself, whereas Excel writes cell text
            // into the workbook's shared-strings part.
            if (v is string && cell.Formula == null)
            {
                c.SetAttribute("t", "inlineStr");
                XmlElement t = (XmlElement)c.AppendChild(Doc.CreateElement("is", ns)).AppendChild(Doc.CreateElement("t", ns));
                t.SetAttribute("space", "http://www.w3.org/XML/1998/namespace", "preserve");
                t.InnerText = (string)v;
            }
            else if (v != null)
            {
                if (v is string || v is bool)
                    c.SetAttribute("t", v is bool ? "b" : "str");
                c.AppendChild(Doc.CreateElement("v", ns)).InnerText = v is bool ? ((bool)v ? "1" : "0")
                    : Convert.ToString(v is DateTime ? ((DateTime)v).ToOADate() : v, CultureInfo.InvariantCulture);
            }
            return c;
        }
    }

    public class Worksheet : COMObject
    {
        internal readonly SheetData S;

        internal Worksheet(COMObject parent, SheetData s) : base(parent, s) => S = s;

        public string Name => S.Name;
        public Application Application => S.Book.App;
        /// <summary>All cells of the sheet; Cells[row, column] gives one.</summary>
        public Range Cells => new Range(this, S, new[] { 1, 1, 1048576, 16384 });
        public Range UsedRange => new Range(this, S, S.UsedArea());
        public Shapes Shapes => Child(S, () => new Shapes(this, S));

        /// <summary>The range spanning both corners (Ranges or addresses such as "A1" or "A1:C5").</summary>
        public Range Range(object Cell1, object Cell2 = null) =>
            new Range(this, S, Cell2 == null || Cell2 is Missing ? Area(Cell1) : SheetData.Union(Area(Cell1), Area(Cell2)));

        private static int[] Area(object cell) => cell is Range ? ((Range)cell).A : SheetData.Ref((string)cell);

        /// <summary>A ChartObjects collection of the sheet's charts.</summary>
        public object ChartObjects() => new ChartObjects(this, S);

        /// <summary>Makes this the active sheet of its workbook and the workbook active.</summary>
        public void Activate() => new Range(this, S, S.Sel).Select();
    }

    public class Range : COMObject
    {
        internal readonly SheetData S;
        internal readonly int[] A;   // {row1, col1, row2, col2}

        internal Range(COMObject parent, SheetData s, int[] area) : base(parent, null)
        {
            S = s;
            A = (int[])area.Clone();
        }

        public Application Application => S.Book.App;
        public int Row => A[0];
        public int Column => A[1];
        /// <summary>
        /// Excel raises an overflow error for Count on a range of more than int.MaxValue cells,
        /// such as the whole-sheet Cells range (1048576 × 16384), whereas this stub clamps the
        /// product to int.MaxValue.
        /// </summary>
        public int Count => (int)Math.Min((long)(A[2] - A[0] + 1) * (A[3] - A[1] + 1), int.MaxValue);
        public string Address => SheetData.Address(A);

        /// <summary>The i-th cell (1-based), counted row by row across the range.</summary>
        public Range this[int i] => this[(i - 1) / (A[3] - A[1] + 1) + 1, (i - 1) % (A[3] - A[1] + 1) + 1];

        /// <summary>The cell at row and column, counted from the range's first cell.</summary>
        public Range this[int RowIndex, int ColumnIndex]
        {
            get
            {
                int r = A[0] + RowIndex - 1, c = A[1] + ColumnIndex - 1;
                return new Range(this, S, new[] { r, c, r, c });
            }
        }

        /// <summary>
        /// The first cell's value (text, double, bool or null). Setting it is typing into every cell
        /// of the range: a text starting with "=" becomes a formula.
        /// </summary>
        public object Value
        {
            // For a range of several cells Excel returns a 2-D array of all their values, but this
            // getter returns only the first cell's value.
            get
            {
                Cell cell = S.Get(A[0], A[1], false);
                return cell == null ? null : cell.Value;
            }
            set
            {
                string s = value as string;
                object v = value is DBNull || s == "" ? null
                    : value != null && !(value is string || value is bool || value is DateTime) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
                bool formula = s != null && s.Length > 1 && s[0] == '=';
                for (int r = A[0]; r <= A[2]; r++)
                    for (int c = A[1]; c <= A[3]; c++)
                    {
                        Cell cell = S.Get(r, c, true);
                        cell.Formula = formula ? s : null;
                        // A formula set here is never calculated: the cell's value stays null, so
                        // reading Value gives null where Excel would return the formula's result.
                        cell.Value = formula ? null : v;
                        S.Changed(cell);
                    }
            }
        }

        /// <summary>The first cell's formula ("=..."), else its value as text.</summary>
        public string Formula
        {
            get
            {
                Cell cell = S.Get(A[0], A[1], false);
                return cell == null ? "" : cell.Formula ?? Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
            }
            set { Value = value; }
        }

        /// <summary>The first cell's ID, kept in memory only (Excel does not save it in the file).</summary>
        public string ID
        {
            get { return S.Get(A[0], A[1], false)?.Id ?? ""; }
            set { S.Get(A[0], A[1], true).Id = value; }
        }

        /// <summary>true when every cell is merged, false when none is, DBNull.Value when some are.</summary>
        public object MergeCells
        {
            get
            {
                long merged = S.Merges.Sum(m => SheetData.Overlap(m, A));
                return merged == 0 ? (object)false : merged == SheetData.Overlap(A, A) ? (object)true : DBNull.Value;
            }
            set
            {
                if (Convert.ToBoolean(value))
                    Merge();
                else
                    UnMerge();
            }
        }

        /// <summary>The merged area holding the first cell, else this range.</summary>
        public Range MergeArea => new Range(this, S, S.Merges.Find(m => SheetData.Overlap(m, new[] { A[0], A[1], A[0], A[1] }) > 0) ?? A);

        /// <summary>Merges the range, grown over the merged areas it touches; only the first cell keeps its value.</summary>
        public void Merge()
        {
            int[] a = A;
            for (List<int[]> touching; (touching = S.Merges.FindAll(m => SheetData.Overlap(m, a) > 0)).Count > 0; )
            {
                a = touching.Aggregate(a, SheetData.Union);
                S.Merges.RemoveAll(touching.Contains);
            }
            if (SheetData.Overlap(a, a) > 1)
                S.Merges.Add(a);
            foreach (KeyValuePair<long, Cell> kv in S.Cells.Where(kv => kv.Key != SheetData.Key(a[0], a[1])))
            {
                int[] cell = { (int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF), (int)(kv.Key >> 16), (int)(kv.Key & 0xFFFF) };
                if (SheetData.Overlap(a, cell) > 0 && (kv.Value.Value != null || kv.Value.Formula != null))
                {
                    kv.Value.Value = kv.Value.Formula = null;
                    S.Changed(kv.Value);
                }
            }
            S.Changed(null);
        }

        public void UnMerge()
        {
            S.Merges.RemoveAll(m => SheetData.Overlap(m, A) > 0);
            S.Changed(null);
        }

        /// <summary>xlCellTypeLastCell: the sheet's last used cell; xlCellTypeVisible: this range.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            int[] u = S.UsedArea();
            // Only xlCellTypeVisible is told apart, and Value is ignored. Any other type, such as
            // xlCellTypeConstants or xlCellTypeBlanks, gives the sheet's last used cell here,
            // whereas Excel returns the matching cells.
            return new Range(this, S, Type == XlCellType.xlCellTypeVisible ? A : new[] { u[2], u[3], u[2], u[3] });
        }

        /// <summary>A person's selecting of the range: it becomes Application.Selection.</summary>
        public void Select()
        {
            // Excel fails to select a range on a sheet that is not active, while this stub makes
            // that sheet and its workbook active as part of selecting.
            S.Sel = A;
            S.Book.ActiveSheet = S.Book.Sheets.IndexOf(S);
            S.Book.ActiveChart = null;
            S.Book.App.Active = S.Book;
        }
    }
}
