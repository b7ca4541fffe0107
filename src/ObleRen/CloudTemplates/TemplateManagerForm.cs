/*
 * Dialog that collects a template's metadata and sends it with
 * FingertipDataReportService.saveFingertipDataTemplate under parentId. When editing, the
 * constructor calls LoadTemplate to fill the fields from the catalog node and the server. When
 * creating, Save builds the template bytes and thumbnail from the workbook and sends both as
 * base64 strings. Call setTemplateType before Save when creating a report template, because
 * templateType starts as cloudChart and a new template would otherwise be read from the active
 * chart.
 */
using FingertipDataAddin.WebClient;
using ObleRen.CloudChart;
using ObleRen.Resource;
using ObleRen.Util;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ObleRen.CloudTemplates
{
    /// <summary>
    /// 新建或编辑模板。新建时模板内容取自当前工作簿：图表模板为活动图表（.crtx，缩略图为导出的
    /// PNG），报表模板为 GetReportTemplateData（缩略图画上名称）。编辑时只改名称、作者、场景、
    /// 简介，模板内容和缩略图保持不变。
    /// </summary>
    public class TemplateManagerForm : FingertipDataFormBase
    {
        /// <summary>
        /// The catalog node being edited. Its id goes into the saved template, and its alias or
        /// name is the fallback caption.
        /// </summary>
        private ICatalogElement element;
        private bool isNew;
        private string parentId;
        private TemplatesForm.TemplateType templateType = TemplatesForm.TemplateType.cloudChart;

        private TextBox textBoxName;
        private TextBox textBoxAuthor;
        private TextBox textBoxScenes;
        private TextBox textBoxDesc;
        private PictureBox pictureBoxThumb;
        private Button buttonOK;
        private Button buttonCancel;

        public string TemplateName { get { return textBoxName.Text; } set { textBoxName.Text = value; } }
        public string Author { get { return textBoxAuthor.Text; } set { textBoxAuthor.Text = value; } }
        public string Scenes { get { return textBoxScenes.Text; } set { textBoxScenes.Text = value; } }
        public string Desc { get { return textBoxDesc.Text; } set { textBoxDesc.Text = value; } }

        public TemplateManagerForm(ICatalogElement element, bool isNew, CatalogService catalogService, string parentId)
        {
            InitializeComponent();
            this.element = element;
            this.isNew = isNew;
            this.parentId = parentId;
            if (!isNew && element != null)
                LoadTemplate();
        }

        /// <summary>
        /// Also sets the window title. InitializeComponent sets the chart caption, so a report
        /// dialog shows that caption until this is called.
        /// </summary>
        public void setTemplateType(TemplatesForm.TemplateType type)
        {
            templateType = type;
            Text = type == TemplatesForm.TemplateType.cloudChart ? FingertipResource.SaveChartTemplate : FingertipResource.SaveReportTemplate;
        }

        private void LoadTemplate()
        {
            // The catalog name is shown first so the box is still filled if the server read below
            // fails. The alias takes precedence over the name.
            TemplateName = element.alias ?? element.name;
            try
            {
                var template = new FingertipDataReportService(FingertipDataAddin.ThisAddin.WebConnect).getFingertipDataChartTemplate(element.id);
                if (template == null)
                    return;
                TemplateName = template.alias ?? TemplateName;
                Author = template.author;
                Scenes = template.scenes;
                Desc = template.desc;
                // An empty thumb leaves the picture box blank. A malformed one throws and ends in
                // the silent catch below.
                if (!string.IsNullOrEmpty(template.thumb))
                    pictureBoxThumb.Image = Image.FromStream(new MemoryStream(Convert.FromBase64String(template.thumb)));
            }
            catch
            {
                // 读取失败时只显示目录中的名称。
            }
        }

        /// <summary>
        /// 校验并保存模板，成功返回 true。
        /// </summary>
        public bool Save()
        {
            string name = (TemplateName ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(FingertipResource.MakeFolderForm_Name_Empty, FingertipResource.System_Tip);
                return false;
            }
            // id is null when creating, or when no element was given. In both cases Save sends the
            // template without an id.
            var template = new FingertipDataTemplate()
            {
                id = isNew || element == null ? null : element.id,
                alias = name,
                author = Author,
                scenes = Scenes,
                desc = Desc,
                // 编辑时为 null：服务器保留原有的模板和缩略图。
                template = null,
                thumb = null
            };
            try
            {
                if (isNew)
                {
                    byte[] data;
                    byte[] thumb;
                    if (templateType == TemplatesForm.TemplateType.cloudChart)
                    {
                        // A false result means no chart was active. GetChartTemplateData has
                        // already shown its own message, and the dialog stays open.
                        if (!GetChartTemplateData(name, out data, out thumb))
                            return false;
                    }
                    else
                    {
                        data = FingertipDataAddin.ThisAddin.GetReportTemplateData();
                        // Report templates have no picture of their own, so their thumbnail is the
                        // drawn name.
                        thumb = DrawNameThumb(name);
                    }
                    template.template = Convert.ToBase64String(data);
                    template.thumb = Convert.ToBase64String(thumb);
                    // The preview shows the new thumbnail as soon as it is built, before the
                    // upload.
                    pictureBoxThumb.Image = Image.FromStream(new MemoryStream(thumb));
                }
                // New and edited templates both go through this one call, targeted at parentId.
                new FingertipDataReportService(FingertipDataAddin.ThisAddin.WebConnect).saveFingertipDataTemplate(parentId, template);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, FingertipResource.System_Tip);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 活动图表另存为 .crtx 读出字节，并导出 PNG 作为缩略图。
        /// </summary>
        private bool GetChartTemplateData(string name, out byte[] data, out byte[] thumb)
        {
            data = null;
            thumb = null;
            // ActiveChart is null when no chart is selected, which the check below handles.
            NetOffice.ExcelApi.Chart chart = (FingertipDataAddin.ThisAddin.ActiveWorkbook as NetOffice.ExcelApi._Workbook).ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("请先选中一个图表", FingertipResource.System_Tip);
                return false;
            }
            // GetTempFileName creates an empty file. The .crtx and .png names are built from it,
            // for example x.tmp gives x.tmp.crtx, so the finally block can remove all three.
            string tempFile = Path.GetTempFileName();
            string crtxFile = tempFile + ".crtx";
            string pngFile = tempFile + ".png";
            try
            {
                chart.SaveChartTemplate(crtxFile);
                data = File.ReadAllBytes(crtxFile);
                try
                {
                    // Export failures are ignored here; the check below then falls back to a drawn
                    // thumbnail.
                    chart.Export(pngFile, "PNG");
                }
                catch
                {
                }
                // A PNG that is missing or has zero length is replaced by the drawn-name
                // thumbnail.
                thumb = File.Exists(pngFile) && new FileInfo(pngFile).Length > 0 ? File.ReadAllBytes(pngFile) : DrawNameThumb(name);
            }
            finally
            {
                // Cleanup runs on success and on error. A SaveChartTemplate or read failure still
                // reaches Save's catch after the files are removed.
                DeleteFile(tempFile);
                DeleteFile(crtxFile);
                DeleteFile(pngFile);
            }
            return true;
        }

        /// <summary>
        /// Errors while deleting are swallowed, so cleanup never replaces the outcome of the
        /// caller.
        /// </summary>
        private static void DeleteFile(string file)
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 报表模板的缩略图：200×150 的白底图片，中间写上名称。
        /// </summary>
        private static byte[] DrawNameThumb(string name)
        {
            // The bitmap is 200×150, the same size as pictureBoxThumb.
            using (var bitmap = new Bitmap(200, 150))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font("微软雅黑", 12F))
                using (var pen = new Pen(Color.FromArgb(79, 164, 97), 2))
                using (var format = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.Clear(Color.White);
                    // With a 2 px pen at offset 1, the right edge lands at 1+197=198, so the whole
                    // border stays inside the 200×150 bitmap.
                    g.DrawRectangle(pen, 1, 1, 197, 147);
                    // The name is centred in a 190×140 box with a 5 px margin, so a long name
                    // wraps inside the border.
                    g.DrawString(name, font, Brushes.DimGray, new RectangleF(5, 5, 190, 140), format);
                }
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The dialog closes with OK only after a successful Save.
            if (Save())
                DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Each label and box row is 35 px below the previous one, at tops 15, 50, 85 and 120. The
        /// description box is then given a height of 80, which ends it at 200, just above the
        /// buttons at 205.
        /// </summary>
        private void InitializeComponent()
        {
            textBoxName = new TextBox();
            textBoxAuthor = new TextBox();
            textBoxScenes = new TextBox();
            textBoxDesc = new TextBox();
            pictureBoxThumb = new PictureBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            int top = 15;
            foreach (var pair in new[]
            {
                Tuple.Create("名称：", (Control)textBoxName),
                Tuple.Create("作者：", (Control)textBoxAuthor),
                Tuple.Create("场景：", (Control)textBoxScenes),
                Tuple.Create("简介：", (Control)textBoxDesc)
            })
            {
                var label = new Label() { Text = pair.Item1, AutoSize = true, Location = new Point(15, top + 3) };
                Controls.Add(label);
                pair.Item2.SetBounds(70, top, 230, 25);
                Controls.Add(pair.Item2);
                top += 35;
            }
            textBoxName.Name = "textBoxName";
            textBoxAuthor.Name = "textBoxAuthor";
            textBoxScenes.Name = "textBoxScenes";
            textBoxDesc.Name = "textBoxDesc";
            textBoxDesc.Multiline = true;
            textBoxDesc.ScrollBars = ScrollBars.Vertical;
            textBoxDesc.Height = 80;
            // 
            // pictureBoxThumb
            // 
            pictureBoxThumb.BorderStyle = BorderStyle.FixedSingle;
            pictureBoxThumb.Location = new Point(315, 15);
            pictureBoxThumb.Name = "pictureBoxThumb";
            pictureBoxThumb.Size = new Size(200, 150);
            pictureBoxThumb.SizeMode = PictureBoxSizeMode.Zoom;
            // 
            // buttonOK
            // 
            buttonOK.Location = new Point(317, 205);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(87, 30);
            buttonOK.Text = "确定";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(428, 205);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(87, 30);
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // TemplateManagerForm
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(530, 250);
            Controls.Add(pictureBoxThumb);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            Name = "TemplateManagerForm";
            Text = FingertipResource.SaveChartTemplate;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
