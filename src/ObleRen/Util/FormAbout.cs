/*
 * An About dialog that shows a resource image, a fixed product title and the version of the
 * assembly holding this class; its single OK button answers both Enter and Escape.
 */
using ObleRen.Resource;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.Util
{
    /// <summary>
    /// 关于：产品名称和版本。
    /// </summary>
    public class FormAbout : FingertipDataFormBase
    {
        public const string ProductTitle = "指尖数据 Excel 插件";

        private PictureBox pictureBoxAbout;
        private Label labelProduct;
        private Label labelVersion;
        private Button buttonOK;

        public FormAbout()
        {
            InitializeComponent();
            // Set after InitializeComponent, because that method creates the label.
            labelVersion.Text = "版本：" + typeof(FormAbout).Assembly.GetName().Version;
        }

        private void InitializeComponent()
        {
            pictureBoxAbout = new PictureBox();
            labelProduct = new Label();
            labelVersion = new Label();
            buttonOK = new Button();
            SuspendLayout();
            // 
            // pictureBoxAbout
            // 
            pictureBoxAbout.Image = FingertipResource.about;
            pictureBoxAbout.Location = new Point(15, 15);
            pictureBoxAbout.Name = "pictureBoxAbout";
            pictureBoxAbout.Size = new Size(360, 140);
            pictureBoxAbout.SizeMode = PictureBoxSizeMode.Zoom;
            // 
            // labelProduct
            // 
            labelProduct.Font = new Font("微软雅黑", 12F, FontStyle.Bold);
            labelProduct.Location = new Point(15, 165);
            labelProduct.Name = "labelProduct";
            labelProduct.Size = new Size(360, 28);
            labelProduct.Text = ProductTitle;
            labelProduct.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelVersion
            // 
            labelVersion.Location = new Point(15, 195);
            labelVersion.Name = "labelVersion";
            labelVersion.Size = new Size(360, 25);
            labelVersion.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(151, 230);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(87, 30);
            buttonOK.Text = "确定";
            buttonOK.UseVisualStyleBackColor = true;
            // 
            // FormAbout
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonOK;
            ClientSize = new Size(390, 275);
            Controls.Add(pictureBoxAbout);
            Controls.Add(labelProduct);
            Controls.Add(labelVersion);
            Controls.Add(buttonOK);
            Name = "FormAbout";
            Text = "关于";
            ResumeLayout(false);
        }
    }
}
