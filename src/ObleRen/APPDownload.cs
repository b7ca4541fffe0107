/*
 * Shows a fixed-size dialog with a zoomed image, a centred tip and one OK button. The protected
 * constructor lets a subclass supply its own image, tip and title. OK is both accept and cancel,
 * so Enter and Escape close it.
 */
using ObleRen.Resource;
using ObleRen.Util;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRen
{
    /// <summary>
    /// 移动端下载：显示下载二维码。交流群对话框用同样的布局显示群二维码。
    /// </summary>
    public class APPDownload : FingertipDataFormBase
    {
        private PictureBox pictureBoxQRCode;
        private Label labelTip;
        private Button buttonOK;

        public APPDownload()
            : this(FingertipResource.appqrcode, "扫码下载移动端", "移动端下载")
        {
        }

        protected APPDownload(Image image, string tip, string title)
        {
            InitializeComponent();
            pictureBoxQRCode.Image = image;
            labelTip.Text = tip;
            Text = title;
        }

        private void InitializeComponent()
        {
            pictureBoxQRCode = new PictureBox();
            labelTip = new Label();
            buttonOK = new Button();
            SuspendLayout();
            // 
            // pictureBoxQRCode
            // 
            pictureBoxQRCode.Location = new Point(20, 15);
            pictureBoxQRCode.Name = "pictureBoxQRCode";
            pictureBoxQRCode.Size = new Size(240, 240);
            pictureBoxQRCode.SizeMode = PictureBoxSizeMode.Zoom;
            // 
            // labelTip
            // 
            labelTip.Location = new Point(20, 262);
            labelTip.Name = "labelTip";
            labelTip.Size = new Size(240, 25);
            labelTip.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(97, 295);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(87, 30);
            buttonOK.Text = "确定";
            buttonOK.UseVisualStyleBackColor = true;
            // 
            // APPDownload
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonOK;
            ClientSize = new Size(280, 340);
            Controls.Add(pictureBoxQRCode);
            Controls.Add(labelTip);
            Controls.Add(buttonOK);
            Name = "APPDownload";
            ResumeLayout(false);
        }
    }
}
