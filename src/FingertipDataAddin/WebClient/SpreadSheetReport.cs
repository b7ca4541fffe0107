/*
 * Plain properties of a spreadsheet report; the report service serializes it to JSON when
 * creating, copying or updating reports.
 */
namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 电子表格报表：template 是报表文件内容的 base64，define 是报表的定义 XML。
    /// </summary>
    public class SpreadSheetReport
    {
        public string id { get; set; }
        public string name { get; set; }
        public string alias { get; set; }
        public string desc { get; set; }
        public string template { get; set; }
        public string define { get; set; }
    }
}
