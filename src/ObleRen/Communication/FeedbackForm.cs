/*
 * Dialog that sends feedback text and an optional contact through RemoteInvoker to
 * FeedbackService.addFeedback. The submit button calls Submit and closes with OK only on success,
 * so errors keep the typed text. The form has no AcceptButton, because the multiline text box
 * accepts Return.
 */
using FingertipDataAddin.WebClient;
using ObleRen.Resource;
using ObleRen.Util;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.Communication
{
    /// <summary>
    /// 意见反馈：反馈内容和联系方式提交到服务器。
    /// </summary>
    public class FeedbackForm : FingertipDataFormBase
    {
        private TextBox textBoxText;
        private TextBox textBoxContact;
        private Button buttonSubmit;
        private Button buttonCancel;

        public string FeedbackText { get { return textBoxText.Text; } set { textBoxText.Text = value; } }
        public string Contact { get { return textBoxContact.Text; } set { textBoxContact.Text = value; } }

        public FeedbackForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 校验并提交，成功返回 true。
        /// </summary>
        public bool Submit()
        {
            // Blank content is rejected. The contact may be empty and is trimmed before sending.
            string text = (FeedbackText ?? "").Trim();
            if (text.Length == 0)
            {
                MessageBox.Show("请输入反馈内容", FingertipResource.System_Tip);
                return false;
            }
            try
            {
                // Arguments go in the order text, then contact.
                RemoteInvoker.InvokeMethod(FingertipDataAddin.ThisAddin.WebConnect, "FeedbackService", "addFeedback", text, (Contact ?? "").Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, FingertipResource.System_Tip);
                return false;
            }
            // The success message appears only after the remote call returns without an exception.
            MessageBox.Show("提交成功", FingertipResource.System_Tip);
            return true;
        }

        private void buttonSubmit_Click(object sender, EventArgs e)
        {
            if (Submit())
                DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            textBoxText = new TextBox();
            textBoxContact = new TextBox();
            buttonSubmit = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            Controls.Add(new Label() { Text = "意见：", AutoSize = true, Location = new Point(15, 18) });
            Controls.Add(new Label() { Text = "联系方式：", AutoSize = true, Location = new Point(15, 188) });
            // 
            // textBoxText
            // 
            textBoxText.AcceptsReturn = true;
            textBoxText.Location = new Point(85, 15);
            textBoxText.Multiline = true;
            textBoxText.Name = "textBoxText";
            textBoxText.ScrollBars = ScrollBars.Vertical;
            textBoxText.Size = new Size(330, 160);
            // 
            // textBoxContact
            // 
            textBoxContact.Location = new Point(85, 185);
            textBoxContact.Name = "textBoxContact";
            textBoxContact.Size = new Size(330, 25);
            // 
            // buttonSubmit
            // 
            buttonSubmit.Location = new Point(229, 225);
            buttonSubmit.Name = "buttonSubmit";
            buttonSubmit.Size = new Size(87, 30);
            buttonSubmit.Text = "提交";
            buttonSubmit.UseVisualStyleBackColor = true;
            buttonSubmit.Click += buttonSubmit_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(328, 225);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(87, 30);
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // FeedbackForm
            // 
            CancelButton = buttonCancel;
            ClientSize = new Size(430, 270);
            Controls.Add(textBoxText);
            Controls.Add(textBoxContact);
            Controls.Add(buttonSubmit);
            Controls.Add(buttonCancel);
            Name = "FeedbackForm";
            Text = "意见反馈";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
