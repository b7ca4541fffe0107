/*
 * Holds the last selected range, worksheet and selected item as one snapshot. Update replaces all
 * three together, and code outside the class cannot set any of them.
 */
using Excel = NetOffice.ExcelApi;

namespace ObleRen.Model
{
    /// <summary>
    /// 当前选择的区域、工作表和选中项
    /// </summary>
    public class SelectState
    {
        public Excel.Range Selection { get; private set; }
        public Excel.Worksheet Sheet { get; private set; }
        public object SelectedItem { get; private set; }

        public void Update(Excel.Range selection, Excel.Worksheet sheet, object selectedItem)
        {
            Selection = selection;
            Sheet = sheet;
            SelectedItem = selectedItem;
        }
    }
}
