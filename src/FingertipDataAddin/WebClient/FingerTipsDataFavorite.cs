namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 收藏：resid 是收藏的模板 id，pid 是模板所属的模板根节点（如 FTD_TIMESERIES）。
    /// </summary>
    public class FingerTipsDataFavorite
    {
        public string resid { get; set; }
        public string pid { get; set; }
    }
}
