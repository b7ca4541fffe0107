/*
 * Hosts an Excel COM add-in that publishes workbooks to a report server and downloads them back.
 * It serves ribbon callbacks, uploads workbooks and inserts chart and workbook templates. The
 * constructor picks a UI culture, and OnConnection later applies it to the thread. GetCustomUI
 * builds the ribbon XML, and OnAction sends each button id to a handler. Save, save-as and
 * template export all pass through ActiveWorkbook. During a save, savingWorkbook pins that
 * property, so every step works on the same workbook. Each upload is built the same way:
 * SaveWithoutEvent writes the file, then GetActiveWorkbookFileData reads it back. Report ids are
 * stored per workbook in the static _manager, and SaveReport, SaveReportAsInternal, OpenReport and
 * doLogout read or reset them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Reflection;
using Excel = NetOffice.ExcelApi;
using Office = NetOffice.OfficeApi;
using System.IO;
using FingertipDataAddin.Util;
using System.Xml;
using System.Text;
using FingertipDataAddin.WebClient;
using System.Windows.Forms;
using Microsoft.Win32;
using Talsarix.AutoUpdate;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web;
using System.Drawing;
using System.Linq;
using NetOffice;
using NetOffice.ExcelApi.Tools;

namespace ObleRen
{
    /// <summary>
    /// 指尖数据插件
    /// </summary>
    [Guid("C6BF5866-4FFB-4BD1-9966-8CA4A58B73D5"), ProgId("ZFingertipDataExcelAddin.FingertipDataAddin"), ComVisible(true)]
    [NetOffice.Tools.COMAddin("FingertipDataAddin", "指尖数据插件", 3)]
    [NetOffice.Tools.RegistryLocation(NetOffice.Tools.RegistrySaveLocation.LocalMachine)]
    public class FingertipDataAddin : NetOffice.ExcelApi.Tools.COMAddin
    {
        /// <summary>
        /// Picks the culture for ribbon XML, resource strings and the updater. Only "zh-TW" (mapped
        /// to "zh-Hant") and "en" are kept. Any other UI culture leaves Culture null, which keeps
        /// the default resource culture and leaves the thread culture untouched in
        /// Addin_OnConnection. ThisAddin is published here so that static helpers such as
        /// CheckCellField can reach the instance. BinPath is the folder of this assembly, which
        /// GetCustomUI and OnChange use to find their Resource files.
        /// </summary>
        public FingertipDataAddin()
        {
            Culture = Thread.CurrentThread.CurrentUICulture;
            if (Culture.Name == "zh-TW")
            {
                Culture = new CultureInfo("zh-Hant");
                Resource.FingertipResource.Culture = Culture;
            }
            else if (Culture.Name == "en")
            {
                Culture = new CultureInfo("en");
                Resource.FingertipResource.Culture = Culture;
            }
            else
            {
                Culture = null;
            }

            ThisAddin = this;
            // Failures while wiring the connect and disconnect handlers are swallowed, so
            // construction still completes and BinPath is still set.
            try
            {
                this.OnConnection += new NetOffice.Tools.OnConnectionEventHandler(Addin_OnConnection);
                this.OnDisconnection += new NetOffice.Tools.OnDisconnectionEventHandler(Addin_OnDisconnection);
            }
            catch (System.Exception)
            {
            }

            BinPath = Path.GetDirectoryName(this.GetType().Assembly.Location);
        }
        public const string urlPath = @"http://www.vendor.example";
        
        private const string WebBrowserRegPath = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        /// <summary>
        /// Makes SetBrowserEmulation touch the registry at most once per add-in instance.
        /// </summary>
        private bool hasSetWebBrowserReg = false;

        /// <summary>
        /// Reused between calls until doLogout clears it, so dialog state lasts for one login
        /// session.
        /// </summary>
        private SaveDocDialog saveDocDialog;
        private NetOffice.ExcelApi.Application app;
        private CatalogService _catalogSvr;
        /// <summary>
        /// When empty, GetExcelPath falls back to the Personal folder plus "\Fingertips".
        /// </summary>
        private string excelDir;

        /// <summary>
        /// Holds per-workbook bind data. SaveReport and SaveReportAsInternal read ReportId and
        /// DesignReportId from it, SetReportId writes them, and doLogout clears ReportId.
        /// </summary>
        static Model.WorkbookBindDataManager _manager = new Model.WorkbookBindDataManager();

        /// <summary>
        /// Bitmaps from GetMsoImage, keyed by image id, with one entry per requested size. Entries
        /// are never evicted.
        /// </summary>
        private Dictionary<string, List<Tuple<Size, Bitmap>>> imageCache = new Dictionary<string, List<Tuple<Size, Bitmap>>>();

        /// <summary>
        /// 记录dropDown的itemSize 和 当前选择的id
        /// </summary>
        private Model.SelectState selectState = new Model.SelectState();

        /// <summary>
        /// While this is non-null, ActiveWorkbook returns it instead of Excel's active workbook.
        /// The save paths set it first and clear it in a finally block.
        /// </summary>
        private Excel.Workbook savingWorkbook;
        public static CultureInfo Culture { get; private set; }

        private OpenDocDialog openDocDialog;

        public static FingertipDataAddin ThisAddin { get; private set; }

        /// <summary>
        /// Cleared after the first successful doLogin, so the silent update check runs once per
        /// session of the add-in.
        /// </summary>
        public bool _isFirstLogin = true;

        /// <summary>
        /// Looked up by OnGetLabel with keys of the form "&lt;controlId&gt;.label", and cleared at
        /// the start of ParseCustomUIStrings.
        /// </summary>
        Dictionary<string, string> _customUIDict = new Dictionary<string, string>();
        /// <summary>
        /// Maps each ribbon dropDown id to its (item id, label) pairs, taken from the ribbon XML in
        /// ParseCustomUIStrings.
        /// </summary>
        Dictionary<string, Tuple<string, string>[]> _customUIDropdownItemsDict = new Dictionary<string, Tuple<string, string>[]>();

        /// <summary>
        /// Fetches the host Application proxy from the base class on first use and returns the same
        /// proxy afterwards.
        /// </summary>
        public Excel.Application Application
        {
            get
            {
                if (app != null)
                    return app;
                app = base.Application;
                return app;
            }
        }

        public bool IsExcel2013OrLater
        {
            get
            {
                double version;
                // TryParse sets version to 0 on failure, so an unparsable version counts as older.
                // "15.0" gives 15, which is 2013 or later, whatever the user's culture.
                double.TryParse(Application.Version, NumberStyles.Float, CultureInfo.InvariantCulture, out version);
                return version >= 15;
            }
        }

        public bool IsExcel2010OrLater
        {
            get
            {
                double version;
                // Same parse as IsExcel2013OrLater, but with a threshold of 14: "14.0" counts as
                // 2010 or later, while "12.0" and an unparsable string do not.
                double.TryParse(Application.Version, NumberStyles.Float, CultureInfo.InvariantCulture, out version);
                return version >= 14;
            }
        }

        /// <summary>
        /// 采用WPS表格来进行工作
        /// </summary>
        public bool IsWpsProgram
        {
            get
            {
                // Detects the alternate spreadsheet host by its install path. Lowercasing first
                // makes the check case-insensitive, for example any path containing "WPS Office"
                // matches.
                return Application.Path.ToLower().Contains("wps office");
            }
        }

        public string UserFolderId { get; set; }
        public string UserName { get; set; }

        public CatalogService CatalogService
        {
            // Created lazily over the shared WebConnect. Several save paths build their own
            // CatalogService instead of using this one.
            get
            {
                if (_catalogSvr == null)
                    _catalogSvr = new CatalogService(this.WebConnect);
                return this._catalogSvr;
            }
        }

        public AddinWebConnect WebConnect
        {
            get { return _webConnect; }
        }

        /// <summary>
        /// Every operation on "the current workbook" goes through here. During a save it returns
        /// the pinned savingWorkbook, so a dialog or another window becoming active does not change
        /// the target.
        /// </summary>
        public Excel.Workbook ActiveWorkbook
        {
            get
            {
                if (savingWorkbook != null)
                    return savingWorkbook;

                // IsFreeCOM is false only for the duration of the COM call, so FreeCOMProxy will
                // not release proxies in the middle of it. It is left true afterwards, which means
                // FreeCOMProxy stays idle until ActiveWorkbook has been read at least once.
                try
                {
                    IsFreeCOM = false;
                    return Application.ActiveWorkbook;
                }
                finally
                {
                    IsFreeCOM = true;
                }
            }
        }

        /// <summary>
        /// A single connection shared by every instance and by the static members. Login state
        /// (hasLogging) is read from it all over the ribbon callbacks.
        /// </summary>
        private static readonly AddinWebConnect _webConnect = new AddinWebConnect();

        #region NetOffice base

        /// <summary>
        /// 总的减掉的proxy数目
        /// </summary>
        private int TotalFree
        {
            get;
            set;
        }

        public Office.IRibbonUI RibbonUi
        {
            get;
            private set;
        }

        /// <summary>
        /// Excel启动时的默认连接，释放时不能关闭Excel
        /// </summary>
        public bool IsConnect
        {
            get;
            set;
        }

        /// <summary>
        /// 意味着不能自动GC
        /// </summary>
        private bool IsFreeCOM
        {
            get;
            set;
        }

        /// <summary>
        /// Set by GetCustomUI when the ribbon element with id FingertipDataAddIn has
        /// "AddinDebug=true" in its tag attribute.
        /// </summary>
        public bool IsAddinDebug { get; private set; }

        public string BinPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts null and is created by UpdateCatalogElementCache. GetCatalogElement and
        /// GetCatalogElementChildrenElement read it without a null check, so that method must have
        /// run before they are called.
        /// </summary>
        private CatalogElementCache CatalogElementCache
        {
            get;
            set;
        }

        #endregion NetOffice base

        /// <summary>
        /// Makes sure the browser emulation values are in the registry before WebConnect navigates.
        /// </summary>
        public void NavigateUrl(string path, Dictionary<string, string> paramDict = null)
        {
            SetBrowserEmulation();
            WebConnect.NavigateUrl(path, paramDict);
        }

        /// <summary>
        /// 在workbookOpen的时候也要调用
        /// </summary>
        public void SetBrowserEmulation()
        {
            // For each of the three process names, the value is written only when it differs from
            // "11000". The flag is set afterwards, so a second call is a no-op even if a value has
            // since been changed outside the add-in.
            if (!hasSetWebBrowserReg)
            {
                string val = RegUtil.getValueRegEdit(WebBrowserRegPath, "WebBrowser.exe");
                if (!"11000".Equals(val))
                {
                    RegUtil.SetValueRegEdit(WebBrowserRegPath, "WebBrowser.exe", "11000");
                }

                val = RegUtil.getValueRegEdit(WebBrowserRegPath, "Excel.exe");
                if (!"11000".Equals(val))
                {
                    RegUtil.SetValueRegEdit(WebBrowserRegPath, "Excel.exe", "11000");
                }

                val = RegUtil.getValueRegEdit(WebBrowserRegPath, "et.exe");
                if (!"11000".Equals(val))
                {
                    RegUtil.SetValueRegEdit(WebBrowserRegPath, "et.exe", "11000");
                }

                hasSetWebBrowserReg = true;
            }
        }

        void Addin_OnDisconnection(NetOffice.Tools.ext_DisconnectMode RemoveMode, ref Array custom)
        {
        }

        /// <summary>
        /// Culture is applied to the thread only when the constructor kept one (zh-Hant or en).
        /// Subscribing Cancel_OnDispose here means the Application proxy cannot be disposed while
        /// IsConnect is true.
        /// </summary>
        void Addin_OnConnection(object Application, NetOffice.Tools.ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            IsConnect = true;
            this.Application.OnDispose += Cancel_OnDispose;

            if (Culture != null)
            {
                Thread.CurrentThread.CurrentCulture = Culture;
                Thread.CurrentThread.CurrentUICulture = Culture;
            }
        }

        /// <summary>
        /// Reads the update feed location from FTDReportConfig.xml, next to the assembly that holds
        /// LogConfigUtil. The "{server_url}" token is replaced with serverUrl: for example
        /// "{server_url}/update/feed.xml" with serverUrl "S" becomes "S/update/feed.xml". With
        /// checkNewVersion false, as in doLogin, a missing file or any error stays silent. With
        /// true, the user sees both problems and results.
        /// </summary>
        public static void AutoUpdate(bool checkNewVersion, string serverUrl)
        {
            try
            {
                string xmlFilePath = Path.Combine(Path.GetDirectoryName(typeof(LogConfigUtil).Assembly.Location),
                    "FTDReportConfig.xml");
                if (!File.Exists(xmlFilePath))
                {
                    if (checkNewVersion)
                        MessageBox.Show(string.Format(Resource.FingertipResource.ExcelAddin_AutoUpdate_ConfigFile_NotExist, xmlFilePath),
                                       Resource.FingertipResource.System_Tip);
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // A null resolver keeps XmlDocument from fetching external DTDs or entities while
                // the config is loaded.
                doc.XmlResolver = null;
                doc.Load(xmlFilePath);

                // With no AutoUpdate url attribute, the method returns without starting the
                // updater and without subscribing the result handler.
                XmlNode node = doc.DocumentElement.SelectSingleNode("//AutoUpdate/@url");
                if (node != null)
                {
                    XmlNode node2 = doc.DocumentElement.SelectSingleNode("//ProductName/@value");
                    if (node2 != null)
                        AutoUpdater.ProductName = node2.Value;

                    string strUpdatePath = node.Value;
                    strUpdatePath = strUpdatePath.Replace("{server_url}", serverUrl);
                    // The result handler is attached only for a manual check. It removes itself on
                    // its first call, so repeated checks never stack handlers.
                    if (checkNewVersion)
                        AutoUpdater.CheckForUpdateEvent += new AutoUpdater.CheckForUpdateEventHandler(AutoUpdater_CheckForUpdateEvent);
                    AutoUpdater.ServerUrl = serverUrl;
                    AutoUpdater.Culture = Culture;
                    AutoUpdater.Start(strUpdatePath, checkNewVersion);
                }
            }
            catch (System.Exception e)
            {
                //读取配置文件出错：手动检查时提示，并撤销已订阅的结果处理
                if (checkNewVersion)
                {
                    AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent;
                    MessageBox.Show(Resource.FingertipResource.ExcelAddin_AutoUpdater_Error + e.Message, Resource.FingertipResource.System_Tip);
                }
            }
        }

        static void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            // Unsubscribes before doing anything else, so only one dialog or message follows each
            // manual check.
            AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent;
            if (args.Exception == null)
            {
                if (args.IsUpdateAvailable)
                {
                    AutoUpdater.OpenUpdateDialog();
                }
                else
                {
                    MessageBox.Show(Resource.FingertipResource.ExcelAddin_AutoUpdater_LatestVersion, Resource.FingertipResource.System_Tip);
                }
            }
            else
            {
                MessageBox.Show(Resource.FingertipResource.ExcelAddin_AutoUpdater_Error + args.Exception.Message, Resource.FingertipResource.System_Tip);
            }
        }

        #region IDTExtensibility2 接口

        /// <summary>
        /// Releases the child COM proxies held under the Application proxy. It skips the work while
        /// IsFreeCOM is false, which is during an ActiveWorkbook read and before the first one. The
        /// change in Factory.ProxyCount is added to TotalFree: for example, before 120 and after 95
        /// gives CurrentFree 25. Errors from the dispose are ignored, so the count still updates.
        /// </summary>
        public void FreeCOMProxy()
        {
            if (IsFreeCOM)
            {
                int before = Factory.ProxyCount;
                try
                {
                    Application.DisposeChildInstances(false);
                }
                catch
                {
                }
                int after = Factory.ProxyCount;

                int subFree = before - after;
                TotalFree += subFree;
                if (IsAddinDebug)
                    Application.Caption = String.Concat("After:", after, ",TotalFree:", TotalFree, ",CurrentFree:", subFree);

            }

        }
        #endregion IDTExtensibility2 接口

        #region IRibbonExtensibility 接口

        public void OnAction(NetOffice.OfficeApi.IRibbonControl control)
        {
            try
            {
                // Ids must match the ribbon XML. An exception from a handler is shown to the user.
                switch (control.Id)
                {
                    case "FingertipDataAddIn.open":
                        OpenReport();
                        break;
                    case "FingertipDataAddIn.loginlogoutBtn":
                        if (WebConnect.hasLogging)
                        {
                            doLogout();
                        }
                        else
                        {
                            doLogin();
                        }
                        break;
                    case "FingertipDataAddIn.save":
                        SaveReport();
                        break;
                    case "FingertipDataAddIn.saveas":
                        SaveReportAs();
                        break;
                    case "FingertipDataAddIn.report.informationMap":
                    case "FingertipDataAddIn.report.dashboard":
                    case "FingertipDataAddIn.chart.classificationcomparison":
                    case "FingertipDataAddIn.chart.timeseries":
                    case "FingertipDataAddIn.chart.association":
                    case "FingertipDataAddIn.chart.constitute":
                    case "FingertipDataAddIn.chart.frequencyanddistribution":
                    case "FingertipDataAddIn.chart.difference":
                        InsertTemplate(control.Id);
                        break;

                    case "FingertipDataAddIn.checkUpdate":
                        AutoUpdate(true, WebConnect.getServerInfo().serverURL);
                        break;
                    case "FingertipDataAddIn.aboutBtn":
                        new Util.FormAbout().ShowDialog();
                        break;
                    case "FingertipDataAddIn.helper":
                        System.Diagnostics.Process.Start("http://finger.vendor.example/help/");
                        break;
                    case "FingertipDataAddIn.sendMail":
                        new Sharing.SendMail().ShowDialog();
                        break;
                    case "FingertipDataAddIn.onlineConsulting":
                        System.Diagnostics.Process.Start("http://wpa.qq.com/msgrd?v=3&uin=QQ_UIN_PLACEHOLDER&site=qq&menu=yes");
                        break;
                    case "FingertipDataAddIn.communicationGroup":
                        new Communication.CommunicationGroupForm().ShowDialog();
                        break;
                    case "FingertipDataAddIn.feedback":
                        new Communication.FeedbackForm().ShowDialog();
                        break;
                    case "FingertipDataAddIn.appQRcode":
                        new APPDownload().ShowDialog();
                        break;
                }

            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, Resource.FingertipResource.System_Tip);
            }
        }

        /// <summary>
        /// Pins the current workbook for the whole save-as, then always unpins it, even when the
        /// dialog is cancelled or the upload throws.
        /// </summary>
        string SaveReportAs()
        {
            savingWorkbook = ActiveWorkbook;
            try
            {
                return SaveReportAsInternal(true);
            }
            finally
            {
                savingWorkbook = null;
            }
        }

        /// <summary>
        /// Returns null when BuildXmlDocument gives no document. Otherwise it returns the XML with
        /// a UTF-8 declaration in front of the root element.
        /// </summary>
        private string GetDefineXml(Excel.Workbook wb)
        {
            XmlDocument doc = BuildXmlDocument(wb);
            if (doc == null)
            {
                return null;
            }
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
            return doc.OuterXml;
        }

        /// <summary>
        /// Events stay off while the sheets are enumerated, so workbook event handlers do not fire.
        /// They are turned back on even if building fails.
        /// </summary>
        private XmlDocument BuildXmlDocument(Excel.Workbook Wb)
        {
            Application.EnableEvents = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Report/>");
                XmlElement root = doc.DocumentElement;

                if (!FillDatasetRootElement(Wb, root))
                    return null;

                XmlElement writeBacks = doc.CreateElement("WriteBacks");
                root.AppendChild(writeBacks);
                return doc;
            }
            finally
            {
                Application.EnableEvents = true;
            }
        }

        /// <summary>
        /// Adds one Sheet element per worksheet, with its name in attribute "n" and an empty Cells
        /// child. It returns true after the loop, so for a workbook with Sheet1 the result is
        /// &lt;Report&gt;&lt;Sheet
        /// n="Sheet1"&gt;&lt;Cells/&gt;&lt;/Sheet&gt;&lt;WriteBacks/&gt;&lt;/Report&gt;.
        /// </summary>
        private bool FillDatasetRootElement(Excel.Workbook Wb, XmlElement root)
        {
            foreach (Excel.Worksheet sheet in Wb.Worksheets)
            {
                XmlElement sheetEle = root.OwnerDocument.CreateElement("Sheet");
                root.AppendChild(sheetEle);
                sheetEle.SetAttribute("n", sheet.Name);

                XmlElement cellsEle = root.OwnerDocument.CreateElement("Cells");
                sheetEle.AppendChild(cellsEle);

            }

            return true;

        }

        /// <summary>
        /// The template comes from the server as base64. A chart template is applied to a new chart
        /// on the active sheet. Any other template opens as a new workbook with events off. The
        /// temp files are deleted afterwards.
        /// </summary>
        private void InsertTemplate(string id)
        {
            CloudChart.TemplatesForm form = new CloudChart.TemplatesForm(this.WebConnect, id);
            if (form.ShowDialog() != DialogResult.OK) return;
            FingertipDataTemplate dataTemplate = form.FingertipDataReportModuleService.getFingertipDataChartTemplate(form.SelectedTemplate.Id);
            byte[] buffer = Convert.FromBase64String(dataTemplate.template);
            if (form.ChartTemplate)
            {
                // GetTempFileName creates an empty file in the temp folder. Because that path is
                // absolute, Path.Combine inside GetExcelPath returns it unchanged. The ".crtx"
                // file is therefore written next to the temp file, and both are removed after the
                // template is applied.
                string tempFile = Path.GetTempFileName();
                string file = GetExcelPath(tempFile + ".crtx");
                File.WriteAllBytes(file, buffer);
                NetOffice.ExcelApi.Worksheet sheet = ActiveWorkbook.ActiveSheet as NetOffice.ExcelApi.Worksheet;
                // Chooses AddChart2 for 2013 and later and AddChart for older versions.
                NetOffice.ExcelApi.Shape shape = IsExcel2013OrLater ? sheet.Shapes.AddChart2() : sheet.Shapes.AddChart();
                shape.Chart.ApplyChartTemplate(file);
                FileUitl.SafeDelete(file);
                FileUitl.SafeDelete(tempFile);
            }
            else
            {
                string fileFormat = ".xlt";
                // 80 is ASCII 'P', the first byte of a zip archive, as in "PK". A zipped payload
                // is saved as ".xltx" and anything else as legacy ".xlt", so that Workbooks.Add
                // opens it with the matching format.
                if (buffer.Length > 1 && buffer[0] == 80)
                {
                    //which means zip
                    fileFormat = ".xltx";
                }
                string tempFile = Path.GetTempFileName();
                string shortFile = tempFile + fileFormat;
                string file = GetExcelPath(shortFile);
                File.WriteAllBytes(file, buffer);
                Application.EnableEvents = false;
                try
                {
                    Application.Workbooks.Add(file);
                }
                finally
                {
                    Application.EnableEvents = true;
                }
                FileUitl.SafeDelete(file);
                FileUitl.SafeDelete(tempFile);
            }
        }

        /// <summary>
        /// Updates the report in place when the workbook's bound ReportId still resolves to a
        /// catalog element on the server. If there is no id, or the element is gone, it falls back
        /// to the publish dialog in SaveReportAsInternal(false).
        /// </summary>
        private void SaveReport()
        {
            savingWorkbook = ActiveWorkbook;
            try
            {
                //check format
                if (!CheckFormat()) return;

                string reportId = _manager.Find(ActiveWorkbook).ReportId;

                CatalogService srv = new CatalogService(WebConnect);
                ICatalogElement ele = srv.getCatalogElementById(reportId);
                if (reportId != null && ele != null)
                {
                    reportId = SaveTo(reportId, ele);
                }
                else
                {
                    reportId = SaveReportAsInternal(false);
                }
            }
            finally
            {
                savingWorkbook = null;
            }
        }

        /// <summary>
        /// ScheduleReport 会调到这里
        /// </summary>
        /// <param name="isSaveAs"></param>
        /// <returns></returns>
        private string SaveReportAsInternal(bool isSaveAs)
        {
            if (!CheckFormat()) return null;

            Model.WorkbookBindData bindData = _manager.Find(ActiveWorkbook);

            // A non-empty DesignReportId makes the user confirm before publishing. SetReportId
            // clears it after each successful publish or open.
            if (!string.IsNullOrEmpty(bindData.DesignReportId))
            {
                if (MessageBox.Show(Resource.FingertipResource.ExcelAddin_SaveResultReport, Resource.FingertipResource.ExcelAddin_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                    != DialogResult.Yes)
                    return null;
            }

            if (saveDocDialog == null)
            {
                saveDocDialog = new SaveDocDialog(WebConnect);
            }
            //判断当前是另发布
            saveDocDialog.Text = isSaveAs ? "另发布" : "发布";
            SaveDocDialog dialog = saveDocDialog;
            // Pre-fills the name only for a workbook that is already on disk. An unsaved
            // workbook's FullName is not an existing file.
            if (File.Exists(ActiveWorkbook.FullName))
            {
                string name = Path.GetFileNameWithoutExtension(ActiveWorkbook.FullName);
                dialog.FileName = name;
            }
            if (dialog.ShowDialog() != DialogResult.OK)
                return null;
            try
            {
                SpreadSheetReport report = new SpreadSheetReport();
                report.define = GetDefineXml(ActiveWorkbook);
                if (report.define == null)
                {
                    return null;
                }
                // Name precedence is overwriteNode.alias, then overwriteNode.name when the alias
                // is empty, then the typed resName. The result is sanitized and given ".xlsx". For
                // example, alias "Sales/Q1" gives "SalesQ1.xlsx".
                string fileName = ValidName(dialog.overwriteNode != null ?
                    string.IsNullOrEmpty(dialog.overwriteNode.alias) ? dialog.overwriteNode.name :
                    dialog.overwriteNode.alias : dialog.resName) + ".xlsx";

                // When the workbook already has this file name, it is not re-saved here;
                // GetActiveWorkbookFileData saves it in place. Otherwise another open workbook
                // with that name must be closed first, and any existing file is moved aside before
                // SaveAs.
                if (!ActiveWorkbookIsName(fileName))
                {
                    if (!CheckCloseFile(fileName))
                    {
                        return null;
                    }

                    string path = GetExcelPath(fileName);
                    if (File.Exists(path))
                    {
                        //copy 
                        try
                        {
                            string backupPath = Path.Combine(Path.GetDirectoryName(path), "Backup");
                            // A plain file called "Backup" would block the directory, so it is
                            // deleted first. Any earlier backup of the same name is replaced.
                            // Failures anywhere in the backup are ignored and the save still goes
                            // ahead.
                            if (File.Exists(backupPath)) File.Delete(backupPath);

                            Directory.CreateDirectory(backupPath);
                            string backupFile = Path.Combine(backupPath, Path.GetFileName(path));
                            if (File.Exists(backupFile)) File.Delete(backupFile);
                            File.Move(path, backupFile);
                            //move to backup
                        }
                        catch (Exception)
                        {
                            //拷贝失败，不需要backup，继续
                        }
                    }

                    SaveWithoutEvent(path);
                }
                //读文件数据
                byte[] bs = GetActiveWorkbookFileData();
                // Overwriting keeps the chosen node's id, name and alias, and takes only the
                // description from the dialog.
                if (dialog.overwriteNode != null)
                {
                    report.id = dialog.overwriteNode.id;
                    report.name = dialog.overwriteNode.name;
                    report.desc = dialog.resDesc;
                    report.alias = dialog.overwriteNode.alias;
                    report.template = Convert.ToBase64String(bs);
                    SpreadSheetReportModuleService srsrv = new SpreadSheetReportModuleService(WebConnect);
                    srsrv.updateSpreadSheetReport(report);
                    SetReportId(ActiveWorkbook, report.id);
                    return report.id;
                }
                else
                {
                    report.id = bindData.ReportId;
                    report.name = dialog.resName;
                    report.desc = dialog.resDesc;
                    report.template = Convert.ToBase64String(bs);
                    SpreadSheetReportModuleService srsrv = new SpreadSheetReportModuleService(WebConnect);

                    string id;
                    // Without a bound ReportId the report is created new. With one, it is saved as
                    // a copy, and in both cases the service returns the id to bind.
                    if (bindData.ReportId == null)
                        id = srsrv.createSpreadsheetReport(dialog.selectNode.NodeId, report);
                    else
                        id = srsrv.saveAsSpreadsheetReport(dialog.selectNode.NodeId, report);

                    //m版需求，excel发布目录设置为默认在pc端、pad端、手机端展现
                    CatalogService cgSvr = new CatalogService(WebConnect);
                    // After publishing, the catalog node's extended JSON gets showOnPC, showOnPad
                    // and showOnPhone set to true. If extended is empty, a new object is started;
                    // otherwise the existing object is kept and extended.
                    ICatalogElement cge = cgSvr.getCatalogElementById(id);
                    Newtonsoft.Json.Linq.JObject extended = string.IsNullOrEmpty(cge.extended) ? new Newtonsoft.Json.Linq.JObject() : Newtonsoft.Json.Linq.JObject.Parse(cge.extended);
                    extended.Add("showOnPC", true);
                    extended.Add("showOnPad", true);
                    extended.Add("showOnPhone", true);
                    cgSvr.InvokeMethod("updateCatalogNode", id, null, extended.ToString());

                    SetReportId(ActiveWorkbook, id);
                    return id;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Compares only file names, case-insensitively, and only for a workbook that exists on
        /// disk. An unsaved workbook always gives false.
        /// </summary>
        private bool ActiveWorkbookIsName(string fileName)
        {
            if (File.Exists(ActiveWorkbook.FullName))
            {
                string name = Path.GetFileName(ActiveWorkbook.FullName);
                return string.Compare(name, fileName, true) == 0;
            }
            return false;
        }


        /// <summary>
        /// Uploads the current workbook over the existing element, keeping its id, name,
        /// description and alias. With temp true, the report goes to the temporary endpoint and the
        /// id it returns replaces the element's id. It returns null when the format check fails or
        /// the file is too large.
        /// </summary>
        private string SaveTo(string reportId, ICatalogElement ele, bool temp = false)
        {
            if (!CheckFormat()) return null;
            byte[] bs = GetActiveWorkbookFileData();
            // 104857600 bytes is 100 × 1024 × 1024, the 100 MB limit in the message.
            if (bs.Length > 104857600)
            {
                //文档不能大于100M
                MessageBox.Show("上传文档大小不能超过100M");
                return null;
            }
            SpreadSheetReport report = new SpreadSheetReport();
            report.id = ele.id;
            report.name = ele.name;
            report.desc = ele.desc;
            report.alias = ele.alias;
            report.template = Convert.ToBase64String(bs);
            report.define = GetDefineXml(ActiveWorkbook);

            SpreadSheetReportModuleService reportModuleService = new SpreadSheetReportModuleService(WebConnect);
            // Login is checked only after the payload is built, just before the service calls.
            WebConnect.CheckLogin();
            if (temp)
                report.id = reportModuleService.saveTempSpreadSheetReport(report);
            else
            {
                reportModuleService.updateSpreadSheetReport(report);
            }
            return report.id;
        }

        /// <summary>
        /// The inner read can change which workbook is active. The name is captured first, and in
        /// finally the first open workbook with that name is activated again, whether the read
        /// succeeded or threw.
        /// </summary>
        private byte[] GetActiveWorkbookFileData()
        {
            string name = ActiveWorkbook.Name;
            try
            {
                return GetActiveWorkbookFileDataInternal();
            }
            finally
            {
                foreach (Excel.Workbook wb in Application.Workbooks)
                {
                    if (wb.Name == name)
                    {
                        wb.Activate();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A null path saves in place. Otherwise the format is chosen from the extension: ".xltx"
        /// as an Open XML template, ".xlsx" as an Open XML workbook, anything else left to Excel.
        /// EndsWith is case-sensitive, so ".XLSX" takes the default branch.
        /// </summary>
        private void SaveWithoutEvent(string filePath)
        {
            Application.EnableEvents = false;
            try
            {
                if (filePath == null)
                    ActiveWorkbook.Save();
                else
                {
                    if (filePath.EndsWith(".xltx"))
                        ActiveWorkbook.SaveAs(filePath, Excel.Enums.XlFileFormat.xlOpenXMLTemplate);
                    else if(filePath.EndsWith(".xlsx"))
                        ActiveWorkbook.SaveAs(filePath, Excel.Enums.XlFileFormat.xlOpenXMLWorkbook);
                    else
                        ActiveWorkbook.SaveAs(filePath);
                }
            }
            finally
            {
                Application.EnableEvents = true;
            }
        }

        /// <summary>
        /// Saves the active workbook, reads its file while allowing other readers and writers, and
        /// returns the bytes. If the workbook links to spreadsheetfunctions.xlam, the zip is
        /// rebuilt so that each sheet part's references through that link become plain SSR_ names.
        /// </summary>
        private byte[] GetActiveWorkbookFileDataInternal()
        {
            SaveWithoutEvent(null);

            List<byte> workbookBytesList = new List<byte>();

            using (FileStream fs = File.Open(ActiveWorkbook.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buffer = new byte[4096];
                int i = 0;
                while ((i = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int j = 0; j < i; j++)
                    {
                        workbookBytesList.Add(buffer[j]);
                    }
                }

            }

            byte[] fileBytes = workbookBytesList.ToArray();

            // LinkSources returns a 1-based array, so i runs from 1 to Length, and i is also the
            // link's index as written in formulas.
            System.Array linksArray = ActiveWorkbook.LinkSources() as System.Array;
            if (linksArray != null)
            {
                for (var i = 1; i <= linksArray.Length; i++)
                {
                    string path = linksArray.GetValue(i) as string;
                    if (path != null && path.ToLower().EndsWith("spreadsheetfunctions.xlam"))
                    {
                        //说明不需要安装，需要放到文件里面
                        ICSharpCode.SharpZipLib.Zip.ZipInputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(new MemoryStream(fileBytes));
                        MemoryStream ms = new MemoryStream();
                        ICSharpCode.SharpZipLib.Zip.ZipOutputStream zOut = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(ms);

                        ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry;
                        byte[] buffer = new byte[4096];
                        int count;
                        // For link index 2 the pattern is "[2]!ssr_". It is matched against a
                        // lowercased copy of the sheet XML, so "[2]!SSR_Sum(" is also found, and
                        // each match is replaced with "SSR_". For example, "=[2]!ssr_sum(A1)"
                        // becomes "=SSR_sum(A1)".
                        string replaceText = "[" + i + "]!ssr_";
                        while ((zipEntry = zipStream.GetNextEntry()) != null)
                        {
                            string name = zipEntry.Name;
                            // Matches sheet parts such as "xl/worksheets/sheet1.xml". An entry
                            // with a further '/' after the prefix is copied unchanged instead.
                            if (name.StartsWith("xl/worksheets/sheet") && name.IndexOf('/', "xl/worksheets/sheet".Length) < 0)
                            {
                                MemoryStream sheetms = new MemoryStream();
                                while ((count = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    sheetms.Write(buffer, 0, count);
                                }
                                string sheetStr = System.Text.Encoding.UTF8.GetString(sheetms.ToArray());
                                string lowerStr = sheetStr.ToLower();
                                int start = lowerStr.IndexOf(replaceText);
                                StringBuilder sb = new StringBuilder();
                                int p = 0;
                                while (start >= 0)
                                {
                                    // Copies the original-case text between matches and writes
                                    // "SSR_" in place of each match. Positions come from lowerStr
                                    // but are used on sheetStr, which relies on lowercasing
                                    // keeping every character at the same index.
                                    sb.Append(sheetStr, p, start - p).Append("SSR_");

                                    p = start + replaceText.Length;
                                    start = lowerStr.IndexOf(replaceText, p);
                                }
                                sb.Append(sheetStr, p, sheetStr.Length - p);
                                sheetStr = sb.ToString();

                                byte[] bufferNew = System.Text.Encoding.UTF8.GetBytes(sheetStr);
                                ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(name);
                                // The entry size is set to the new UTF-8 length, because the
                                // rewrite shortens the part.
                                newEntry.Size = bufferNew.Length;
                                zOut.PutNextEntry(newEntry);
                                zOut.Write(bufferNew, 0, bufferNew.Length);
                            }
                            else
                            {
                                // Every other entry is copied byte for byte under the same name,
                                // with its original size.
                                ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(name);
                                newEntry.Size = zipEntry.Size;
                                zOut.PutNextEntry(newEntry);

                                while ((count = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    zOut.Write(buffer, 0, count);
                                }
                            }
                        }
                        zOut.Close();
                        // fileBytes is replaced by the rebuilt archive, so a later matching link
                        // rewrites the already-rewritten bytes.
                        fileBytes = ms.ToArray();
                    }
                }
            }

            return fileBytes;
        }

        /// <summary>
        /// Accepts the Open XML workbook format, or any format whose enum name starts with
        /// "xlExcel", such as xlExcel8. With allowTemplate, the Open XML template format is
        /// accepted too. Anything else, such as CSV, shows a message and returns false.
        /// </summary>
        private bool CheckFormat(bool allowTemplate = false)
        {
            Excel.Enums.XlFileFormat f = ActiveWorkbook.FileFormat;
            if (allowTemplate && f == Excel.Enums.XlFileFormat.xlOpenXMLTemplate) return true;
            if (f != Excel.Enums.XlFileFormat.xlOpenXMLWorkbook && f.ToString().IndexOf("xlExcel") != 0)
            {
                MessageBox.Show(Resource.FingertipResource.ExcelAddin_CheckFormat_MustBeExcel, Resource.FingertipResource.System_Tip);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The login form is modal, so hasLogging is checked after it closes. Only a successful
        /// first login starts a silent update check. A failed or cancelled login leaves
        /// _isFirstLogin true for the next attempt.
        /// </summary>
        private void doLogin()
        {
            SetBrowserEmulation();
            Login.LoginForm loginForm = new Login.LoginForm();
            loginForm.ShowDialog();

            //首次登录，自动检查更新
            if (WebConnect.hasLogging && _isFirstLogin)
            {
                AutoUpdater.ProductName = "FingertipData for Excel";
                AutoUpdater.UpdateInstallerLocation = AddinSettings.Instance.UpdateInstallerLocation;
                AutoUpdate(false, WebConnect.getServerInfo().serverURL);
                _isFirstLogin = false;
            }
        }

        /// <summary>
        /// Drops both cached dialogs so that the next login builds them again. It stops the
        /// keep-online timer and clears the local login state and the active workbook's ReportId.
        /// The ribbon is invalidated before the server logout, so labels and enabled states switch
        /// even if the logout call throws.
        /// </summary>
        public void doLogout()
        {
            openDocDialog = null;
            saveDocDialog = null;
            Login.TimerThread.EndKeepOnline();
            WebConnect.hasLogging = false;
            UserFolderId = "";
            UserName = "";
            _manager.Find(ActiveWorkbook).ReportId = null;
            OnUpdateUI();
            WebConnect.logout();
        }
        #endregion

        #region IRibbonExtensibility 成员
        public void OnRibbonLoaded(Office.IRibbonUI ribbon)
        {
            this.RibbonUi = ribbon;
        }

        /// <summary>
        /// The dropdown text names a color scheme XML in BinPath\Resource. Every chart on the
        /// active sheet is reset to match the color style first, even when no scheme file exists
        /// for that name.
        /// </summary>
        public void OnChange(Office.IRibbonControl control, string text)
        {
            string path = BinPath + @"\Resource\" + text + ".xml";
            foreach (Excel.ChartObject chart in (ActiveWorkbook.ActiveSheet as Excel.Worksheet).ChartObjects() as Excel.ChartObjects)
            {
                chart.Chart.ClearToMatchColorStyle();
            }
            if (File.Exists(path))
                ActiveWorkbook.Theme.ThemeColorScheme.Load(path);
        }

        /// <summary>
        /// Loads the ribbon XML for the current culture. For example, culture "zh-Hant" reads
        /// Resource\FingertipRibbonUI.zh-Hant.xml, and a null culture reads
        /// Resource\FingertipRibbonUI.xml. The XML is adjusted for the host version and host kind.
        /// Any failure, including a missing file, returns an empty string.
        /// </summary>
        public override string GetCustomUI(string RibbonID)
        {
            string path = "FingertipRibbonUI.xml";
            if (Culture != null)
            {
                string name = Culture.Name;
                path = path.Substring(0, path.LastIndexOf('.') + 1) + name + ".xml";
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                path = Path.Combine(BinPath + @"\Resource", path);
                string text = File.ReadAllText(path, Encoding.UTF8);

                // Hosts older than 2010 (other than the alternate host) get the 2006 custom UI
                // namespace in place of the 2009 one. The first contextMenus block is also
                // removed, as the comment below notes.
                if (!IsExcel2010OrLater && !IsWpsProgram)
                {
                    text = text.Replace("http://schemas.microsoft.com/office/2009/07/customui", "http://schemas.microsoft.com/office/2006/01/customui");

                    //excel2007不支持右键菜单
                    int start = text.IndexOf("<contextMenus>");
                    if (start >= 0)
                    {
                        int end = text.IndexOf("</contextMenus>", start) + "</contextMenus>".Length;
                        text = text.Substring(0, start) + text.Substring(end);
                    }
                }

                // Removes each span from a "HideInWPS" marker up to, but not including, the next
                // "EndHideInWPS". The end marker's own text therefore stays in the output. The
                // next search starts after the end marker, because "EndHideInWPS" itself contains
                // "HideInWPS".
                if (IsWpsProgram)
                {
                    StringBuilder sb = new StringBuilder();
                    int lastSubStringIndex = 0;
                    int start = text.IndexOf("HideInWPS");
                    while (start >= 0)
                    {
                        sb.Append(text, lastSubStringIndex, start - lastSubStringIndex);
                        lastSubStringIndex = text.IndexOf("EndHideInWPS", start);
                        start = text.IndexOf("HideInWPS", lastSubStringIndex + "EndHideInWPS".Length);
                    }
                    sb.Append(text, lastSubStringIndex, text.Length - lastSubStringIndex);
                    text = sb.ToString();
                }
                doc.LoadXml(text);
                ParseCustomUIStrings(doc, false);

                //添加应用程序的一些调试信息
                XmlElement elementDebugInfo = doc.SelectSingleNode("//*[@id='FingertipDataAddIn']") as XmlElement;
                if (elementDebugInfo != null)
                {
                    string strAddinDebug = elementDebugInfo.GetAttribute("tag");
                    if(strAddinDebug != null && strAddinDebug.Contains("AddinDebug=true"))
                        IsAddinDebug = true;
                }

                return doc.OuterXml;
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Before 2013, appends a line break to every group label under the first tabs element. It
        /// then points every dropDown at the OnGetItemLabel, OnGetItemID and OnGetItemCount
        /// callbacks and records its items. The dictionaries are cleared first because GetCustomUI
        /// can run again. A repeated dropDown id makes Dictionary.Add throw, and GetCustomUI turns
        /// that into an empty ribbon.
        /// </summary>
        private void ParseCustomUIStrings(XmlDocument doc, bool createUI)
        {
            if (!IsExcel2013OrLater)
            {
                XmlElement tabsElement = doc.GetElementsByTagName("tabs")[0] as XmlElement;
                foreach (XmlElement groupElement in tabsElement.GetElementsByTagName("group"))
                {
                    string label = groupElement.GetAttribute("label") + "\r\n";
                    groupElement.SetAttribute("label", label);
                }
            }
            _customUIDict.Clear();
            _customUIDropdownItemsDict.Clear();
            //由于有命名空间，需要 XmlNamespaceManager
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

            //需要根据具体的XML文件的命名空间的URL进行设置。要查看XML文件的命名空间的URL，用记事本打开XML文件即可。
            nsmgr.AddNamespace("ns", doc.DocumentElement.NamespaceURI);

            //选择<dropDown> 节点
            XmlNodeList ddls = doc.SelectNodes("//ns:dropDown", nsmgr);
            if (ddls != null)
                foreach (XmlElement ddEle in ddls)
                {
                    string id = ddEle.GetAttribute("id");
                    ddEle.SetAttribute("getItemLabel", "OnGetItemLabel");
                    ddEle.SetAttribute("getItemID", "OnGetItemID");
                    ddEle.SetAttribute("getItemCount", "OnGetItemCount");
                    List<Tuple<string, string>> labels = new List<Tuple<string, string>>();
                    foreach (XmlElement itemEle in ddEle.SelectNodes("ns:item", nsmgr))
                    {
                        labels.Add(Tuple.Create(itemEle.GetAttribute("id"), itemEle.GetAttribute("label")));
                    }
                    _customUIDropdownItemsDict.Add(id, labels.ToArray());
                }
        }

        /// <summary>
        /// Maps each of the six theme names used by the ribbon to its embedded image. Any other
        /// name returns null.
        /// </summary>
        public stdole.IPictureDisp OnGetImage(string resName)
        {

            switch (resName)
            {
                case "城市之光": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.城市之光);
                case "怀念往事": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.怀念往事);
                case "经典商务": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.经典商务);
                case "晴空万里": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.晴空万里);
                case "思念远方": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.思念远方);
                case "田园时光": return OleCreateConverter.ImageToPictureDisp(Resource.FingertipResource.田园时光);
            }
            return null;
        }

        /// <summary>
        /// 切换登入登出的图片
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string getImageMso(Office.IRibbonControl control)
        {
            // Only the login/logout button has a dynamic built-in icon, chosen by login state.
            // Every other id gets an empty string.
            switch (control.Id)
            {
                case "FingertipDataAddIn.loginlogoutBtn":
                    return WebConnect.hasLogging ? "DistributionListRemoveMember" : "DistributionListAddNewMember";
            }
            return string.Empty;
        }

        /// <summary>
        /// The login/logout label follows hasLogging and carries a trailing line break. Other ids
        /// come from _customUIDict, and when the key is missing TryGetValue leaves label null.
        /// </summary>
        public string OnGetLabel(Office.IRibbonControl control)
        {
            string label = string.Empty;
            switch(control.Id)
            {
                case "FingertipDataAddIn.loginlogoutBtn":
                    //若选中登录，则label = "退出"
                    return (WebConnect.hasLogging ? ("退出") : ("登录")) + "\r\n";
            }
            _customUIDict.TryGetValue(control.Id + ".label", out label);
            return label;
        }

        /// <summary>
        /// 哪些按钮可用、哪些不可用
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool OnGetEnabled(Office.IRibbonControl control)
        {
            // The listed buttons are enabled only while logged in. Every other control, including
            // login/logout, update, help and about, is always enabled. The ribbon asks again after
            // OnUpdateUI invalidates it.
            switch (control.Id)
            {
                case "FingertipDataAddIn.open":  //打开按钮
                case "FingertipDataAddIn.save":               //保存按钮
                case "FingertipDataAddIn.saveas":             //另存为新文件按钮
                case "FingertipDataAddIn.chart.classificationcomparison":       //分类对比
                case "FingertipDataAddIn.chart.timeseries":     //时间序列
                case "FingertipDataAddIn.chart.association":      //关联分析
                case "FingertipDataAddIn.chart.constitute":       //构成分析
                case "FingertipDataAddIn.chart.frequencyanddistribution":       //频率分布
                case "FingertipDataAddIn.report.informationMap":       //信息图
                case "FingertipDataAddIn.report.dashboard":       //仪表盘
                case "FingertipDataAddIn.chart.difference":       //偏差分析
                case "FingertipDataAddIn.sendMail":       //发送邮件
                case "FingertipDataAddIn.colorTheme":      //更改主题 
                case "FingertipDataAddIn.feedback":      //意见反馈
                    return WebConnect.hasLogging;
                default:
                    return true;
            }
        }
        #endregion

        public void Cancel_OnDispose(NetOffice.OnDisposeEventArgs eventArgs)
        {
            eventArgs.Cancel = IsConnect;
        }


        #region 资源管理器

        /// <summary>
        /// Opens the report chosen in the reused open dialog. A cancelled dialog does nothing.
        /// </summary>
        private void OpenReport()
        {
            AddinWebConnect webConnect = WebConnect;
            if (openDocDialog == null)
                openDocDialog = new OpenDocDialog(webConnect);

            if (openDocDialog.ShowDialog() == DialogResult.OK)
            {
                OpenReport(webConnect, openDocDialog.selectResource.id);
            }
        }

        #region 目录具体操作

        /// <summary>
        /// When the cache is filled, only the cache is consulted, and an unknown id returns null
        /// without asking the server. Otherwise each call goes to CatalogService.
        /// </summary>
        public ICatalogElement GetCatalogElement(string id)
        {
            if (CatalogElementCache.Cached)
            {
                ICatalogElement item = null;
                CatalogElementCache.NodeDict.TryGetValue(id, out item);
                return item;
            }
            return CatalogService.getCatalogElementById(id);
        }

        /// <summary>
        /// A cached lookup returns an empty array rather than null when the id has no entry, so
        /// callers can always enumerate the result.
        /// </summary>
        public ICatalogElement[] GetCatalogElementChildrenElement(string id)
        {
            if (CatalogElementCache.Cached)
            {
                List<ICatalogElement> children = null;
                CatalogElementCache.Trees.TryGetValue(id, out children);
                if (children != null) return children.ToArray();
                return new ICatalogElement[0];
            }
            return CatalogService.getChildElements(id);
        }

        #endregion 目录具体操作

        #endregion 资源管理器

        /// <summary>
        /// Creates the cache only once. Later calls leave the existing instance as it is.
        /// </summary>
        public void UpdateCatalogElementCache()
        {
            if (CatalogElementCache == null)
            {
                CatalogElementCache = new CatalogElementCache();
            }
        }

        /// <summary>
        /// Resolves a cell's bound field to its parent catalog element (a table, business view or
        /// insight output), using the caller's caches to avoid repeated server calls. A child is
        /// matched by id first and then by name. A name match rewrites the field's id and alias
        /// and, when fixCell is set, re-serializes the field into the cell's ID. It returns null,
        /// and adds a cell message when ErrorMsg and cell are given, when the prefix is not
        /// recognized or no parent or child is found.
        /// </summary>
        public static ICatalogElement CheckCellField(Model.DatasetField f, NetOffice.ExcelApi.Range cell,
            Dictionary<string, ICatalogElement> catalogCache, Dictionary<string, ICatalogElement[]> childrenCache,
            List<string> ErrorMsg = null,
            bool fixCell = true)
        {
            string[] ids = f.Field.Id.Split('.');
            bool match = false;
            // For Id "FIELD8888.a.b.c", ids[1] becomes "TAB8888.a.b": "TAB" plus the digits, then
            // every middle segment, with the trailing dot trimmed. With two parts, such as
            // "FIELD1.x", ids[1] becomes "TAB1".
            if (ids[0].StartsWith("FIELD"))
            {
                //ids[0] = FIELD8888，ids[0]去掉“FIELD”
                StringBuilder tabSb = new StringBuilder("TAB");
                tabSb.Append(ids[0].Substring("FIELD".Length)).Append('.');
                for (int i = 1; i < ids.Length - 1; i++)
                    //把ids[1]和ids[2]拼起来
                    tabSb.Append(ids[i]).Append('.');
                tabSb.Length--;
                ids[1] = tabSb.ToString();
                match = true;
            }
            else if ("BizViewOutField".Equals(ids[0]))
            {
                match = true;
            }
            else if ("INSIGHT_OUPUT_FIELD" == ids[0])
            {
                match = true;
            }
            
            if (!match)
            {
                return null;
            }
            ICatalogElement item;
            // Only found parents are cached, so a missing id is asked for again on the next call.
            // Children are cached even when empty.
            if (catalogCache.ContainsKey(ids[1]))
            {
                item = catalogCache[ids[1]];
            }
            else
            {
                item = ThisAddin.GetCatalogElement(ids[1]);
                if (item != null)
                    catalogCache[ids[1]] = item;
            }
            if (item == null)
            {
                if (ErrorMsg != null && cell != null)
                    ErrorMsg.Add(string.Format(Resource.FingertipResource.GlobalResObjDict_GlobalResObjDict_FieldNotExist_Cell, ConvertUtil.ToExcelColumnName(cell.Column) + Convert.ToString(cell.Row)));
                return null;
            }

            ICatalogElement[] children;
            if (childrenCache.ContainsKey(item.id))
            {
                children = childrenCache[item.id];
            }
            else
            {
                children = ThisAddin.GetCatalogElementChildrenElement(item.id);
                childrenCache[item.id] = children;
            }

            // The child is compared against the full field id, not against one segment of it.
            ICatalogElement ele = children.Where(x => x.id == f.Field.Id).FirstOrDefault();
            if (ele == null)
            {
                ele = children.Where(x => x.name == f.Field.Name).FirstOrDefault();
                if (ele == null)
                {
                    if (ErrorMsg != null && cell != null)
                        ErrorMsg.Add(string.Format(Resource.FingertipResource.GlobalResObjDict_GlobalResObjDict_FieldNotExist_Cell, ConvertUtil.ToExcelColumnName(cell.Column) + Convert.ToString(cell.Row)));
                    return null;
                }
                f.Field.Id = ele.id;
                f.Field.Alias = ele.alias;
                if (fixCell && cell != null)
                {
                    // Writing cell.ID would otherwise raise workbook events, so events are turned
                    // off around the write and back on even if serialization fails.
                    ThisAddin.Application.EnableEvents = false;
                    try
                    {
                        cell.ID = Newtonsoft.Json.JsonConvert.SerializeObject(f);
                    }
                    finally
                    {
                        ThisAddin.Application.EnableEvents = true;
                    }
                }
                return item;
            }
            else
            {
                f.Field.Alias = ele.alias;
                f.BizView = new Model.ResObject(item);
                return item;
            }
        }

        /// <summary>
        /// Drops each of the nine characters \ / : * ? " &lt; &gt; | and keeps everything else. For
        /// example, "a:b*c" becomes "abc", and a name made only of these characters becomes empty.
        /// </summary>
        private static String ValidName(String name)
        {
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (invalidFileNameChars.IndexOf(c) < 0)
                    sb.Append(c);
            }

            return sb.ToString();
        }

        private static string invalidFileNameChars = "\\/:*?\"<>|";

        /// <summary>
        /// Saves changes and closes with events off, so workbook close handlers do not run.
        /// </summary>
        private void CloseAndSaveWithoutEvent(Excel.Workbook Wb)
        {
            Application.EnableEvents = false;
            try
            {
                Wb.Close(true);
            }
            finally
            {
                Application.EnableEvents = true;
            }
        }

        /// <summary>
        /// Looks for an open workbook on disk whose file name matches, case-insensitively. If the
        /// user agrees, that workbook is saved and closed and true is returned; if not, false. Only
        /// the first match is considered. With no match, true is returned.
        /// </summary>
        private bool CheckCloseFile(string name)
        {
            foreach (Excel.Workbook wb in Application.Workbooks)
            {
                if (File.Exists(wb.FullName))
                {
                    string fileName = Path.GetFileName(wb.FullName);
                    if (string.Compare(name, fileName, true) == 0)
                    {
                        if (MessageBox.Show(Resource.FingertipResource.ExcelAddin_CheckCloseFile_IsOpen_MustClose, Resource.FingertipResource.System_Tip, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            CloseAndSaveWithoutEvent(wb);
                            return true;
                        }
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 下载的Excel文件应该放到文件夹里，myDocument/Fingertips/
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetExcelPath(string fileName)
        {
            if (String.IsNullOrEmpty(excelDir))
            {
                string specialDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Fingertips";
                if (!Directory.Exists(specialDir))
                    Directory.CreateDirectory(specialDir);
                return System.IO.Path.Combine(specialDir, fileName);
            }
            else
            {
                if (!Directory.Exists(excelDir))
                    Directory.CreateDirectory(excelDir);
                return System.IO.Path.Combine(excelDir, fileName);
            }
        }

        /// <summary>
        /// Clears DesignReportId while binding the new id, so later publishes of this workbook skip
        /// the overwrite warning.
        /// </summary>
        public static void SetReportId(Excel.Workbook Wb, string id)
        {
            Model.WorkbookBindData bindData = _manager.Find(Wb);
            bindData.DesignReportId = null;
            bindData.ReportId = id;
        }

        /// <summary>
        /// 当Excel文件打开时，插件还是可以操作的，此时打开报表会有异常。
        /// </summary>
        /// <param name="webConnect"></param>
        /// <param name="reportId"></param>
        /// <returns></returns>
        private bool OpenReport(AddinWebConnect webConnect, string reportId)
        {
            SpreadSheetReportModuleService reportService = new SpreadSheetReportModuleService(webConnect);
            SpreadSheetReport report = reportService.getSpreadSheetReport(reportId);
            byte[] bs = Convert.FromBase64String(report.template);
            string shortFile;
            string format = ".xls";
            if (bs.Length > 1 && bs[0] == 80)
            {
                //which means zip
                format = ".xlsx";
            }
            shortFile = ValidName(String.IsNullOrEmpty(report.alias) ? report.name : report.alias) + format;
            if (!CheckCloseFile(shortFile))
            {
                return false;
            }
            string file = GetExcelPath(shortFile);
            // Overwrites any earlier download of the same report.
            File.WriteAllBytes(file, bs);
            Application.EnableEvents = false;
            //W7中默认只能打开只读，这样用代码保存会提示错误
            try
            {
                Application.Workbooks.Open(file);
            }
            catch
            {
                // If the plain open throws, the file is opened again with every optional argument
                // missing except the last, which is passed as true. The file on disk is then
                // deleted and the workbook saved back to the same path.
                Excel.Workbook wb = Application.Workbooks.Open(file,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, true);
                FileUitl.SafeDelete(file);
                wb.SaveAs(file);
            }
            finally
            {
                Application.EnableEvents = true;
            }
            // The new workbook is expected to be active after Open, so the report id is bound to
            // it through ActiveWorkbook.
            SetReportId(ActiveWorkbook, reportId);
            if (this.IsExcel2013OrLater)
            {
                //excel2013以上设置工作薄“已停保护”—— Saved属性为true
                //（如Excel2010打开新文档后会自动设置Saved为false，但是Excel2013不会自动设置）
                //工作薄为“未停保护”会影响“与服务器连接”的功能
                ActiveWorkbook.Saved = true;
            }
            ActiveRibbonTab();
            UpdateUIByCurrentSelection();
            return true;
        }

        protected void ActiveRibbonTab()
        {
            if (RibbonUi != null)
            {
                // Does nothing before OnRibbonLoaded has stored the ribbon.
                RibbonUi.ActivateTab("TalsarixExcelAddIn2007");
            }
        }

        public void UpdateUIByCurrentSelection()
        {
            // Only refreshes when logged in and a workbook is active. The selection state is
            // updated before the ribbon is invalidated, so the callbacks read the new state.
            if (WebConnect.hasLogging && ActiveWorkbook != null)
            {
                selectState.Update(Application.Selection as Excel.Range, ActiveWorkbook.ActiveSheet as Excel.Worksheet, null);
                OnUpdateUI();
            }
        }

        /// <summary>
        /// RibbonUi is set only in OnRibbonLoaded, so this must not run before the ribbon has
        /// loaded.
        /// </summary>
        public virtual void OnUpdateUI()
        {
            //通知Excel重新获取Lable text和Enabled，具体实现，点击式的会在鼠标移动上面时候处理
            RibbonUi.Invalidate();
        }

        /// <summary>
        /// Returns the range from A1 to the last used cell, so the area above and left of the used
        /// range is included. For example, a used range of C3:E10 gives A1:E10. At 1,000,000 cells
        /// or more, the last cell is taken from SpecialCells, falling back to the used range's last
        /// cell when that throws. Any error is wrapped in InEditException, and events are turned
        /// back on in every case.
        /// </summary>
        public static Excel.Range GetSheetUsedRange(Excel.Worksheet sheet)
        {
            sheet.Application.EnableEvents = false;
            try
            {
                Excel.Range xlsAppStartCell = sheet.Cells[1, 1]; //excel范围开始的A1
                Excel.Range xlsAppEndCell = null;
                Excel.Range usedRange = sheet.UsedRange;
                if (usedRange.Count >= 1000000)//100万
                {
                    try
                    {
                        xlsAppEndCell = sheet.UsedRange.SpecialCells(Excel.Enums.XlCellType.xlCellTypeLastCell);
                    }
                    catch
                    {
                        //Error occurs for custom format
                    }
                }
                if (xlsAppEndCell == null)
                {
                    xlsAppEndCell = usedRange[usedRange.Count];
                }
                Excel.Range result = sheet.Range(xlsAppStartCell, xlsAppEndCell);
                // Disposes the helper proxies once the result range is built, so they are not kept
                // as child proxies.
                xlsAppStartCell.Dispose();
                xlsAppEndCell.Dispose();
                usedRange.Dispose();
                return result;
            }
            catch (Exception e)
            {
                throw new InEditException(e);
            }
            finally
            {
                sheet.Application.EnableEvents = true;
            }
        }

        /// <summary>
        /// True for an unmerged cell, or for the top-left cell of its merge area. For a merge
        /// B2:D4, B2 is valid and C3 is not. Any COM error also gives false.
        /// </summary>
        public static bool IsValidCell(Excel.Range r)
        {
            try
            {
                return (!IsMerged(r)) || (r.Row == r.MergeArea.Row && r.Column == r.MergeArea.Column);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //FDS-454  合并单元格，如果只选择中间的单元格，合并区域的左上角不选择，此时，[右键][指尖]中不显示行列选择菜单
        private static bool IsMerged(Excel.Range r)
        {
            // MergeCells comes back as DBNull when the range is only partly merged, and that case
            // also counts as merged.
            return (r.MergeCells is DBNull || (bool)r.MergeCells);
        }

        /// <summary>
        /// Serves built-in ribbon icons per (id, requested size) from imageCache. A miss calls
        /// CommandBars.GetImageMso late-bound and scales the result to the screen DPI; a 16×16 icon
        /// at 144 DPI becomes 24×24. The cache key is the requested size, not the scaled one. A
        /// failed or null fetch is not cached, so it is tried again next time.
        /// </summary>
        public Bitmap GetMsoImage(string id, Size size)
        {
            List<Tuple<Size, Bitmap>> sizeMap = null;
            if (!imageCache.TryGetValue(id, out sizeMap))
            {
                sizeMap = new List<Tuple<Size, Bitmap>>();
                imageCache.Add(id, sizeMap);
            }
            int index;
            for (index = 0; index < sizeMap.Count; index++)
            {
                if (sizeMap[index].Item1 == size)
                {
                    break;
                }
            }
            if (index != sizeMap.Count) return sizeMap[index].Item2;

            object image = null;
            try
            {
                image = NetOffice.Invoker.SingleMethodReturn(Application.CommandBars, "GetImageMso", new object[] { id, size.Width, size.Height });
            }
            catch { }
            if (image != null)
            {
                Bitmap bmp = OleCreateConverter.PictureDispToImage(image as stdole.IPictureDisp);
                // A throwaway form supplies a Graphics to read the screen DPI, and both are
                // disposed right after.
                Form dpiForm = new Form();
                Graphics g = dpiForm.CreateGraphics();
                float x = g.DpiX, y = g.DpiY;
                g.Dispose();
                dpiForm.Dispose();
                if (x != 96 || y != 96)
                {
                    Bitmap newBmp = new Bitmap((int)(bmp.Width * x / 96), (int)(bmp.Height * y / 96));
                    Graphics g2 = Graphics.FromImage(newBmp);
                    g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g2.DrawImage(bmp, new RectangleF(0, 0, newBmp.Width, newBmp.Height));
                    g2.Dispose();
                    bmp = newBmp;
                }
                sizeMap.Add(Tuple.Create(size, bmp));
                // Releases the picture COM object once its bitmap has been copied out.
                Marshal.ReleaseComObject(image);
                return bmp;
            }
            return null;
        }


        /// <summary>
        /// 用于发布系统功能区报表和应用链接
        /// </summary>
        /// <returns></returns>
        public byte[] GetReportTemplateData()
        {
            // Exports the active workbook as a template by saving it as a ".xltx" file beside a
            // fresh temp file and reading those bytes. An unsaved workbook stays bound to that
            // template file afterwards. A saved one is written back to its original path, the file
            // there having been deleted first, and the template file is then removed.
            string tempFile = null;
            byte[] bs;
            if (string.IsNullOrEmpty(ActiveWorkbook.Path))
            {
                // GetTempFileName has just created the file without the ".xltx" suffix. The delete
                // only guards the suffixed path before SaveAs.
                tempFile = GetExcelPath(Path.GetTempFileName()) + ".xltx";
                //new temp file always not exist
                FileUitl.SafeDelete(tempFile);
                SaveWithoutEvent(tempFile);
                bs = GetActiveWorkbookFileData();
            }
            else
            {
                string file = ActiveWorkbook.FullName;
                tempFile = GetExcelPath(Path.GetTempFileName()) + ".xltx";
                FileUitl.SafeDelete(tempFile);
                SaveWithoutEvent(tempFile);
                bs = GetActiveWorkbookFileData();
                FileUitl.SafeDelete(file);
                SaveWithoutEvent(file);
                FileUitl.SafeDelete(tempFile);
            }
            return bs;
        }
    }

}
