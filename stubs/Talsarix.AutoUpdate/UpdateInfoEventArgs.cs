// Stand-in for Talsarix.AutoUpdate.UpdateInfoEventArgs of the updater library: the result of one
// update check, as AutoUpdater.Start reports it through CheckForUpdateEvent.
using System;

namespace Talsarix.AutoUpdate
{
    public class UpdateInfoEventArgs : EventArgs
    {
        /// <summary>
        /// 服务器上的版本比当前版本新
        /// </summary>
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// 下载或解析更新文件时的异常，成功时为 null
        /// </summary>
        public Exception Exception { get; set; }

        public Version CurrentVersion { get; set; }

        public Version NewVersion { get; set; }

        /// <summary>
        /// 安装程序的下载地址
        /// </summary>
        public string DownloadURL { get; set; }
    }
}
