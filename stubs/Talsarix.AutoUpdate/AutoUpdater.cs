// Stand-in for Talsarix.AutoUpdate.AutoUpdater of the updater library: downloads the update XML
// (<item><version>..</version><url>..</url></item>), compares its version with the calling
// assembly's and offers to download the installer into UpdateInstallerLocation.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Talsarix.AutoUpdate
{
    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        /// <summary>
        /// Raised once per Start. Without a handler an available update opens the dialog directly.
        /// </summary>
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static string ProductName { get; set; }

        public static string UpdateInstallerLocation { get; set; }

        /// <summary>
        /// Replaces "{server_url}" in the update XML url and the installer url.
        /// </summary>
        public static string ServerUrl { get; set; }

        /// <summary>
        /// Language of the dialog texts: zh-Hant, en, otherwise Simplified Chinese.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        private static UpdateInfoEventArgs _lastInfo;

        /// <summary>
        /// Synchronous. checkNewVersion tells a check the user asked for from the silent one; the
        /// caller decides what to show through CheckForUpdateEvent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(string url, bool checkNewVersion)
        {
            UpdateInfoEventArgs args = new UpdateInfoEventArgs();
            args.CurrentVersion = Assembly.GetCallingAssembly().GetName().Version;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                using (WebClient client = CreateClient())
                {
                    doc.LoadXml(client.DownloadString(ResolveUrl(url)));
                }
                XmlNode version = doc.SelectSingleNode("//item/version");
                if (version == null)
                    throw new FormatException("update xml has no <version>");
                XmlNode installer = doc.SelectSingleNode("//item/url");
                args.NewVersion = new Version(version.InnerText.Trim());
                args.DownloadURL = installer == null ? null : ResolveUrl(installer.InnerText.Trim());
                args.IsUpdateAvailable = args.NewVersion > args.CurrentVersion;
            }
            catch (Exception ex)
            {
                args.Exception = ex;
            }
            _lastInfo = args;

            CheckForUpdateEventHandler handler = CheckForUpdateEvent;
            if (handler != null)
                handler(args);
            else if (args.IsUpdateAvailable)
                OpenUpdateDialog();
        }

        /// <summary>
        /// Offers the update found by the last Start; yes downloads the installer.
        /// </summary>
        public static void OpenUpdateDialog()
        {
            UpdateInfoEventArgs info = _lastInfo;
            if (info == null || !info.IsUpdateAvailable || string.IsNullOrEmpty(info.DownloadURL))
                return;
            string question = string.Format(Text("{0} 有新版本 {1}（当前版本 {2}），是否现在下载？",
                "{0} 有新版本 {1}（當前版本 {2}），是否現在下載？",
                "A new version {1} of {0} is available (current version {2}). Download it now?"),
                ProductName, info.NewVersion, info.CurrentVersion);
            string caption = Text("更新", "更新", "Update");
            if (MessageBox.Show(question, caption, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            try
            {
                string folder = string.IsNullOrEmpty(UpdateInstallerLocation) ? Path.GetTempPath() : UpdateInstallerLocation;
                Directory.CreateDirectory(folder);
                string fileName = Path.GetFileName(new Uri(info.DownloadURL).LocalPath);
                string file = Path.Combine(folder, string.IsNullOrEmpty(fileName) ? "setup.msi" : fileName);
                using (WebClient client = CreateClient())
                {
                    client.DownloadFile(info.DownloadURL, file);
                }
                MessageBox.Show(string.Format(Text("安装程序已下载到：{0}", "安裝程式已下載到：{0}",
                    "The installer was saved to: {0}"), file), caption);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Text("下载更新失败：", "下載更新失敗：", "Download failed: ") + ex.Message, caption);
            }
        }

        private static WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return client;
        }

        private static string ResolveUrl(string url)
        {
            return url.Replace("{server_url}", (ServerUrl ?? string.Empty).TrimEnd('/'));
        }

        private static string Text(string zhHans, string zhHant, string en)
        {
            string name = Culture == null ? string.Empty : Culture.Name;
            if (name.StartsWith("zh-Hant") || name == "zh-TW")
                return zhHant;
            return name.StartsWith("en") ? en : zhHans;
        }
    }
}
