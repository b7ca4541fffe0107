namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 资源目录中的一个节点。type 为 DIRECTORY（目录，也用作模板系列）、SPREADSHEET_REPORT（报表）
    /// 或 FTD_TEMPLATE（图表或报表模板）；extended 是 JSON 字符串。
    /// </summary>
    public class ICatalogElement
    {
        public string id { get; set; }
        public string name { get; set; }
        public string alias { get; set; }
        public string desc { get; set; }
        public string extended { get; set; }
        public string type { get; set; }
        public string parentId { get; set; }
    }
}
