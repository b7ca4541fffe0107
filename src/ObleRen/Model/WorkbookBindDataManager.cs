using System;
using System.Collections.Generic;
using Excel = NetOffice.ExcelApi;

namespace ObleRen.Model
{
    /// <summary>
    /// 工作簿与服务器报表的绑定
    /// </summary>
    public class WorkbookBindData
    {
        public string ReportId { get; set; }
        public string DesignReportId { get; set; }
    }

    /// <summary>
    /// One WorkbookBindData per workbook, found by the workbook's full name.
    /// </summary>
    public class WorkbookBindDataManager
    {
        private readonly Dictionary<string, WorkbookBindData> _bindDatas = new Dictionary<string, WorkbookBindData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// No workbook gives a new, unbound WorkbookBindData that is not kept.
        /// </summary>
        public WorkbookBindData Find(Excel.Workbook wb)
        {
            if (wb == null)
                return new WorkbookBindData();
            WorkbookBindData data;
            if (!_bindDatas.TryGetValue(wb.FullName, out data))
            {
                data = new WorkbookBindData();
                _bindDatas.Add(wb.FullName, data);
            }
            return data;
        }
    }
}
