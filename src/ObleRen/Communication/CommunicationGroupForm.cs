using ObleRen.Resource;
using ObleRen.Util;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.Communication
{
    /// <summary>
    /// 用户交流群：显示群二维码。
    /// </summary>
    public class CommunicationGroupForm : FingertipDataFormBase
    {
        private PictureBox pictureBoxGroup;
        private Label labelTip;
        private Button buttonOK;

        public CommunicationGroupForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            pictureBoxGroup = new PictureBox();
            labelTip = new Label();
            buttonOK = new Button();
            SuspendLayout();
            // 
            // pictureBoxGroup
            // 
            pictureBoxGroup.Image = FingertipResource.QQGroup;
            pictureBoxGroup.Location = new Point(20, 15);
            pictureBoxGroup.Name = "pictureBoxGroup";
            pictureBoxGroup.Size = new Size(240, 240);
            pictureBoxGroup.SizeMode = PictureBoxSizeMode.Zoom;
            // 
            // labelTip
            // 
            labelTip.Location = new Point(20, 262);
            labelTip.Name = "labelTip";
            labelTip.Size = new Size(240, 25);
            labelTip.Text = "扫码加入用户交流群";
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
            // CommunicationGroupForm
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonOK;
            ClientSize = new Size(280, 340);
            Controls.Add(pictureBoxGroup);
            Controls.Add(labelTip);
            Controls.Add(buttonOK);
            Name = "CommunicationGroupForm";
            Text = "加入用户交流群";
            ResumeLayout(false);
        }
    }
}
