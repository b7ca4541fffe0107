/*
 * Shows a modal picker over the user's report folder on the server and returns the chosen
 * spreadsheet report in selectResource. Each time the dialog becomes visible, the tree is rebuilt
 * from the root folder id. A folder fetches its children only on first expansion, replacing a
 * placeholder node. The Open button, the Enter key and a double-click on a report all go through
 * OnOpen, which sets DialogResult.OK only for report nodes. Find climbs an id's parent chain to
 * the root, then loads each level downward, so SelectReport can preselect a report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FingertipDataAddin.WebClient;
using ObleRen.Resource;
using ObleRen.Util;

namespace ObleRen
{
    /// <summary>
    /// 打开报表：用户“我的报表”目录下的目录和报表，目录展开时才向服务器取下级。
    /// </summary>
    public class OpenDocDialog : FingertipDataFormBase
    {
        /// <summary>
        /// Created once per dialog and reused for every root load and folder expansion.
        /// </summary>
        private CatalogService catalogService;
        private TreeView treeView;
        private Button buttonOK;
        private Button buttonCancel;

        /// <summary>
        /// 选中的报表，按“打开”之前为 null。
        /// </summary>
        public ICatalogElement selectResource;

        public OpenDocDialog(AddinWebConnect conn)
        {
            catalogService = new CatalogService(conn);
            InitializeComponent();
        }

        /// <summary>
        /// 重新从服务器读取目录树；每次显示对话框时调用。
        /// </summary>
        public void LoadTree()
        {
            // Cleared before loading, so reusing the dialog and then cancelling does not hand back
            // the previous pick.
            selectResource = null;
            CatalogTreeNode.LoadRoot(treeView, catalogService, FingertipDataAddin.ThisAddin.UserFolderId);
        }

        /// <summary>
        /// 选中 id 对应的报表（沿途展开目录），找不到或不是报表时返回 false。
        /// </summary>
        public bool SelectReport(string id)
        {
            // Find may call the server once per ancestor and expands folders on the way down, so
            // the tree's expanded state can change even when this returns false.
            CatalogTreeNode node = CatalogTreeNode.Find(treeView, catalogService, id);
            if (node == null || !node.IsReport)
                return false;
            treeView.SelectedNode = node;
            return true;
        }

        /// <summary>
        /// “打开”：选中报表时关闭对话框（DialogResult.OK）并返回 true，否则提示并返回 false。
        /// </summary>
        public bool OnOpen()
        {
            CatalogTreeNode node = treeView.SelectedNode as CatalogTreeNode;
            if (node == null || !node.IsReport)
            {
                ShowMessage(FingertipResource.OpenDocDialog_MustSelectReport);
                return false;
            }
            selectResource = node.Element;
            // selectResource is set before DialogResult, which closes the modal dialog, so the
            // caller sees it once ShowDialog returns.
            DialogResult = DialogResult.OK;
            return true;
        }

        /// <summary>
        /// 显示提示。
        /// </summary>
        private void ShowMessage(string text)
        {
            MessageBox.Show(this, text, FingertipResource.System_Tip);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            // 对话框会被重复使用，每次显示时重新加载
            if (Visible)
            {
                // Server errors are shown instead of thrown. The tree may then be empty or hold
                // only the root, and the dialog stays open.
                try
                {
                    LoadTree();
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message);
                }
            }
            base.OnVisibleChanged(e);
        }

        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Runs before every expansion, but LoadChildren returns at once for a folder that is
            // already loaded, so the server is asked only the first time.
            CatalogTreeNode.LoadChildren(e.Node, catalogService);
        }

        private void treeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            CatalogTreeNode node = e.Node as CatalogTreeNode;
            if (node != null && node.IsReport)
            {
                treeView.SelectedNode = node;
                // Goes through the same path as the button, so a double-click gets the same checks
                // and result.
                OnOpen();
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            OnOpen();
        }

        /// <summary>
        /// AcceptButton makes Enter run buttonOK_Click. The Cancel button's DialogResult closes the
        /// dialog without touching selectResource.
        /// </summary>
        private void InitializeComponent()
        {
            treeView = new TreeView();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // treeView
            // 
            treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeView.HideSelection = false;
            treeView.ImageList = CatalogTreeNode.CreateImageList();
            treeView.Location = new Point(12, 12);
            treeView.Name = "treeView";
            treeView.Size = new Size(376, 366);
            treeView.TabIndex = 0;
            treeView.BeforeExpand += treeView_BeforeExpand;
            treeView.NodeMouseDoubleClick += treeView_NodeMouseDoubleClick;
            // 
            // buttonOK
            // 
            buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOK.Location = new Point(220, 390);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(80, 30);
            buttonOK.TabIndex = 1;
            buttonOK.Text = "打开";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(308, 390);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 30);
            buttonCancel.TabIndex = 2;
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // OpenDocDialog
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(400, 432);
            Controls.Add(treeView);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "OpenDocDialog";
            Text = "打开";
            ResumeLayout(false);
        }
    }

    /// <summary>
    /// 目录树的节点：一个目录（DIRECTORY）或报表（SPREADSHEET_REPORT）。目录在第一次展开时才
    /// 读取下级，在此之前挂一个占位子节点以显示展开符号。
    /// </summary>
    public class CatalogTreeNode : TreeNode
    {
        public const string DIRECTORY = "DIRECTORY";
        public const string SPREADSHEET_REPORT = "SPREADSHEET_REPORT";

        /// <summary>
        /// False until LoadChildren has replaced the placeholder with real children. Each reload
        /// builds new nodes, so reopening the dialog fetches them again.
        /// </summary>
        private bool loaded;

        public CatalogTreeNode(ICatalogElement element)
        {
            Element = element;
            Name = element.id;
            // A non-empty alias wins. For example, name "r1" with alias "Sales" shows "Sales";
            // with an empty alias it shows "r1".
            Text = string.IsNullOrEmpty(element.alias) ? element.name : element.alias;
            // The element type doubles as the image key. CreateImageList registers images under
            // the same two type strings, so only those types match an image.
            ImageKey = element.type;
            SelectedImageKey = element.type;
            // The placeholder makes the tree draw an expand sign before anything is fetched;
            // LoadChildren clears it.
            if (IsFolder)
                Nodes.Add(new TreeNode("..."));
        }

        public ICatalogElement Element { get; private set; }

        public string NodeId
        {
            get { return Element.id; }
        }

        public bool IsFolder
        {
            get { return Element.type == DIRECTORY; }
        }

        public bool IsReport
        {
            get { return Element.type == SPREADSHEET_REPORT; }
        }

        public static ImageList CreateImageList()
        {
            ImageList images = new ImageList();
            images.ColorDepth = ColorDepth.Depth32Bit;
            images.ImageSize = new Size(16, 16);
            Bitmap folder = FingertipResource.Folder;
            Bitmap report = FingertipResource.SPREADSHEET_REPORT;
            // A missing resource bitmap is skipped rather than added as null.
            if (folder != null) images.Images.Add(DIRECTORY, folder);
            if (report != null) images.Images.Add(SPREADSHEET_REPORT, report);
            return images;
        }

        /// <summary>
        /// 读取目录的下级（只读一次）；node 不是未加载的目录时什么也不做。
        /// </summary>
        public static void LoadChildren(TreeNode node, CatalogService service)
        {
            CatalogTreeNode folder = node as CatalogTreeNode;
            if (folder == null || !folder.IsFolder || folder.loaded)
                return;
            // A null reply counts as an empty folder. The folder is still marked loaded and loses
            // its placeholder, so its expand sign disappears.
            ICatalogElement[] children = service.getChildElements(folder.NodeId) ?? new ICatalogElement[0];
            folder.Nodes.Clear();
            foreach (ICatalogElement child in children)
            {
                // Only folders and spreadsheet reports are added; null entries and other types are
                // dropped.
                if (child != null && (child.type == DIRECTORY || child.type == SPREADSHEET_REPORT))
                    folder.Nodes.Add(new CatalogTreeNode(child));
            }
            folder.loaded = true;
        }

        /// <summary>
        /// 清空树，以 rootId 的目录为根重新加载并展开第一层；rootId 无效时树为空，返回 null。
        /// </summary>
        public static CatalogTreeNode LoadRoot(TreeView tree, CatalogService service, string rootId)
        {
            // Repainting is suspended during the rebuild. The finally block resumes it even after
            // the early null return or a server error.
            tree.BeginUpdate();
            try
            {
                tree.Nodes.Clear();
                // An empty rootId skips the server call. In either case a missing root leaves the
                // already-cleared tree empty.
                ICatalogElement element = string.IsNullOrEmpty(rootId) ? null : service.getCatalogElementById(rootId);
                if (element == null)
                    return null;
                CatalogTreeNode root = new CatalogTreeNode(element);
                tree.Nodes.Add(root);
                // Children are loaded before Expand, so the first level is visible at once. The
                // BeforeExpand handler then finds loaded set and does nothing.
                LoadChildren(root, service);
                root.Expand();
                return root;
            }
            finally
            {
                tree.EndUpdate();
            }
        }

        /// <summary>
        /// 找到 id 的节点，必要时沿上级链从根逐层加载并展开；不在根之下时返回 null。
        /// </summary>
        public static CatalogTreeNode Find(TreeView tree, CatalogService service, string id)
        {
            if (tree.Nodes.Count == 0 || string.IsNullOrEmpty(id))
                return null;
            CatalogTreeNode root = (CatalogTreeNode)tree.Nodes[0];
            List<string> path = new List<string>();
            // The first pass climbs from id to the root through parentId, building the path
            // root-first without touching the tree. For example, C under B under the root gives
            // [B, C]. If id is the root, the path is empty and the root is returned.
            for (string cur = id; cur != root.NodeId; )
            {
                ICatalogElement element = service.getCatalogElementById(cur);
                // A missing element or an empty parentId means the chain ended without reaching
                // the root, so the id is outside this tree. More than 100 steps also gives up,
                // which ends the loop on a cyclic parent chain.
                if (element == null || string.IsNullOrEmpty(element.parentId) || path.Count > 100)
                    return null;
                path.Insert(0, cur);
                cur = element.parentId;
            }
            // The second pass descends from the root, loading and expanding each level to find the
            // next id among the real children.
            CatalogTreeNode node = root;
            foreach (string nodeId in path)
            {
                LoadChildren(node, service);
                node.Expand();
                CatalogTreeNode next = null;
                foreach (TreeNode child in node.Nodes)
                {
                    // If siblings share an id, the last match wins.
                    if (child is CatalogTreeNode && ((CatalogTreeNode)child).NodeId == nodeId)
                        next = (CatalogTreeNode)child;
                }
                if (next == null)
                    return null;
                node = next;
            }
            return node;
        }
    }
}
