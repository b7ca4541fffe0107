/*
 * A dialog for browsing cloud chart or report templates, grouped into series read from a catalog
 * service, and confirming one with OK. The constructor maps the command id to a template type, a
 * title and a catalog node id. InitPanelAllTypes then fills the left panelType with a "favorite"
 * entry and one entry per series under that node, and selects the first. Type_Click rebuilds
 * panelMain's TemplatePanel tiles for the chosen series, and ResizeTemplates flows them into rows.
 * Selecting a tile enables OK, and clicking its top-right corner opens a preview overlay with Back
 * and favourite buttons; the admin user also gets context menus to add, edit or delete entries.
 */
using Newtonsoft.Json;
using ObleRen.CloudTemplates;
using ObleRen.Resource;
using ObleRen.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObleRen.CloudChart
{
    public class TemplatesForm : FingertipDataFormBase
    {
        /// <summary>
        /// Backing field for SelectedTemplate; assign through the property so buttonOK stays in
        /// step with it.
        /// </summary>
        private TemplatePanel _SelectedTemplate;
        AddinWebConnect addinWebConnect;
        global::FingertipDataAddin.WebClient.CatalogService catalogService;
        private Panel panelType;
        private Panel panelMain;
        private Button buttonOK;
        private Button buttonCancel;
        private Button buttonBack;
        private Button buttonFavorite;
        private IContainer components = null;
        /// <summary>
        /// Series entry currently highlighted in panelType. Its Tag holds the catalog id or
        /// "favorite" and its Name the display name; the context menus and Type_Click read both.
        /// </summary>
        public Panel selectedPanel { get; set; }

        /// <summary>
        /// Setting this enables OK only when a tile is selected, so a null value greys the OK
        /// button out.
        /// </summary>
        public TemplatePanel SelectedTemplate
        {
            get { return _SelectedTemplate; }
            set
            {
                _SelectedTemplate = value;
                buttonOK.Enabled = _SelectedTemplate != null;
            }
        }
        /// <summary>
        /// Tiles currently shown in panelMain; Type_Click disposes each one and its image before it
        /// loads the next series.
        /// </summary>
        List<TemplatePanel> templates = new List<TemplatePanel>();

        public global::FingertipDataAddin.WebClient.FingertipDataReportService FingertipDataReportModuleService { get; private set; }
        /// <summary>
        /// True only for cloudChart; this decides the nodeId prefix, the tile hover cursor and the
        /// preview picture's top offset.
        /// </summary>
        public bool ChartTemplate { get { return templateType == TemplateType.cloudChart; } }
        private TemplateType templateType { get; set; }

        public enum TemplateType
        {
            cloudReport, cloudChart
        }

        private string nodeId { get; set; }
        /// <summary>
        /// When true, Type_Click rebuilds the tiles even if its sender is already the selected
        /// entry.
        /// </summary>
        private bool panelMainEditing { get; set; }
        /// <summary>
        /// Ids of favourited templates, loaded when the favourites entry is shown and then updated
        /// locally by buttonFavorite_Click; null until either of those runs.
        /// </summary>
        private List<string> favoriteIds { get; set; }
        /// <summary>
        /// Set when a favourite is toggled while the favourites list is showing, so that Back_Click
        /// reloads that list.
        /// </summary>
        private bool needRefreshFavorite { get; set; }

        public TemplatesForm(AddinWebConnect addinWebConnect, string id)
        {
            InitializeComponent();
            // An id not listed here leaves templateType at its default cloudReport (the first enum
            // member) and keeps the title set in InitializeComponent.
            switch (id)
            {
                case "FingertipDataAddIn.chart.classificationcomparison":
                    templateType = TemplateType.cloudChart;
                    Text = "分类比较";
                    break;
                case "FingertipDataAddIn.chart.timeseries":
                    templateType = TemplateType.cloudChart;
                    Text = "时间序列";
                    break;
                case "FingertipDataAddIn.chart.constitute":
                    templateType = TemplateType.cloudChart;
                    Text = "构成";
                    break;
                case "FingertipDataAddIn.chart.frequencyanddistribution":
                    templateType = TemplateType.cloudChart;
                    Text = "描述性统计";
                    break;
                case "FingertipDataAddIn.chart.association":
                    templateType = TemplateType.cloudChart;
                    Text = "相关性";
                    break;
                case "FingertipDataAddIn.chart.difference":
                    templateType = TemplateType.cloudChart;
                    Text = "差异";
                    break;
                case "FingertipDataAddIn.report.informationMap":
                    templateType = TemplateType.cloudReport;
                    Text = "信息图";
                    break;
                case "FingertipDataAddIn.report.dashboard":
                    templateType = TemplateType.cloudReport;
                    Text = "仪表盘";
                    break;
            }

            // Example: "FingertipDataAddIn.chart.timeseries" becomes "_timeseries", then
            // "_TIMESERIES", giving nodeId "FTD_TIMESERIES".
            if (ChartTemplate)
                nodeId = "FTD" + id.Replace("FingertipDataAddIn.chart.", "_").ToUpper();
            else
                nodeId = "FTD" + id.Replace("FingertipDataAddIn.report.", "_").ToUpper();

            this.addinWebConnect = addinWebConnect;
            // Wheel input on the form scrolls panelMain; see Panel_MouseWheel.
            MouseWheel += Panel_MouseWheel;
            catalogService = new global::FingertipDataAddin.WebClient.CatalogService(addinWebConnect);
            FingertipDataReportModuleService = new global::FingertipDataAddin.WebClient.FingertipDataReportService(addinWebConnect);
            panelMain.BackColor = Color.GhostWhite;

            // Must run last, because it calls Type_Click, which uses both services and nodeId set
            // above.
            InitPanelAllTypes();
        }


        /// <summary>
        /// panelMain's admin menu. "add" opens TemplateManagerForm for the selected series and, on
        /// OK, reloads it; panelMainEditing is needed because the sender is already selectedPanel,
        /// which Type_Click would otherwise skip.
        /// </summary>
        private void ContextMenuStrip_ItemClicked_panelMain(object sender, ToolStripItemClickedEventArgs e)
        {
            panelMainEditing = true;
            switch (e.ClickedItem.Name)
            {
                case "add":
                    var dialog = new TemplateManagerForm(null, true, catalogService, selectedPanel.Tag as string);
                    dialog.setTemplateType(templateType);
                    if (dialog.ShowDialog() == DialogResult.OK)
                        Type_Click(selectedPanel, null);
                    dialog.Dispose();
                    break;
            }
            panelMainEditing = false;
        }

        /// <summary>
        /// Handles the admin menu on panelType. Add and edit open SeriesManagerForm (edit passes
        /// the selected series' id and name), and any accepted change rebuilds every series entry.
        /// </summary>
        private void ContextMenuStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            SeriesManagerForm dialog = null;
            bool refresh = false;
            switch (e.ClickedItem.Name)
            {
                case "add":
                    dialog = new SeriesManagerForm(catalogService, null, nodeId, null, templateType);
                    dialog.ShowDialog();
                    refresh = dialog.DialogResult == DialogResult.OK;
                    break;
                case "edit":
                    dialog = new SeriesManagerForm(catalogService, selectedPanel.Tag as string, nodeId, selectedPanel.Name, templateType);
                    dialog.ShowDialog();
                    refresh = dialog.DialogResult == DialogResult.OK;
                    break;
                case "delete":
                    // A series that still has child templates is not deleted; the user is told and
                    // nothing refreshes.
                    var items = catalogService.getChildElements(selectedPanel.Tag as string);
                    if (items.Length > 0)
                    {
                        MessageBox.Show("该系列存在模板，请删除子模板后再操作！");
                        break;
                    }
                    if (MessageBox.Show(FingertipResource.NewReportForm_Delete, FingertipResource.NewReportForm_Warning, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        refresh = true;
                        catalogService.deleteCatalogElement(selectedPanel.Tag as string);
                    }
                    break;
            }
            // dialog stays null on the delete path, hence the null-conditional.
            dialog?.Dispose();
            if (refresh)
                InitPanelAllTypes();
        }
        /// <summary>
        /// Rebuilds the left series list from the catalog and, for the admin user, the context
        /// menus; then selects the first entry, which loads its tiles.
        /// </summary>
        private void InitPanelAllTypes()
        {
            int typeTop = 15;
            var seriesElements = catalogService.getChildElements(nodeId);
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            // Reserves scrollbar width only when the entries may not fit. Example: 5 series gives
            // 40 + 60 * 4 = 280, so with a 382 px panel the width is 0.
            if (panelType.ClientRectangle.Height > 40 + 60 * (seriesElements.Length - 1))
                scrollBarWidth = 0;
            // Old entries are removed here and rebuilt below, so selectedPanel must be reset
            // before reselecting.
            panelType.Controls.Clear();
            if (FingertipDataAddin.ThisAddin.UserName == "admin")
            {
                panelType.ContextMenuStrip = new ContextMenuStrip();
                panelType.ContextMenuStrip.ItemClicked += ContextMenuStrip_ItemClicked;//添加事件
                panelType.ContextMenuStrip.Items.Add(new ToolStripMenuItem() { Name = "add", Text = "添加系列" });
                if (seriesElements.Length > 0)
                {
                    panelType.ContextMenuStrip.Items.Add(new ToolStripMenuItem() { Name = "edit", Text = "编辑系列" });
                    panelType.ContextMenuStrip.Items.Add(new ToolStripMenuItem() { Name = "delete", Text = "删除系列" });
                }

                //右键菜单
                panelMain.ContextMenuStrip = new ContextMenuStrip();
                panelMain.ContextMenuStrip.ItemClicked += ContextMenuStrip_ItemClicked_panelMain;//添加事件
                NetOffice.ExcelApi.Chart chart = FingertipDataAddin.ThisAddin.ActiveWorkbook.ActiveChart;
                // panelMain "add" is offered only when the workbook has an active chart, or for
                // report templates.
                if (chart != null || templateType == TemplateType.cloudReport)
                {
                    panelMain.ContextMenuStrip.Items.Add(new ToolStripMenuItem() { Name = "add", Text = "添加" });
                }
            }

            // Favourites is always added first, so panelType.Controls[0] is the favourites entry;
            // the reselect below and Back_Click rely on this.
            InitPanelType("favorite", "我的收藏", ref typeTop, scrollBarWidth);
            foreach (var item in seriesElements)
            {
                InitPanelType(item.id, item.alias ?? item.name, ref typeTop, scrollBarWidth);
            }

            //初始选中第一个
            selectedPanel = null;
            // selectedPanel was just nulled, so Type_Click will not skip this entry as already
            // selected.
            if (panelType.Controls.Count > 0)
            {
                Type_Click(panelType.Controls[0], null);
            }
        }
        /// <summary>
        /// Adds one 25 px high entry at typeTop and moves typeTop down by 35, so entries are
        /// stacked 35 px apart. Tag keeps the id and Name the display text.
        /// </summary>
        private void InitPanelType(string id, string name, ref int typeTop, int scrollBarWidth)
        {
            var panel = new DoubleBufferPanel();
            panel.AutoSize = true;
            panelType.Controls.Add(panel);
            // Width leaves room for the vertical scrollbar when InitPanelAllTypes reserved one.
            panel.SetBounds(0, typeTop, panelType.ClientRectangle.Width - scrollBarWidth, 25);
            var label = new Label();
            label.ForeColor = Color.White;
            label.Text = name;
            panel.Name = name;
            panel.Controls.Add(label);
            label.AutoSize = true;
            label.Top = 10;
            label.Left = 5;
            // The label covers most of the entry, so both get the handlers; each handler climbs
            // from the label to its parent Panel.
            panel.MouseEnter += Type_Enter;
            panel.MouseLeave += Type_Leave;
            label.MouseEnter += Type_Enter;
            label.MouseLeave += Type_Leave;

            panel.Tag = id;
            panel.Click += Type_Click;
            label.Click += Type_Click;
            typeTop += 35;
        }
        /// <summary>
        /// Wires a tile's mouse events on the tile, its label and its picture, registers it in
        /// templates and panelMain, then loads its image.
        /// </summary>
        private void InitTemplate(TemplatePanel template)
        {
            //View template info
            template.FingertipDataReportModuleService = FingertipDataReportModuleService;
            template.ChartTemplate = ChartTemplate;
            templates.Add(template);
            template.MouseDown += ReportTemplate_Select;
            template.MouseMove += ReportTemplate_Move;
            template.picture.MouseMove += ReportTemplate_Move;
            template.label.MouseDown += ReportTemplate_Select;
            template.picture.MouseDown += ReportTemplate_Select;
            template.Click += ReportTemplate_Click;
            template.label.Click += ReportTemplate_Click;
            template.picture.Click += ReportTemplate_Click;

            panelMain.Controls.Add(template);

            //Load template image
            template.LoadImage();
        }

        /// <summary>
        /// Reloads the current series after a tile edit: nulling selectedPanel first stops
        /// Type_Click's same-entry check from skipping the reload.
        /// </summary>
        private void ReportTemplate_Changed(object sender, EventArgs e)
        {
            var temp = selectedPanel;
            selectedPanel = null;
            Type_Click(temp, e);
            selectedPanel = temp;
        }



        //选择cat
        private void Type_Click(object sender, EventArgs e)
        {
            // Clicks may come from the label; climb to the DoubleBufferPanel entry that owns it.
            while (!(sender is Panel))
                sender = (sender as Control).Parent;
            // Re-clicking the selected entry does nothing unless panelMainEditing forces a reload.
            if (sender == selectedPanel && !panelMainEditing)//避免双击放大还原时重新创建对象的问题
                return;

            if (selectedPanel != null)
            {
                selectedPanel.BackColor = Color.Transparent;
            }
            // Clears the tile selection, which also disables OK.
            SelectedTemplate = null;

            selectedPanel = (sender as Panel);
            selectedPanel.BackColor = Color.FromArgb(79, 164, 97);

            // panelMain is hidden while rebuilding and its scroll reset to 0, because
            // ResizeTemplates offsets positions by the current scroll value.
            panelMain.Visible = false;
            panelMain.VerticalScroll.Value = 0;
            panelMain.Controls.Clear();
            // Images are disposed along with the tiles so their resources are released on each
            // series change.
            templates.ForEach(t => { t.picture.Image?.Dispose(); t.Dispose(); });
            templates.Clear();
            // Starts empty, so a failed favourites request leaves no tiles.
            global::FingertipDataAddin.WebClient.ICatalogElement[] elements = new global::FingertipDataAddin.WebClient.ICatalogElement[0];
            if (selectedPanel.Tag as string == "favorite")
            {
                //我的收藏
                try
                {
                    // Any failure here is swallowed; favoriteIds then keeps its earlier value.
                    elements = FingertipDataReportModuleService.getFavoriteICatalogElements(nodeId).ToArray();
                    favoriteIds = elements.Select(a => a.id).ToList();
                }
                catch { }

            }
            else
            {
                elements = catalogService.getChildElements(selectedPanel.Tag as string);
            }
            foreach (var item in elements)
            {
                var template = new TemplatePanel(item.id, selectedPanel.Tag as string, item.alias ?? item.name, null);
                InitTemplate(template);
                // Tile edit menus are given to the admin user only, and never in the favourites
                // list.
                if (FingertipDataAddin.ThisAddin.UserName == "admin" && selectedPanel.Tag as string != "favorite")
                {
                    template.InitEditMenu(catalogService);
                }
                template.Changed += new EventHandler(ReportTemplate_Changed);
            }
            // Entry widths are changed only for user clicks; calls from code pass a null e.
            ResizeTemplates(e != null);
            panelMain.Visible = true;
        }
        private void Type_Leave(object sender, EventArgs e)
        {
            while (!(sender is Panel))
                sender = (sender as Control).Parent;
            var panel = sender as Panel;
            if (panel != selectedPanel)
                panel.BackColor = Color.Transparent;
        }
        private void Type_Enter(object sender, EventArgs e)
        {
            while (!(sender is Panel))
                sender = (sender as Control).Parent;
            var panel = sender as Panel;
            if (panel != selectedPanel)
                panel.BackColor = Color.FromArgb(10, 99, 50);
        }

        /// <summary>
        /// 面板鼠标移动事件
        /// </summary>
        private void ReportTemplate_Move(object sender, MouseEventArgs e)
        {
            // The hover cursor is only shown for chart templates.
            if (!ChartTemplate)
                return;
            //鼠标移动
            if (sender is PictureBox)
                sender = (sender as PictureBox).Parent;
            var template = sender as TemplatePanel;
            template.Cursor = Cursors.Default;
            template.picture.Cursor = Cursors.Default;
            // Hand cursor over the top-right corner: X beyond width - 34 and Y under 24. For a 200
            // px tile that is X > 166.
            if (e.X > template.Width - 24 - 10 && e.Y < 24)
            {
                template.Cursor = Cursors.Hand;
                template.picture.Cursor = Cursors.Hand;
            }

            // Invalidate makes the tile repaint after the cursor change.
            template.Invalidate();
        }

        /// <summary>
        /// 面板预览
        /// </summary>
        private void ReportTemplate_Click(object sender, EventArgs e)
        {
            // MouseDown fires before Click, so ReportTemplate_Select has already set
            // SelectedTemplate to the clicked tile.
            if (SelectedTemplate != null && (e as MouseEventArgs).Button == MouseButtons.Left)
            {
                //预览
                MouseEventArgs me = e as MouseEventArgs;
                // The preview hotspot is the right 34 px and the top 34 px of the selected tile.
                if (me.X > SelectedTemplate.Width - 24 - 10 && me.Y < 34)
                {
                    // Fetches the full template record for the name, author, description and
                    // thumbnail.
                    var template = FingertipDataReportModuleService.getFingertipDataChartTemplate(SelectedTemplate.Id);

                    // Overlay covering the form down to panelType's height; Back_Click finds and
                    // removes it by the name "preview".
                    var panel = new Panel();
                    panel.Name = "preview";  //标记是预览，预览不缩放，还原的时候通过name过滤
                    Controls.Add(panel);
                    panel.SetBounds(0, 0, ClientRectangle.Width, panelType.Height);
                    panel.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    panel.BringToFront();

                    var picture = new PictureBox();
                    panel.Controls.Add(picture);
                    // The picture sits 70 px down for charts and 60 px for reports.
                    int height = 70;
                    if (!ChartTemplate)
                        height -= 10;
                    picture.SetBounds(80, height, 495, panelMain.Height - 90);
                    picture.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                    // Image.FromStream needs its stream to stay open for the image's lifetime, so
                    // the stream is left open here.
                    var stream = new MemoryStream(Convert.FromBase64String(template.thumb));
                    picture.Image = Image.FromStream(stream);
                    picture.BringToFront();

                    Font font = new Font("微软雅黑", 10);
                    // Text labels start 15 px right of the picture and 50 px below its top.
                    var left = picture.Location.X + picture.Width + 15;
                    var top = picture.Location.Y + 50;
                    var label = new Label();
                    panel.Controls.Add(label);
                    label.Font = font;
                    label.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    label.Text = $"名称：{template.alias}";
                    label.Location = new System.Drawing.Point(left, top);
                    label.AutoSize = true;
                    // A maximum width of 250 with height 0 wraps text at 250 px without a height
                    // limit, so each next label is placed below the previous label's real height
                    // plus 10.
                    label.MaximumSize = new System.Drawing.Size(250, 0);
                    label.BringToFront();

                    var label2 = new Label();
                    label2.Font = font;
                    panel.Controls.Add(label2);
                    label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    label2.Text = $"作者：{template.author}";
                    top += label.Height + 10;
                    label2.Location = new System.Drawing.Point(left, top);
                    label2.AutoSize = true;
                    label2.MaximumSize = new System.Drawing.Size(250, 0);
                    label2.BringToFront();

                    var label3 = new Label();
                    label3.Font = font;
                    panel.Controls.Add(label3);
                    label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    top += label2.Height + 10;
                    label3.Location = new System.Drawing.Point(left, top);
                    label3.Text = $"简介：{template.scenes ?? ""}{template.desc}";
                    label3.AutoSize = true;
                    label3.MaximumSize = new System.Drawing.Size(250, 0);
                    label3.BringToFront();

                    // Back and the favourite button are shown only while a preview is open.
                    buttonBack.Visible = true;

                    // Text follows the local favoriteIds, not a fresh server query; null when the
                    // favourites never loaded.
                    buttonFavorite.Text = favoriteIds != null && favoriteIds.Contains(SelectedTemplate.Id) ? "取消收藏" : "收藏";
                    buttonFavorite.Visible = true;
                }
            }
        }
        /// <summary>
        /// Selects the tile under the mouse, climbing from its label or picture, and swaps the
        /// Selected flag from the old tile to the new one.
        /// </summary>
        public void ReportTemplate_Select(object sender, MouseEventArgs e)
        {
            while (!(sender is TemplatePanel))
                sender = (sender as Control).Parent;

            // Pressing the same tile again keeps the selection unchanged.
            if (sender == SelectedTemplate)
                return;

            if (SelectedTemplate != null)
                SelectedTemplate.Selected = false;

            SelectedTemplate = sender as TemplatePanel;

            SelectedTemplate.Selected = true;
        }
        private void Back_Click(object sender, EventArgs e)
        {
            // Finds the overlay by the name set when it was created, and frees it with its image.
            Control preview = Controls["preview"];
            Controls.RemoveByKey("preview");
            if (preview != null)
            {
                preview.Controls.OfType<PictureBox>().First().Image?.Dispose();
                preview.Dispose();
            }
            buttonBack.Visible = false;
            buttonFavorite.Visible = false;
            // A favourite was toggled while favourites were shown, so that list is reloaded now
            // that the preview is gone.
            if (needRefreshFavorite)
            {
                panelMainEditing = true;
                // Controls[0] is the favourites entry; panelMainEditing forces the reload even
                // though it is already selected.
                Type_Click(panelType.Controls[0], null);
                panelMainEditing = false;
                needRefreshFavorite = false;
            }
        }

        /// <summary>
        /// Flows the tiles left to right from x = 26, gap 15, wrapping when fewer than 26 px would
        /// remain. Example: in a 745 px panel with 200 px tiles, x runs 26, 241, 456; at 671 there
        /// would be -126 px left, so the next tile wraps and three tiles fit per row.
        /// </summary>
        private void ResizeTemplates(bool changeTypesWidth = true)
        {
            int left = 26;
            int top = 10;
            int horizontalGap = 15;
            int verticalGap = 15;
            int x = left;
            // Child positions in a scrolled panel are relative to the visible area, so the scroll
            // value is subtracted.
            int y = top - panelMain.VerticalScroll.Value;
            foreach (TemplatePanel template in panelMain.Controls)
            {
                // A tile is never wrapped while it is the first in its row, so a tile wider than
                // the panel does not trigger an endless wrap.
                if (x != left && panelMain.Width - (x + template.Width) < left)
                {
                    x = left;
                    y += verticalGap + template.Height;
                }
                template.Left = x;
                template.Top = y;
                x += template.Width + horizontalGap;
            }

            // Stretches every series entry to the current panelType width when it changes.
            if (changeTypesWidth)
            {
                foreach (Control item in panelType.Controls)
                {
                    item.Width = panelType.ClientRectangle.Width;
                }
            }
        }

        /// <summary>
        /// Moves panelMain's scroll by the wheel delta, clamped to the scroll range; for example,
        /// one notch up (delta 120) at value 300 gives 180, and at 50 it stops at the minimum.
        /// </summary>
        public void Panel_MouseWheel(object sender, MouseEventArgs e)
        {
            int i = panelMain.VerticalScroll.Value - e.Delta;
            i = Math.Max(panelMain.VerticalScroll.Minimum, i);
            i = Math.Min(panelMain.VerticalScroll.Maximum, i);
            panelMain.VerticalScroll.Value = i;
            panelMain.Refresh();
            panelMain.Invalidate();
            panelMain.Update();
        }

        #region Form Event
        private void TemplatesForm_Resize(object sender, EventArgs e)
        {
            ResizeTemplates();
        }
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the form when it is shown modally.
            this.DialogResult = DialogResult.Cancel;
        }
        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }
        /// <summary>
        /// Adds the selected template to favourites under nodeId, or removes it if it is already
        /// there, and keeps favoriteIds and the button text in step with the server call.
        /// </summary>
        private void buttonFavorite_Click(object sender, EventArgs e)
        {
            if (favoriteIds == null)
                favoriteIds = new List<string>();
            if (!favoriteIds.Contains(SelectedTemplate.Id))
            {
                //添加收藏
                var favorite = new global::FingertipDataAddin.WebClient.FingerTipsDataFavorite()
                {
                    resid = SelectedTemplate.Id,
                    pid = nodeId
                };
                FingertipDataReportModuleService.addFavorite(favorite);
                buttonFavorite.Text = "取消收藏";
                favoriteIds.Add(SelectedTemplate.Id);
            }
            else
            {
                FingertipDataReportModuleService.deleteFavorite(SelectedTemplate.Id);
                buttonFavorite.Text = "收藏";
                favoriteIds.Remove(SelectedTemplate.Id);
            }
            // Favourites shown behind the preview are now stale; Back_Click reloads them.
            if (selectedPanel.Tag.ToString() == "favorite")
            {
                needRefreshFavorite = true;
            }
        }

        #endregion

        /// <summary>
        /// components is null unless designer components were added, hence the check.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout: series list on the left, tile area to its right, and OK,
        /// Cancel, Back and Favourite buttons along the bottom, with Back and Favourite hidden
        /// until a preview opens.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TemplatesForm));
            panelType = new Panel();
            panelMain = new Panel();
            buttonOK = new Button();
            buttonCancel = new Button();
            buttonBack = new Button();
            buttonFavorite = new Button();
            SuspendLayout();
            // 
            // panelType
            // 
            panelType.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            panelType.AutoScroll = true;
            panelType.BackColor = Color.FromArgb(35, 141, 57);
            panelType.Location = new System.Drawing.Point(0, 0);
            panelType.Margin = new Padding(2, 3, 2, 3);
            panelType.Name = "panelType";
            panelType.Size = new System.Drawing.Size(194, 382);
            panelType.TabIndex = 4;
            // 
            // panelMain
            // 
            panelMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panelMain.AutoScroll = true;
            panelMain.BackColor = SystemColors.Window;
            panelMain.Location = new System.Drawing.Point(194, 0);
            panelMain.Margin = new Padding(2, 3, 2, 3);
            panelMain.Name = "panelMain";
            panelMain.Size = new System.Drawing.Size(745, 382);
            panelMain.TabIndex = 3;
            // 
            // buttonOK
            // 
            buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOK.Location = new System.Drawing.Point(727, 411);
            buttonOK.Margin = new Padding(3, 4, 3, 4);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(87, 33);
            buttonOK.TabIndex = 5;
            buttonOK.Text = "插入";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(838, 411);
            buttonCancel.Margin = new Padding(3, 4, 3, 4);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(87, 33);
            buttonCancel.TabIndex = 5;
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // buttonBack
            // 
            buttonBack.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonBack.Location = new System.Drawing.Point(108, 411);
            buttonBack.Margin = new Padding(3, 4, 3, 4);
            buttonBack.Name = "buttonBack";
            buttonBack.Size = new System.Drawing.Size(87, 33);
            buttonBack.TabIndex = 5;
            buttonBack.Text = "返回";
            buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Visible = false;
            buttonBack.Click += Back_Click;
            // 
            // buttonFavorite
            // 
            buttonFavorite.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonFavorite.Location = new System.Drawing.Point(229, 411);
            buttonFavorite.Margin = new Padding(3, 4, 3, 4);
            buttonFavorite.Name = "buttonFavorite";
            buttonFavorite.Size = new System.Drawing.Size(87, 33);
            buttonFavorite.TabIndex = 5;
            buttonFavorite.Text = "收藏";
            buttonFavorite.UseVisualStyleBackColor = true;
            buttonFavorite.Visible = false;
            buttonFavorite.Click += buttonFavorite_Click;
            // 
            // TemplatesForm
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(939, 461);
            Controls.Add(buttonCancel);
            Controls.Add(buttonFavorite);
            Controls.Add(buttonBack);
            Controls.Add(buttonOK);
            Controls.Add(panelType);
            Controls.Add(panelMain);
            Font = new Font("微软雅黑", 9F);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 4, 3, 4);
            MinimizeBox = false;
            Name = "TemplatesForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "柱形图";
            Resize += TemplatesForm_Resize;
            ResumeLayout(false);
        }
    }
}
