using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.Util
{
    /// <summary>
    /// 插件对话框的基类：统一字体、图标和位置
    /// </summary>
    public class FingertipDataFormBase : Form
    {
        // One font for every dialog. The add-in does not dispose its dialogs; under Mono a
        // message box they own may be finalized after their font and then lay them out again.
        private static readonly Font DialogFont = new Font("微软雅黑", 9F);

        public FingertipDataFormBase()
        {
            Font = DialogFont;
            Icon = Resource.FingertipResource.logo_icon;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }
    }
}
