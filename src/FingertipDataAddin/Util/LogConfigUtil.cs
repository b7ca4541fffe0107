namespace FingertipDataAddin.Util
{
    /// <summary>
    /// Marks the add-in's assembly: FTDReportConfig.xml lies beside it.
    /// </summary>
    public static class LogConfigUtil
    {
    }
}
