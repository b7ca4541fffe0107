/*
 * Tile for one template that holds its catalog id and parent id. It shows a thumbnail that is
 * either passed in or fetched by LoadImage, and it switches between selected and normal colours.
 * LoadImage does nothing until FingertipDataReportModuleService and an id are set. InitEditMenu
 * attaches an edit and delete menu. After a confirmed edit or delete the tile raises Changed so
 * its owner can reload. Menu actions run through RunMenuAction, so any exception becomes a message
 * box instead of leaving the click handler.
 */
using FingertipDataAddin.WebClient;
using ObleRen.CloudChart;
using ObleRen.Resource;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ObleRen.CloudTemplates
{
    /// <summary>
    /// 模板缩略图面板：上方是缩略图，下方是名称。选中时边框和名称变为绿色；图表模板在右上角
    /// 画一个放大镜，TemplatesForm 在那里（右上角 24 px）打开预览。
    /// </summary>
    public class TemplatePanel : DoubleBufferPanel
    {
        /// <summary>
        /// This is the same green that DrawNameThumb in TemplateManagerForm uses for its border.
        /// </summary>
        private static readonly Color SelectedColor = Color.FromArgb(79, 164, 97);
        private bool _selected;

        public Label label;
        public PictureBox picture;

        /// <summary>
        /// Id also becomes the control's Name in the constructor, so a parent can look up a tile by
        /// id.
        /// </summary>
        public string Id { get; private set; }
        public string ParentId { get; private set; }
        public FingertipDataReportService FingertipDataReportModuleService { get; set; }
        public bool ChartTemplate { get; set; }
        public event EventHandler Changed;

        public bool Selected
        {
            get { return _selected; }
            // The label copies the panel background so the selected strip is solid green behind
            // white text. Invalidate(true) repaints the children and the OnPaint border.
            set
            {
                _selected = value;
                BackColor = _selected ? SelectedColor : Color.White;
                label.BackColor = BackColor;
                label.ForeColor = _selected ? Color.White : Color.Black;
                Invalidate(true);
            }
        }

        public TemplatePanel(string id, string parentId, string name, Image image)
        {
            Id = id;
            ParentId = parentId;
            // Must run before label and picture are touched below.
            InitializeComponent();
            label.Text = name;
            Name = id;
            if (image != null)
                picture.Image = image;
        }

        /// <summary>
        /// 从服务器读取模板的缩略图（thumb 为 base64）。读取失败时保持空白。
        /// </summary>
        public void LoadImage()
        {
            // Without a service or an id the picture keeps whatever image it already has.
            if (FingertipDataReportModuleService == null || string.IsNullOrEmpty(Id))
                return;
            try
            {
                var template = FingertipDataReportModuleService.getFingertipDataChartTemplate(Id);
                if (template == null || string.IsNullOrEmpty(template.thumb))
                    return;
                // Image.FromStream 要求流在图片存续期间保持打开。
                var stream = new MemoryStream(Convert.FromBase64String(template.thumb));
                picture.Image = Image.FromStream(stream);
            }
            catch
            {
                // A decode or server error clears the picture, including any image passed to the
                // constructor.
                picture.Image = null;
            }
        }

        /// <summary>
        /// 管理员的右键菜单：编辑、删除。
        /// </summary>
        public void InitEditMenu(CatalogService catalogService)
        {
            // One menu instance is set on the panel, the label and the picture, so a right-click
            // anywhere on the tile opens it.
            var menu = new ContextMenuStrip();
            var edit = new ToolStripMenuItem() { Name = "edit", Text = "编辑" };
            var delete = new ToolStripMenuItem() { Name = "delete", Text = "删除" };
            edit.Click += (s, e) => RunMenuAction(() => EditTemplate(catalogService));
            delete.Click += (s, e) => RunMenuAction(() => DeleteTemplate(catalogService));
            menu.Items.Add(edit);
            menu.Items.Add(delete);
            ContextMenuStrip = menu;
            label.ContextMenuStrip = menu;
            picture.ContextMenuStrip = menu;
        }

        private static void RunMenuAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, FingertipResource.System_Tip);
            }
        }

        private void EditTemplate(CatalogService catalogService)
        {
            // The node is re-read so the dialog starts from current server values. An unknown id
            // quietly does nothing.
            var element = catalogService.getCatalogElementById(Id);
            if (element == null)
                return;
            // Opened with isNew false, so only the metadata is saved and the template content is
            // left unchanged.
            var dialog = new TemplateManagerForm(element, false, catalogService, ParentId);
            dialog.setTemplateType(ChartTemplate ? TemplatesForm.TemplateType.cloudChart : TemplatesForm.TemplateType.cloudReport);
            if (dialog.ShowDialog() == DialogResult.OK)
                OnChanged();
            dialog.Dispose();
        }

        private void DeleteTemplate(CatalogService catalogService)
        {
            // Anything other than Yes cancels, and Changed is not raised.
            if (MessageBox.Show(FingertipResource.SaveTemplateForm_ConfirmDelete, FingertipResource.System_Tip, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            catalogService.deleteCatalogElement(Id);
            // Reached only if the delete call returned without throwing.
            OnChanged();
        }

        private void OnChanged()
        {
            // The handler is copied to a local so one that unsubscribes between the check and the
            // call cannot cause a null call.
            var handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(_selected ? SelectedColor : Color.LightGray, 1))
            {
                // The frame is drawn at Width-1 and Height-1 so the 1 px frame stays inside the
                // control.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// 图表模板在缩略图右上角画放大镜（预览）标记。
        /// </summary>
        private void Picture_Paint(object sender, PaintEventArgs e)
        {
            if (!ChartTemplate)
                return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The mark is 24 px wide and 4 px in from the right edge. With the picture width of
            // 194, x is 166.
            int x = picture.Width - 24 - 4;
            int y = 2;
            // A half-transparent white backing (alpha 160) keeps the mark readable over any
            // thumbnail.
            using (var back = new SolidBrush(Color.FromArgb(160, Color.White)))
            {
                g.FillRectangle(back, x, y, 24, 22);
            }
            using (var pen = new Pen(Color.FromArgb(35, 141, 57), 2))
            {
                g.DrawEllipse(pen, x + 4, y + 3, 11, 11);
                // The handle runs from the lens's lower right out to (x+19, y+18).
                g.DrawLine(pen, x + 13, y + 12, x + 19, y + 18);
            }
        }

        /// <summary>
        /// The picture covers y 3–138 and the label y 140–167 inside the 200×170 tile, which leaves
        /// a 3 px frame for the selection colour.
        /// </summary>
        private void InitializeComponent()
        {
            label = new Label();
            picture = new PictureBox();
            SuspendLayout();
            // 
            // picture
            // 
            picture.Location = new Point(3, 3);
            picture.Name = "picture";
            picture.Size = new Size(194, 135);
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            picture.BackColor = Color.White;
            picture.Paint += Picture_Paint;
            // 
            // label
            // 
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Location = new Point(3, 140);
            label.Name = "label";
            label.Size = new Size(194, 27);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.BackColor = Color.White;
            // 
            // TemplatePanel
            // 
            BackColor = Color.White;
            Size = new Size(200, 170);
            Controls.Add(picture);
            Controls.Add(label);
            ResumeLayout(false);
        }
    }
}
