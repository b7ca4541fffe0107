/*
 * Passes a resource value and two fixed captions to the APPDownload base constructor and adds
 * nothing else.
 */
using ObleRen.Resource;

namespace ObleRen.Communication
{
    /// <summary>
    /// 用户交流群：显示群二维码。
    /// </summary>
    public class CommunicationGroupForm : APPDownload
    {
        public CommunicationGroupForm()
            : base(FingertipResource.QQGroup, "扫码加入用户交流群", "加入用户交流群")
        {
        }
    }
}
