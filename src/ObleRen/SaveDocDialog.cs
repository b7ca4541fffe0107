/*
 * Lets the user pick a target folder under their report folder, or an existing report to
 * overwrite, and enter a name and description. Every selection goes through OnNodeSelected. It
 * sets selectNode to the folder, and overwriteNode to the report when a report is picked; editing
 * the name away from that report's name drops the overwrite. OnSave checks the folder and name
 * against the folder's current children on the server. It rejects a clash with a folder and asks
 * before overwriting a different report of the same name. On success the caller reads selectNode,
 * overwriteNode, resName and resDesc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FingertipDataAddin.WebClient;
using ObleRen.Resource;
using ObleRen.Util;

namespace ObleRen
{
    /// <summary>
    /// 发布报表：选择“我的报表”下的目录（或要覆盖的报表），填写名称和描述。
    /// 标题（“发布”/“另发布”）由插件设置。
    /// </summary>
    public class SaveDocDialog : FingertipDataFormBase
    {
        /// <summary>
        /// OnSave rejects any name that contains one of these characters.
        /// </summary>
        private static readonly char[] invalidNameChars = "\\/:*?\"<>|".ToCharArray();

        private CatalogService catalogService;
        private TreeView treeView;
        private TextBox textBoxName;
        private TextBox textBoxDesc;
        private Button buttonOK;
        private Button buttonCancel;

        /// <summary>
        /// 发布到的目录；选中报表时为它的上级目录。
        /// </summary>
        public CatalogTreeNode selectNode;

        /// <summary>
        /// 要覆盖的报表；新建时为 null。
        /// </summary>
        public ICatalogElement overwriteNode;

        /// <summary>
        /// 按“保存”通过检查后的名称和描述。
        /// </summary>
        public string resName;
        public string resDesc;

        public SaveDocDialog(AddinWebConnect conn)
        {
            catalogService = new CatalogService(conn);
            InitializeComponent();
        }

        public string FileName
        {
            set { textBoxName.Text = value; }
        }

        public string ResDesc
        {
            set { textBoxDesc.Text = value; }
        }

        /// <summary>
        /// 清除上次的选择，重新从服务器读取目录树；每次显示对话框时调用。
        /// </summary>
        public void LoadTree()
        {
            // The text boxes are not cleared, so a name or description set through FileName or
            // ResDesc before showing is kept.
            selectNode = null;
            overwriteNode = null;
            resName = null;
            resDesc = null;
            CatalogTreeNode.LoadRoot(treeView, catalogService, FingertipDataAddin.ThisAddin.UserFolderId);
        }

        /// <summary>
        /// 选中 id 的目录，找不到或不是目录时返回 false。
        /// </summary>
        public bool SelectFolder(string id)
        {
            CatalogTreeNode node = CatalogTreeNode.Find(treeView, catalogService, id);
            if (node == null || !node.IsFolder)
                return false;
            SelectNode(node);
            return true;
        }

        /// <summary>
        /// 选中 id 的报表（名称框填入它的名称，并作为要覆盖的报表），找不到或不是报表时返回 false。
        /// </summary>
        public bool SelectReport(string id)
        {
            CatalogTreeNode node = CatalogTreeNode.Find(treeView, catalogService, id);
            if (node == null || !node.IsReport)
                return false;
            SelectNode(node);
            return true;
        }

        private void SelectNode(CatalogTreeNode node)
        {
            treeView.SelectedNode = node;
            // 没有窗口句柄时 AfterSelect 不会触发，这里直接处理（重复处理无妨）
            OnNodeSelected(node);
        }

        private void OnNodeSelected(CatalogTreeNode node)
        {
            if (node == null)
                return;
            if (node.IsReport)
            {
                // 先填名称再记下覆盖对象，名称变化的处理不会把它清掉
                textBoxName.Text = node.Element.name;
                textBoxDesc.Text = node.Element.desc;
                // A report's parent becomes the target folder. If that parent is not a
                // CatalogTreeNode, this is null and OnSave asks for a folder.
                selectNode = node.Parent as CatalogTreeNode;
                overwriteNode = node.Element;
            }
            else
            {
                selectNode = node;
                overwriteNode = null;
            }
        }

        /// <summary>
        /// “保存”：检查目录和名称，同名报表时询问是否覆盖。通过时关闭对话框（DialogResult.OK）并
        /// 返回 true，否则提示并返回 false，对话框保持打开。
        /// </summary>
        public bool OnSave()
        {
            if (selectNode == null)
            {
                ShowMessage(FingertipResource.SaveDocDialog_OnSave_MustSelectDir, MessageBoxButtons.OK);
                return false;
            }
            // The name is trimmed before the checks, so "  a  " is saved as "a" and an all-space
            // name fails as empty.
            string name = textBoxName.Text.Trim();
            if (name.Length == 0 || name.IndexOfAny(invalidNameChars) >= 0)
            {
                ShowMessage(FingertipResource.SaveDocDialog_OnSave_NameErr, MessageBoxButtons.OK);
                return false;
            }

            ICatalogElement sameReport = null;
            // Children are fetched fresh from the server rather than read from the tree, so items
            // added since the tree loaded are seen. Names match exactly and case-sensitively.
            foreach (ICatalogElement child in catalogService.getChildElements(selectNode.NodeId) ?? new ICatalogElement[0])
            {
                if (child == null || child.name != name)
                    continue;
                // A folder with the same name blocks the save at once, and the remaining children
                // are not checked.
                if (child.type == CatalogTreeNode.DIRECTORY)
                {
                    ShowMessage(FingertipResource.SaveDocDialog_OnSave_HasSameName, MessageBoxButtons.OK);
                    return false;
                }
                // If several reports share the name, the last one wins.
                if (child.type == CatalogTreeNode.SPREADSHEET_REPORT)
                    sameReport = child;
            }

            // With no clash this is a new report, even if a report was picked earlier.
            if (sameReport == null)
            {
                overwriteNode = null;
            }
            else if (overwriteNode == null || overwriteNode.id != sameReport.id)
            {
                // The prompt appears only when the clashing report is not the one already picked.
                // Picking a report and keeping its name overwrites it without asking. Answering No
                // keeps the dialog open.
                if (ShowMessage(string.Format(FingertipResource.SaveDocDialog_OnSave_TipOverwrite, name), MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return false;
                overwriteNode = sameReport;
            }

            resName = name;
            resDesc = textBoxDesc.Text;
            // The modal dialog closes only after every result field is filled in.
            DialogResult = DialogResult.OK;
            return true;
        }

        /// <summary>
        /// 显示提示，返回用户的回答。
        /// </summary>
        private DialogResult ShowMessage(string text, MessageBoxButtons buttons)
        {
            // YesNo prompts get a question icon, and every other message gets a warning icon.
            return MessageBox.Show(this, text, FingertipResource.System_Tip, buttons,
                buttons == MessageBoxButtons.YesNo ? MessageBoxIcon.Question : MessageBoxIcon.Warning);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // 对话框会被重复使用，每次显示时清除上次的选择并重新加载
            if (Visible)
            {
                try
                {
                    LoadTree();
                    // 焦点放在名称框，免得目录树获得焦点时自动选中根目录
                    ActiveControl = textBoxName;
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message, MessageBoxButtons.OK);
                }
            }
            base.OnVisibleChanged(e);
        }

        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            CatalogTreeNode.LoadChildren(e.Node, catalogService);
        }

        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A null node or a node that is not a CatalogTreeNode passes through as null, and
            // OnNodeSelected ignores it.
            OnNodeSelected(e.Node as CatalogTreeNode);
        }

        private void textBoxName_TextChanged(object sender, EventArgs e)
        {
            // 改成与选中报表不同的名称后不再覆盖它
            if (overwriteNode != null && textBoxName.Text.Trim() != overwriteNode.name)
                overwriteNode = null;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                // Server errors from inside OnSave are shown here, and the dialog stays open.
                OnSave();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// There is no AcceptButton, so Enter does not save. Cancel closes with DialogResult.Cancel
        /// and leaves the result fields as LoadTree cleared them.
        /// </summary>
        private void InitializeComponent()
        {
            treeView = new TreeView();
            textBoxName = new TextBox();
            textBoxDesc = new TextBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            Label labelName = new Label();
            Label labelDesc = new Label();
            SuspendLayout();
            // 
            // treeView
            // 
            treeView.HideSelection = false;
            treeView.ImageList = CatalogTreeNode.CreateImageList();
            treeView.Location = new Point(12, 12);
            treeView.Name = "treeView";
            treeView.Size = new Size(376, 280);
            treeView.TabIndex = 0;
            treeView.BeforeExpand += treeView_BeforeExpand;
            treeView.AfterSelect += treeView_AfterSelect;
            // 
            // labelName, textBoxName
            // 
            labelName.AutoSize = true;
            labelName.Location = new Point(12, 307);
            labelName.Text = "名称：";
            textBoxName.Location = new Point(60, 304);
            textBoxName.Name = "textBoxName";
            textBoxName.Size = new Size(328, 23);
            textBoxName.TabIndex = 1;
            textBoxName.TextChanged += textBoxName_TextChanged;
            // 
            // labelDesc, textBoxDesc
            // 
            labelDesc.AutoSize = true;
            labelDesc.Location = new Point(12, 341);
            labelDesc.Text = "描述：";
            textBoxDesc.Location = new Point(60, 338);
            textBoxDesc.Multiline = true;
            textBoxDesc.Name = "textBoxDesc";
            textBoxDesc.ScrollBars = ScrollBars.Vertical;
            textBoxDesc.Size = new Size(328, 60);
            textBoxDesc.TabIndex = 2;
            // 
            // buttonOK
            // 
            buttonOK.Location = new Point(220, 412);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(80, 30);
            buttonOK.TabIndex = 3;
            buttonOK.Text = "保存";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(308, 412);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 30);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // SaveDocDialog
            // 
            CancelButton = buttonCancel;
            ClientSize = new Size(400, 454);
            Controls.Add(treeView);
            Controls.Add(labelName);
            Controls.Add(textBoxName);
            Controls.Add(labelDesc);
            Controls.Add(textBoxDesc);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "SaveDocDialog";
            Text = "发布";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
