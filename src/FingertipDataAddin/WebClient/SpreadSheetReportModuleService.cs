using Newtonsoft.Json.Linq;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 服务器的电子表格报表服务（className SpreadSheetReportModule）。
    /// </summary>
    public class SpreadSheetReportModuleService
    {
        private const string ServiceName = "SpreadSheetReportModule";
        private readonly WebConnect conn;

        public SpreadSheetReportModuleService(WebConnect conn)
        {
            this.conn = conn;
        }

        public SpreadSheetReport getSpreadSheetReport(string id)
        {
            return RemoteInvoker.InvokeMethod<SpreadSheetReport>(conn, ServiceName, "getSpreadSheetReport", id);
        }

        /// <summary>
        /// Creates a new report under parentId and returns its id. The server refuses a name that
        /// is already used under that folder.
        /// </summary>
        public string createSpreadsheetReport(string parentId, SpreadSheetReport report)
        {
            return RemoteInvoker.InvokeMethod<string>(conn, ServiceName, "createSpreadsheetReport", parentId, JObject.FromObject(report));
        }

        /// <summary>
        /// Saves a copy of the report under parentId and returns the copy's id.
        /// </summary>
        public string saveAsSpreadsheetReport(string parentId, SpreadSheetReport report)
        {
            return RemoteInvoker.InvokeMethod<string>(conn, ServiceName, "saveAsSpreadsheetReport", parentId, JObject.FromObject(report));
        }

        /// <summary>
        /// Replaces template, define and desc of the report report.id.
        /// </summary>
        public void updateSpreadSheetReport(SpreadSheetReport report)
        {
            RemoteInvoker.InvokeMethod<object>(conn, ServiceName, "updateSpreadSheetReport", JObject.FromObject(report));
        }

        /// <summary>
        /// Saves the report as a temporary one and returns its id.
        /// </summary>
        public string saveTempSpreadSheetReport(SpreadSheetReport report)
        {
            return RemoteInvoker.InvokeMethod<string>(conn, ServiceName, "saveTempSpreadSheetReport", JObject.FromObject(report));
        }
    }
}
