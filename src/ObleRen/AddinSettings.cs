/*
 * A single shared instance whose update-installer folder is recomputed on each read, under the
 * user's local application data.
 */
using System;
using System.IO;

namespace ObleRen
{
    public class AddinSettings
    {
        public static readonly AddinSettings Instance = new AddinSettings();

        /// <summary>
        /// 更新安装包的下载目录
        /// </summary>
        public string UpdateInstallerLocation
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FingertipData", "Update"); }
        }
    }
}
