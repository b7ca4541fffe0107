// Stands in for the Excel enumerations of NetOffice.ExcelApi.Enums that the add-in uses.
namespace NetOffice.ExcelApi.Enums
{
    /// <summary>
    /// Excel defines many more file formats than these few members.
    /// </summary>
    public enum XlFileFormat
    {
        xlCSV = 6,
        xlTemplate = 17,
        xlAddIn = 18,
        xlHtml = 44,
        xlXMLSpreadsheet = 46,
        xlExcel12 = 50,
        xlOpenXMLWorkbook = 51,
        xlWorkbookDefault = 51,
        xlOpenXMLWorkbookMacroEnabled = 52,
        xlOpenXMLTemplateMacroEnabled = 53,
        xlOpenXMLTemplate = 54,
        xlOpenXMLAddIn = 55,
        xlExcel8 = 56,
        xlOpenDocumentSpreadsheet = 60,
        xlWorkbookNormal = -4143,
        xlCurrentPlatformText = -4158
    }

    public enum XlCellType
    {
        xlCellTypeLastCell = 11,
        xlCellTypeVisible = 12
    }
}
