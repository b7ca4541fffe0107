/*
 * Dialog that logs in through AddinWebConnect.login. On success it updates the add-in in a fixed
 * order: user name and folder id, hasLogging, catalog cache, keep-online timer, then the ribbon.
 * DoLogin can be called directly as well as from the button. It calls Close itself only for a
 * visible modeless form, because a modal dialog already closes when DialogResult is set.
 * GetErrorMessage walks the exception chain to choose the message shown.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using FingertipDataAddin.WebClient;
using ObleRen.Resource;
using ObleRen.Util;

namespace ObleRen.Login
{
    /// <summary>
    /// 登录对话框：服务器地址、用户名、密码。登录成功后记下用户和“我的报表”目录，启动保持在线，
    /// 刷新功能区。
    /// </summary>
    public class LoginForm : FingertipDataFormBase
    {
        private TextBox textBoxServer;
        private TextBox textBoxUser;
        private TextBox textBoxPassword;
        private Label labelStatus;
        private Button buttonLogin;
        private Button buttonCancel;

        public LoginForm()
        {
            InitializeComponent();
            // 默认为上次登录的服务器，没有时为产品网址
            string url = null;
            FingertipDataAddin addin = FingertipDataAddin.ThisAddin;
            // The addin null check lets the form be built even when ThisAddin is not set.
            if (addin != null && addin.WebConnect.getServerInfo() != null)
                url = addin.WebConnect.getServerInfo().serverURL;
            ServerUrl = string.IsNullOrEmpty(url) ? FingertipDataAddin.urlPath : url;
        }

        public string ServerUrl
        {
            get { return textBoxServer.Text; }
            set { textBoxServer.Text = value; }
        }

        public string UserName
        {
            get { return textBoxUser.Text; }
            set { textBoxUser.Text = value; }
        }

        public string Password
        {
            get { return textBoxPassword.Text; }
            set { textBoxPassword.Text = value; }
        }

        /// <summary>
        /// 登录。成功时关闭对话框（DialogResult.OK）并返回 true；失败时提示原因，对话框保持打开。
        /// </summary>
        public bool DoLogin()
        {
            FingertipDataAddin addin = FingertipDataAddin.ThisAddin;
            AddinWebConnect conn = addin.WebConnect;
            // An empty address stays empty and is passed to login unchanged.
            string url = ServerUrl.Trim();
            // 没写协议时按 http 处理，例如 127.0.0.1:8080
            if (url.Length > 0 && url.IndexOf("://") < 0)
                url = "http://" + url;

            Cursor = Cursors.WaitCursor;
            buttonLogin.Enabled = false;
            labelStatus.Text = FingertipResource.DoLogin_Doing;
            // Refresh paints the status now, because login runs on the UI thread and blocks it
            // until it returns.
            labelStatus.Refresh();
            try
            {
                // The user name is trimmed but the password is sent exactly as typed.
                LoginResult result = conn.login(url, UserName.Trim(), Password);
                addin.UserName = result.userName;
                addin.UserFolderId = result.userFolderId;
                conn.hasLogging = true;
                addin.UpdateCatalogElementCache();
                TimerThread.StartKeepOnline(conn);
                // The ribbon update is skipped when no ribbon is loaded.
                if (addin.RibbonUi != null)
                    addin.OnUpdateUI();
                DialogResult = DialogResult.OK;
                if (Visible && !Modal)
                    Close();
                return true;
            }
            catch (Exception ex)
            {
                ShowMessage(GetErrorMessage(ex));
                return false;
            }
            finally
            {
                // These run on both paths, and after success too while the form is closing.
                labelStatus.Text = "";
                buttonLogin.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        private static string GetErrorMessage(Exception ex)
        {
            // The first remote or network exception found in the chain decides the message, so a
            // WebException wrapped inside another exception still gives the connection message.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                RemoteInvokerException rex = e as RemoteInvokerException;
                if (rex != null)
                {
                    if (rex.Result == "USER_OR_PASSWORD_ERROR")
                        return FingertipResource.ExcelAddin_Login_Err_UsernameOrPass;
                    // Any server result other than bad credentials shows the server's detail text.
                    return string.Format(FingertipResource.ExcelAddin_Login_Err_Server, rex.ServerDetail);
                }
                if (e is WebException || e is UriFormatException || e is System.Net.Sockets.SocketException)
                    return FingertipResource.ExcelAddin_Login_Err_connect;
            }
            // Nothing recognised in the chain, so the outermost message is shown.
            return string.Format(FingertipResource.ExcelAddin_Login_Err_Unknown, ex.Message);
        }

        /// <summary>
        /// 显示提示。
        /// </summary>
        private void ShowMessage(string text)
        {
            MessageBox.Show(this, text, FingertipResource.System_Tip, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void buttonLogin_Click(object sender, EventArgs e)
        {
            DoLogin();
        }

        /// <summary>
        /// Rows are 40 px apart, with labels at 27, 67 and 107 and boxes at 24, 64 and 104. Tab
        /// order is 0–2 for the boxes, then 3 for Login and 4 for Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            textBoxServer = new TextBox();
            textBoxUser = new TextBox();
            textBoxPassword = new TextBox();
            labelStatus = new Label();
            buttonLogin = new Button();
            buttonCancel = new Button();
            SuspendLayout();

            string[] captions = { "服务器地址：", "用户名：", "密码：" };
            TextBox[] boxes = { textBoxServer, textBoxUser, textBoxPassword };
            for (int i = 0; i < boxes.Length; i++)
            {
                Label label = new Label();
                label.AutoSize = true;
                label.Location = new Point(20, 27 + i * 40);
                label.Text = captions[i];
                boxes[i].Location = new Point(105, 24 + i * 40);
                boxes[i].Size = new Size(235, 23);
                boxes[i].TabIndex = i;
                Controls.Add(label);
                Controls.Add(boxes[i]);
            }
            textBoxServer.Name = "textBoxServer";
            textBoxUser.Name = "textBoxUser";
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.PasswordChar = '*';
            // 
            // labelStatus
            // 
            labelStatus.AutoSize = true;
            labelStatus.ForeColor = Color.Gray;
            labelStatus.Location = new Point(20, 150);
            labelStatus.Name = "labelStatus";
            // 
            // buttonLogin
            // 
            buttonLogin.Location = new Point(172, 144);
            buttonLogin.Name = "buttonLogin";
            buttonLogin.Size = new Size(80, 30);
            buttonLogin.TabIndex = 3;
            buttonLogin.Text = "登录";
            buttonLogin.UseVisualStyleBackColor = true;
            buttonLogin.Click += buttonLogin_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(260, 144);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 30);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "取消";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // LoginForm
            // 
            AcceptButton = buttonLogin;
            CancelButton = buttonCancel;
            ClientSize = new Size(360, 190);
            Controls.Add(labelStatus);
            Controls.Add(buttonLogin);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "LoginForm";
            Text = "登录";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
