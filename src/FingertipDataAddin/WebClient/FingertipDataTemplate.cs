/*
 * Plain properties for a chart or report template, which the template service sends to the server
 * as JSON.
 */
namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 图表或报表模板：template 是模板文件（.crtx 或工作簿）的 base64，thumb 是缩略图的 base64。
    /// </summary>
    public class FingertipDataTemplate
    {
        public string id { get; set; }
        public string template { get; set; }
        public string thumb { get; set; }
        public string alias { get; set; }
        public string author { get; set; }
        public string scenes { get; set; }
        public string desc { get; set; }
    }
}
