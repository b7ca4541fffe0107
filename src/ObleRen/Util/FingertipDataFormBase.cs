using System.Drawing;
using System.Windows.Forms;

namespace ObleRen.Util
{
    /// <summary>
    /// 插件对话框的基类：统一字体、图标和位置
    /// </summary>
    public class FingertipDataFormBase : Form
    {
        public FingertipDataFormBase()
        {
            Font = new Font("微软雅黑", 9F);
            Icon = Resource.FingertipResource.logo_icon;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }
    }
}
