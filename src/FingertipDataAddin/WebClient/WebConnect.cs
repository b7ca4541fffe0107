using System;
using System.Net;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 与服务器的一个会话：cookie（JSESSIONID）、服务器地址以及用于重新登录的用户名和密码。
    /// 每次登录都换一个新的 CookieContainer。
    /// </summary>
    public class WebConnect
    {
        private const string LoginServiceName = "LoginService";

        private CookieContainer _cookieContainer = new CookieContainer();
        private readonly ServerInfo _serverInfo = new ServerInfo();
        private string _user;
        private string _password;

        public WebConnect()
        {
            PluginType = "ExcelAddin";
        }

        /// <summary>
        /// Sets RemoteInvoker.IsCheckLogin for this thread and returns the value it had.
        /// </summary>
        private static bool SetCheckLogin(bool value)
        {
            bool old = RemoteInvoker.IsCheckLogin;
            RemoteInvoker.IsCheckLogin = value;
            return old;
        }

        public CookieContainer CookieContainer
        {
            get
            {
                return _cookieContainer;
            }
        }

        public string PluginType { get; set; }

        /// <summary>
        /// Never null. serverURL is the address of the last log-in, null before the first one.
        /// </summary>
        public ServerInfo getServerInfo()
        {
            return _serverInfo;
        }

        /// <summary>
        /// Logs in with a new cookie container. Throws (RemoteInvokerException from the server,
        /// WebException when it cannot be reached) when the log-in fails. The server, user and
        /// password are kept for CheckLogin.
        /// </summary>
        public LoginResult login(string serverUrl, string user, string password)
        {
            _serverInfo.serverURL = serverUrl == null ? null : serverUrl.Trim().TrimEnd('/');
            _user = user;
            _password = password;
            _cookieContainer = new CookieContainer();

            // 登录失败时不要再尝试重新登录
            bool isCheckLogin = SetCheckLogin(false);
            try
            {
                return RemoteInvoker.InvokeMethod<LoginResult>(this, LoginServiceName, "login", user, password);
            }
            finally
            {
                RemoteInvoker.IsCheckLogin = isCheckLogin;
            }
        }

        /// <summary>
        /// Restores a lost session: when the session still answers keepOnline it is kept,
        /// otherwise it logs in again with the saved server, user and password. False when there
        /// are no saved credentials or the log-in fails. showForm is for subclasses that can ask
        /// the user; the base never shows anything.
        /// </summary>
        public virtual bool CheckLogin(bool showForm)
        {
            if (string.IsNullOrEmpty(_serverInfo.serverURL) || _user == null || _password == null)
                return false;

            bool isCheckLogin = SetCheckLogin(false);
            try
            {
                try
                {
                    if (RemoteInvoker.InvokeMethod<bool>(this, LoginServiceName, "keepOnline"))
                        return true;
                }
                catch (Exception)
                {
                    //会话已失效，重新登录
                }
                try
                {
                    login(_serverInfo.serverURL, _user, _password);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            finally
            {
                RemoteInvoker.IsCheckLogin = isCheckLogin;
            }
        }

        /// <summary>
        /// Ends the session on the server (errors ignored) and forgets the saved user and password.
        /// The server address stays for getServerInfo.
        /// </summary>
        public void logout()
        {
            bool isCheckLogin = SetCheckLogin(false);
            try
            {
                if (!string.IsNullOrEmpty(_serverInfo.serverURL))
                    RemoteInvoker.InvokeMethod<object>(this, LoginServiceName, "logout");
            }
            catch (Exception)
            {
            }
            finally
            {
                RemoteInvoker.IsCheckLogin = isCheckLogin;
                _user = null;
                _password = null;
                _cookieContainer = new CookieContainer();
            }
        }
    }
}
