using System.Collections.Generic;
using System.Text;
using FingertipDataAddin.WebClient;

namespace ObleRen
{
    /// <summary>
    /// The add-in's connection to the server: the log-in state shown on the ribbon, and the log-in
    /// form when a lost session cannot be restored silently.
    /// </summary>
    public class AddinWebConnect : WebConnect
    {
        public bool hasLogging { get; set; }

        public override bool CheckLogin(bool showForm)
        {
            if (base.CheckLogin(false))
                return true;
            if (!showForm)
                return false;
            new Login.LoginForm().ShowDialog();
            return hasLogging;
        }

        public void CheckLogin()
        {
            CheckLogin(true);
        }

        /// <summary>
        /// Opens the server page in the system browser. For example path "/vision/help.jsp" with
        /// {"id": "a b"} opens "&lt;server&gt;/vision/help.jsp?id=a+b".
        /// </summary>
        public void NavigateUrl(string path, Dictionary<string, string> paramDict)
        {
            StringBuilder url = new StringBuilder(getServerInfo().serverURL).Append(path);
            if (paramDict != null)
            {
                char separator = path.Contains("?") ? '&' : '?';
                foreach (KeyValuePair<string, string> pair in paramDict)
                {
                    url.Append(separator).Append(RemoteInvoker.UrlEncode(pair.Key, Encoding.UTF8))
                        .Append('=').Append(RemoteInvoker.UrlEncode(pair.Value, Encoding.UTF8));
                    separator = '&';
                }
            }
            System.Diagnostics.Process.Start(url.ToString());
        }
    }
}
