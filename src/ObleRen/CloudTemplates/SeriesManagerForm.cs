/*
 * Dialog that creates or renames a series directory node through CatalogService. The constructor
 * picks the mode from id: null means a new node under parentId, otherwise the name box is
 * prefilled and Save updates that node. The OK button calls Save and sets DialogResult.OK only
 * when Save returns true, so an empty name or a service error keeps the dialog open. Cancel closes
 * through its own DialogResult.
 */
using FingertipDataAddin.WebClient;
using ObleRen.CloudChart;
using ObleRen.Resource;
using ObleRen.Util;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.CloudTemplates
{
    /// <summary>
    /// 添加（id 为 null）或重命名模板系列。系列是模板根节点下的 DIRECTORY 节点。
    /// </summary>
    public class SeriesManagerForm : FingertipDataFormBase
    {
        private CatalogService catalogService;
        private string id;
        private string parentId;

        private TextBox textBoxName;
        private Button buttonOK;
        private Button buttonCancel;

        public string SeriesName { get { return textBoxName.Text; } set { textBoxName.Text = value; } }
        public SeriesManagerForm(CatalogService catalogService, string id, string parentId, string name, TemplatesForm.TemplateType type)
        {
            InitializeComponent();
            this.catalogService = catalogService;
            this.id = id;
            this.parentId = parentId;
            Text = id == null ? FingertipResource.SaveTemplateForm_NewType : FingertipResource.SaveTemplateForm_EditType;
            if (id != null)
                SeriesName = name;
        }

        /// <summary>
        /// 校验并保存系列，成功返回 true。
        /// </summary>
        public bool Save()
        {
            // Null counts as empty and surrounding spaces are removed, so "  A  " is saved as "A"
            // and a name made only of spaces is rejected.
            string name = (SeriesName ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(FingertipResource.MakeFolderForm_Name_Empty, FingertipResource.System_Tip);
                return false;
            }
            try
            {
                if (id == null)
                {
                    // The new node gets the same trimmed text as both name and alias.
                    catalogService.createCatalogElement(parentId, new ICatalogElement() { name = name, alias = name, type = "DIRECTORY" });
                }
                else
                {
                    // 取回原节点，保留其描述。
                    var element = catalogService.getCatalogElementById(id) ?? new ICatalogElement() { id = id, parentId = parentId, type = "DIRECTORY" };
                    // A fetched element keeps its other fields. If the lookup returns null, the
                    // fallback sends only id, parentId and type with the new name.
                    element.name = name;
                    element.alias = name;
                    catalogService.updateCatalogElement(element);
                }
            }
            catch (Exception ex)
            {
                // Any service exception is shown by its message and reported as failure, so the
                // caller keeps the dialog open.
                MessageBox.Show(ex.Message, FingertipResource.System_Tip);
                return false;
            }
            return true;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (Save())
                DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            var label = new Label();
            textBoxName = new TextBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // label
            // 
            label.AutoSize = true;
            label.Location = new Point(15, 23);
            label.Text = "系列名称：";
            // 
            // textBoxName
            // 
            textBoxName.Location = new Point(90, 20);
            textBoxName.Name = "textBoxName";
            textBoxName.Size = new Size(220, 25);
            // 
            // buttonOK
            // 
            buttonOK.Location = new Point(124, 65);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(87, 30);
            buttonOK.Text = "确定";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(223, 65);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(87, 30);
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // SeriesManagerForm
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(330, 110);
            Controls.Add(label);
            Controls.Add(textBoxName);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            Name = "SeriesManagerForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
