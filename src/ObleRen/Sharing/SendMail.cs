/*
 * Collects recipients, a subject and a body, saves the active workbook, and uploads it as a
 * multipart file to the server's vision/sendMail address. Before saving, Send checks that there
 * are recipients, that the workbook has a path, and that a server URL is known. Each failure shows
 * a message and returns false. The JSON reply counts as success only when retCode is "0", and only
 * then does the Send button close the dialog with OK.
 */
using FingertipDataAddin.WebClient;
using Newtonsoft.Json.Linq;
using ObleRen.Resource;
using ObleRen.Util;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObleRen.Sharing
{
    /// <summary>
    /// 通过服务器把当前工作簿作为附件发送邮件。
    /// </summary>
    public class SendMail : FingertipDataFormBase
    {
        private TextBox textBoxTo;
        private TextBox textBoxSubject;
        private TextBox textBoxBody;
        private Button buttonSend;
        private Button buttonCancel;

        /// <summary>
        /// 收件人，多个用 ; 或 , 分隔。
        /// </summary>
        public string To { get { return textBoxTo.Text; } set { textBoxTo.Text = value; } }
        public string Subject { get { return textBoxSubject.Text; } set { textBoxSubject.Text = value; } }
        public string Body { get { return textBoxBody.Text; } set { textBoxBody.Text = value; } }

        public SendMail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 保存当前工作簿并发送，成功返回 true。收件人整理为以 ; 分隔。
        /// </summary>
        public bool Send()
        {
            // Splits on ASCII and full-width semicolons and commas, trims each part and drops
            // blanks. For example, "a; ,b，" gives [a, b], which is sent as "a;b".
            string[] recipients = (To ?? "").Split(new[] { ';', ',', '；', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            if (recipients.Length == 0)
            {
                MessageBox.Show("请输入收件人", FingertipResource.System_Tip);
                return false;
            }
            var workbook = FingertipDataAddin.ThisAddin.ActiveWorkbook;
            // An empty Path means the workbook has never been saved to disk, so there is no file
            // to upload.
            if (workbook == null || string.IsNullOrEmpty(workbook.Path))
            {
                MessageBox.Show("请先保存工作簿", FingertipResource.System_Tip);
                return false;
            }
            var conn = FingertipDataAddin.ThisAddin.WebConnect;
            var serverInfo = conn.getServerInfo();
            if (serverInfo == null || string.IsNullOrEmpty(serverInfo.serverURL))
            {
                MessageBox.Show("请先登录", FingertipResource.System_Tip);
                return false;
            }
            try
            {
                // Saving first makes the uploaded file match the workbook's current content.
                workbook.Save();
                string fileName = workbook.FullName;
                string reply;
                // ReadWrite sharing lets the file be read while Excel still has it open.
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Trailing slashes are trimmed, so exactly one slash comes before
                    // vision/sendMail.
                    reply = RemoteInvoker.postMultipartData(conn.CookieContainer, serverInfo.serverURL.TrimEnd('/') + "/vision/sendMail", "file", Path.GetFileName(fileName), stream,
                        new NameValueCollection()
                        {
                            { "to", string.Join(";", recipients) },
                            { "subject", Subject ?? "" },
                            { "text", Body ?? "" }
                        });
                }
                var result = JObject.Parse(reply);
                if ((string)result["retCode"] == "0")
                {
                    MessageBox.Show("发送成功", FingertipResource.System_Tip);
                    return true;
                }
                // Shows the server's detail text, or the raw reply when there is none.
                MessageBox.Show((string)result["detail"] ?? reply, FingertipResource.System_Tip);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, FingertipResource.System_Tip);
            }
            return false;
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            // A failed send leaves the dialog open so the input can be corrected.
            if (Send())
                DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            textBoxTo = new TextBox();
            textBoxSubject = new TextBox();
            textBoxBody = new TextBox();
            buttonSend = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            Controls.Add(new Label() { Text = "收件人：", AutoSize = true, Location = new Point(15, 18) });
            Controls.Add(new Label() { Text = "主题：", AutoSize = true, Location = new Point(15, 53) });
            Controls.Add(new Label() { Text = "正文：", AutoSize = true, Location = new Point(15, 88) });
            // 
            // textBoxTo
            // 
            textBoxTo.Location = new Point(75, 15);
            textBoxTo.Name = "textBoxTo";
            textBoxTo.Size = new Size(340, 25);
            // 
            // textBoxSubject
            // 
            textBoxSubject.Location = new Point(75, 50);
            textBoxSubject.Name = "textBoxSubject";
            textBoxSubject.Size = new Size(340, 25);
            // 
            // textBoxBody
            // 
            textBoxBody.Location = new Point(75, 85);
            textBoxBody.Multiline = true;
            textBoxBody.AcceptsReturn = true;
            textBoxBody.ScrollBars = ScrollBars.Vertical;
            textBoxBody.Name = "textBoxBody";
            textBoxBody.Size = new Size(340, 150);
            // 
            // buttonSend
            // 
            buttonSend.Location = new Point(229, 250);
            buttonSend.Name = "buttonSend";
            buttonSend.Size = new Size(87, 30);
            buttonSend.Text = "发送";
            buttonSend.UseVisualStyleBackColor = true;
            buttonSend.Click += buttonSend_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(328, 250);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(87, 30);
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // SendMail
            // 
            CancelButton = buttonCancel;
            ClientSize = new Size(430, 295);
            Controls.Add(textBoxTo);
            Controls.Add(textBoxSubject);
            Controls.Add(textBoxBody);
            Controls.Add(buttonSend);
            Controls.Add(buttonCancel);
            Name = "SendMail";
            Text = "发送邮件";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
