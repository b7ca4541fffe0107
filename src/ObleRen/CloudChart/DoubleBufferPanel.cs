/*
 * A Panel subclass that turns on user painting, painting only during WM_PAINT, and optimized
 * double buffering, so each redraw is composed off-screen before it is shown.
 */
using System.Windows.Forms;

namespace ObleRen.CloudChart
{
    /// <summary>
    /// 使用双缓冲机制，只绘制变化部分，不刷新除变化部分以外的部分，减少系统开销
    /// </summary>
    public class DoubleBufferPanel : Panel
    {
        public DoubleBufferPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
