// Stands in for Excel's charts (NetOffice.ExcelApi Shapes / Shape / Chart / ChartObjects /
// ChartObject): in-memory charts that keep the template applied to them; no chart is drawn.
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NetOffice.ExcelApi
{
    internal class ChartData
    {
        internal SheetData Sheet;
        internal string Name;
        internal byte[] TemplateBytes;
        internal int Cleared;
    }

    public class Shapes : COMObject
    {
        private readonly SheetData s;

        internal Shapes(COMObject parent, SheetData s) : base(parent, s) => this.s = s;

        /// <summary>Adds an empty chart to the sheet; it becomes the workbook's active chart.</summary>
        public Shape AddChart()
        {
            ChartData d = new ChartData { Sheet = s, Name = "Chart " + (s.Charts.Count + 1) };
            s.Charts.Add(d);
            s.Book.ActiveChart = d;
            s.Book.Saved = false;
            return new Shape(this, d);
        }

        /// <summary>Excel 2013's AddChart: the same here.</summary>
        public Shape AddChart2() => AddChart();
    }

    public class Shape : COMObject
    {
        internal Shape(COMObject parent, ChartData d) : base(parent, d)
        {
        }

        public string Name => ((ChartData)Data).Name;
        public Chart Chart => Child(Data, () => new Chart(this, (ChartData)Data));
    }

    public class ChartObjects : COMObject, IEnumerable
    {
        private readonly SheetData s;

        internal ChartObjects(COMObject parent, SheetData s) : base(parent, s) => this.s = s;

        public int Count => s.Charts.Count;

        public IEnumerator GetEnumerator()
        {
            foreach (ChartData d in s.Charts.ToArray())
                yield return new ChartObject(this, d);
        }
    }

    public class ChartObject : Shape
    {
        internal ChartObject(COMObject parent, ChartData d) : base(parent, d)
        {
        }
    }

    public class Chart : COMObject
    {
        private readonly ChartData d;

        internal Chart(COMObject parent, ChartData d) : base(parent, d) => this.d = d;

        public string Name => d.Name;
        /// <summary>The bytes and the file of the chart template last applied (null when none).</summary>
        public byte[] TemplateBytes => d.TemplateBytes;
        /// <summary>How many times ClearToMatchColorStyle ran on this chart.</summary>
        public int ClearToMatchColorStyleCount => d.Cleared;

        public void ApplyChartTemplate(string Filename)
        {
            d.TemplateBytes = File.ReadAllBytes(Package.Norm(Filename));
            d.Sheet.Book.Saved = false;
        }

        public void ClearToMatchColorStyle() => d.Cleared++;

        /// <summary>Writes the kept template bytes, or an empty chart template when none was applied.</summary>
        public void SaveChartTemplate(string Filename) => File.WriteAllBytes(Package.Norm(Filename), d.TemplateBytes ?? Package.BlankChartTemplate());

        /// <summary>Writes a blank white picture of the chart's size (480×288) in the filter's format (PNG by default).</summary>
        public bool Export(string Filename, object FilterName = null, object Interactive = null)
        {
            string filter = (FilterName as string ?? Path.GetExtension(Filename).TrimStart('.')).ToUpperInvariant();
            ImageFormat format = filter == "JPG" || filter == "JPEG" ? ImageFormat.Jpeg : filter == "GIF" ? ImageFormat.Gif
                : filter == "BMP" ? ImageFormat.Bmp : ImageFormat.Png;
            using (Bitmap bmp = new Bitmap(480, 288))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.White);
                bmp.Save(Package.Norm(Filename), format);
            }
            return true;
        }
    }
}
