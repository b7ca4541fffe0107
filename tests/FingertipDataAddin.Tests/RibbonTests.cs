/*
 * Exercises the add-in's ribbon entry points, each test building a fresh add-in through TestEnv
 * and disposing it to log out. The tests check the custom UI XML chosen by Excel version, WPS
 * install path and UI culture, COM proxy release, colour themes, image dialogs, link opening,
 * used-range and merged-cell rules, and catalog field matching. Dialogs.Run drives the modal forms
 * an action opens, and AssertOpens turns a browser launch into a script run that leaves a marker
 * file. Several tests change process-wide state (thread culture, current directory, registry, a
 * resource file) and put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FingertipDataAddin.Util;
using FingertipDataAddin.WebClient;
using Xunit;
using Excel = NetOffice.ExcelApi;

namespace FingertipDataAddin.Tests
{
    public class RibbonTests
    {
        /// <summary>
        /// Registry key under the current user holding per-executable browser emulation values;
        /// NavigateUrl is expected to write 11000 here for each of the three host executables.
        /// </summary>
        private const string WebBrowserRegPath = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        /// <summary>
        /// Version 12.0 selects the 2006 customUI schema with no context menus and a label ending
        /// in an encoded CR LF, while other versions get the 2009 schema; a host path inside a WPS
        /// Office folder swaps the online consulting button for the communication group.
        /// </summary>
        [Fact]
        public void CustomUIFollowsCultureExcelVersionAndWps()
        {
            using (TestEnv env = new TestEnv())
            {
                // With the default application settings the 2009 schema, context menus and the
                // Chinese labels appear, and debug mode stays off.
                string ui = env.Addin.GetCustomUI("Microsoft.Excel.Workbook");
                Assert.Contains("http://schemas.microsoft.com/office/2009/07/customui", ui);
                Assert.Contains("<contextMenus>", ui);
                Assert.Contains("FingertipDataAddIn.onlineConsulting", ui);
                Assert.Contains("label=\"报表\"", ui);
                Assert.False(env.Addin.IsAddinDebug);

                // GetCustomUI reads App.Version on each call, so changing it on the same add-in
                // changes the next XML.
                env.App.Version = "12.0";
                ui = env.Addin.GetCustomUI("Microsoft.Excel.Workbook");
                Assert.Contains("http://schemas.microsoft.com/office/2006/01/customui", ui);
                Assert.DoesNotContain("contextMenu", ui);
                Assert.Contains("label=\"报表&#xD;&#xA;\"", ui);

                env.App.Version = "16.0";
                // Only the path marks WPS here: version 16.0 by itself keeps the 2009 schema and
                // the context menus.
                env.App.Path = @"C:\Program Files\WPS Office\office6";
                ui = env.Addin.GetCustomUI("Microsoft.Excel.Workbook");
                Assert.DoesNotContain("FingertipDataAddIn.onlineConsulting", ui);
                Assert.Contains("FingertipDataAddIn.communicationGroup", ui);
                Assert.Contains("<contextMenus>", ui);
            }

            // UI culture belongs to the thread, so the saved value is put back in finally and
            // later tests on this thread keep their culture.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                // Each culture gets its own add-in, built after the culture has been set.
                using (TestEnv env = new TestEnv())
                    Assert.Contains("label=\"指尖數據\"", env.Addin.GetCustomUI("Microsoft.Excel.Workbook"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                using (TestEnv env = new TestEnv())
                    Assert.Contains("label=\"Fingertip Data\"", env.Addin.GetCustomUI("Microsoft.Excel.Workbook"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                new TestEnv().Dispose();
            }
        }

        /// <summary>
        /// The debug flag comes from an AddinDebug=true tag on the root element of
        /// Resource/FingertipRibbonUI.xml, which GetCustomUI reads.
        /// </summary>
        [Fact]
        public void FreeCOMProxyDisposesProxiesAndShowsCountsInDebug()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "FingertipRibbonUI.xml");
            string original = File.ReadAllText(file);
            using (TestEnv env = new TestEnv())
            {
                try
                {
                    // The resource file is patched only around the one GetCustomUI call and
                    // written back in finally, so other tests read the untouched XML even if the
                    // call throws.
                    File.WriteAllText(file, original.Replace("id=\"FingertipDataAddIn\"", "id=\"FingertipDataAddIn\" tag=\"AddinDebug=true\""));
                    env.Addin.GetCustomUI("Microsoft.Excel.Workbook");
                }
                finally
                {
                    File.WriteAllText(file, original);
                }
                Assert.True(env.Addin.IsAddinDebug);

                env.Addin.FreeCOMProxy(); // does nothing before the add-in has used Excel
                Excel.Worksheet sheet = (Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet;
                // Writing five cells makes NetOffice proxies for the sheet and its cells, giving
                // FreeCOMProxy something to release.
                for (int i = 1; i <= 5; i++)
                    sheet.Cells[i, 1].Value = i;
                // Factory.ProxyCount is NetOffice's global count of live proxies, so a lower count
                // after FreeCOMProxy shows that some were disposed.
                int before = NetOffice.Factory.ProxyCount;
                env.Addin.FreeCOMProxy();
                Assert.True(NetOffice.Factory.ProxyCount < before);
                // In debug mode the application caption is set to the proxy count left after
                // freeing, followed by a running total freed.
                Assert.StartsWith("After:" + NetOffice.Factory.ProxyCount + ",TotalFree:", env.App.Caption);

                // The Excel the add-in is connected to is not disposed under it.
                env.App.Dispose();
                Assert.False(env.App.IsDisposed);
            }
        }

        /// <summary>
        /// Choosing a theme in the colour theme control resets the existing chart once to match the
        /// colour style and loads the scheme file named after the chosen item.
        /// </summary>
        [Fact]
        public void ColourThemeResetsChartsAndLoadsTheScheme()
        {
            using (TestEnv env = new TestEnv())
            {
                Excel.Worksheet sheet = (Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet;
                // The chart has to exist before the change so that its reset can be counted.
                Excel.Chart chart = sheet.Shapes.AddChart().Chart;
                env.Addin.OnChange(new TestEnv.Control("FingertipDataAddIn.colorTheme"), "城市之光");
                Assert.Equal(1, chart.ClearToMatchColorStyleCount);
                Assert.EndsWith("城市之光.xml", env.Addin.ActiveWorkbook.Theme.ThemeColorScheme.LoadedFile);
                Assert.Contains("城市之光", env.Addin.ActiveWorkbook.Theme.ThemeColorScheme.LoadedXml);
            }
        }

        [Fact]
        public void ImageDialogsOpenWithTheirImages()
        {
            using (TestEnv env = new TestEnv())
            {
                // Each of these buttons opens a modal form; the handler only captures it, and
                // Dialogs.Run then closes it with Cancel.
                foreach (string id in new[] { "FingertipDataAddIn.aboutBtn", "FingertipDataAddIn.appQRcode", "FingertipDataAddIn.communicationGroup" })
                {
                    Form shown = null;
                    Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control(id)),
                        Dialogs.On<Form>(f => shown = f));
                    Assert.NotNull(shown);
                    Assert.Contains(shown.Controls.OfType<PictureBox>(), p => p.Image != null);
                }
                // OLE pictures do not exist under Mono: the theme images get that far.
                Assert.Throws<NotImplementedException>(() => env.Addin.OnGetImage("城市之光"));
                // Unknown image names and Office built-in image ids return null rather than
                // throwing.
                Assert.Null(env.Addin.OnGetImage("unknown"));
                Assert.Null(env.Addin.GetMsoImage("FileOpen", new System.Drawing.Size(16, 16)));
            }
        }

        /// <summary>
        /// Mono starts a url as a file below the current folder, so the test's "browser" is a
        /// script at that path that records that it ran.
        /// </summary>
        private static void AssertOpens(string url, Action action)
        {
            // A new temp folder per call keeps scripts and marker files from earlier calls out of
            // the check.
            string root = Path.Combine(Path.GetTempPath(), "browser-" + Guid.NewGuid().ToString("N"));
            string script = root + "/" + url.Replace("//", "/");
            string opened = Path.Combine(root, "opened");
            // Made by the shell: MONO_IOMAP would drop the colon of "http:" from a .NET path.
            var make = new System.Diagnostics.ProcessStartInfo("/bin/sh",
                "-c 'mkdir -p \"$(dirname \"$T\")\" && printf \"#!/bin/sh\\ntouch $O\\n\" > \"$T\" && chmod +x \"$T\"'") { UseShellExecute = false };
            // Paths go through environment variables so the shell quotes them; the generated
            // script, when run, only touches the opened marker.
            make.EnvironmentVariables["T"] = script;
            make.EnvironmentVariables["O"] = opened;
            // Waits for the shell so the script exists before the action can launch it.
            System.Diagnostics.Process.Start(make).WaitForExit();
            string cwd = Environment.CurrentDirectory;
            // The url resolves against the current directory, so that is switched to root for the
            // action and restored in finally even if the action throws.
            Environment.CurrentDirectory = root;
            try
            {
                action();
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // Launching may finish after the action returns, so the marker is polled up to 50
            // times at 100 ms, about five seconds in all.
            for (int i = 0; i < 50 && !File.Exists(opened); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(opened), url + " was not opened");
        }

        [Fact]
        public void OnlineConsultingAndNavigateUrlOpenTheirLinks()
        {
            using (TestEnv env = new TestEnv())
            {
                // The consulting button opens its fixed chat url before any log-in.
                AssertOpens("http://wpa.qq.com/msgrd?v=3&uin=QQ_UIN_PLACEHOLDER&site=qq&menu=yes",
                    () => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.onlineConsulting")));

                // Deleting the emulation key first lets the asserts below show that NavigateUrl
                // writes the values; false stops it throwing when the key is absent.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(WebBrowserRegPath, false);
                env.Login("demo", "demo123");
                // Parameters are appended as a form-encoded query: "a b" becomes "a+b" and "报"
                // becomes its UTF-8 bytes percent-encoded in lowercase.
                AssertOpens(TestEnv.Server.Url + "/vision/report.jsp?id=a+b&name=%e6%8a%a5",
                    () => env.Addin.NavigateUrl("/vision/report.jsp", new Dictionary<string, string> { { "id", "a b" }, { "name", "报" } }));
                foreach (string exe in new[] { "WebBrowser.exe", "Excel.exe", "et.exe" })
                    Assert.Equal("11000", RegUtil.getValueRegEdit(WebBrowserRegPath, exe));

                // The values are written once per run.
                RegUtil.SetValueRegEdit(WebBrowserRegPath, "Excel.exe", "0");
                // A second call in the same run leaves the changed value alone, which shows the
                // values are written only once.
                env.Addin.SetBrowserEmulation();
                Assert.Equal("0", RegUtil.getValueRegEdit(WebBrowserRegPath, "Excel.exe"));
            }
        }

        [Fact]
        public void UsedRangeStartsAtA1AndMergedCellsCountOnlyTopLeft()
        {
            using (TestEnv env = new TestEnv())
            {
                Excel.Worksheet sheet = (Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet;
                // Data at C5 and E10 still gives a range anchored at A1: rows 1 to 10 by columns A
                // to E, 10 × 5 = 50 cells.
                sheet.Cells[5, 3].Value = "x";
                sheet.Cells[10, 5].Value = 1;
                Excel.Range used = ObleRen.FingertipDataAddin.GetSheetUsedRange(sheet);
                Assert.Equal(new[] { 1, 1, 50 }, new[] { used.Row, used.Column, used.Count });
                // GetSheetUsedRange leaves application events enabled after it returns.
                Assert.True(env.App.EnableEvents);

                // Inside the merged B2:C3 block only the top-left B2 counts as valid and C3 does
                // not; the unmerged A1 is valid too.
                sheet.Range("B2", "C3").Merge();
                Assert.True(ObleRen.FingertipDataAddin.IsValidCell(sheet.Cells[2, 2]));
                Assert.False(ObleRen.FingertipDataAddin.IsValidCell(sheet.Cells[3, 3]));
                Assert.True(ObleRen.FingertipDataAddin.IsValidCell(sheet.Cells[1, 1]));
            }
        }

        [Fact]
        public void CheckCellFieldMatchesByIdThenByName()
        {
            using (TestEnv env = new TestEnv())
            {
                // Catalog writes go to the server, so a log-in comes first.
                env.Login("demo", "demo123");
                // A unique view id keeps repeated runs against the shared server from clashing.
                string view = "BV" + Guid.NewGuid().ToString("N");
                string fieldId = "BizViewOutField." + view + ".amount";
                CatalogService catalog = env.Addin.CatalogService;
                catalog.createCatalogElement("HOME_demo", new ICatalogElement { id = view, name = "销售视图", type = "DIRECTORY" });
                // The field id has the form BizViewOutField.<view>.<name>, and the view id in its
                // middle is what ties a field to its view.
                catalog.createCatalogElement(view, new ICatalogElement { id = fieldId, name = "amount", alias = "金额" });
                // The caches and the error list are passed to every call below and kept across
                // them; errors gathers one message per unmatched cell.
                var catalogCache = new Dictionary<string, ICatalogElement>();
                var childrenCache = new Dictionary<string, ICatalogElement[]>();
                var errors = new List<string>();
                Excel.Worksheet sheet = (Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet;
                Func<string, string, ObleRen.Model.DatasetField> field = (id, name) =>
                    new ObleRen.Model.DatasetField { Field = new ObleRen.Model.Field { Id = id, Name = name } };

                // An exact id match returns the view element and fills in the alias and BizView
                // from the catalog, whatever the field's own name is.
                var byId = field(fieldId, "other");
                Assert.Equal(view, ObleRen.FingertipDataAddin.CheckCellField(byId, null, catalogCache, childrenCache, errors).id);
                Assert.Equal("金额", byId.Field.Alias);
                Assert.Equal(view, byId.BizView.Id);

                // The id is stale but the name matches a child of the view, so the field takes the
                // current id and the cell's ID is updated to contain it.
                var byName = field("BizViewOutField." + view + ".old", "amount");
                Excel.Range cell = sheet.Cells[5, 3];
                Assert.NotNull(ObleRen.FingertipDataAddin.CheckCellField(byName, cell, catalogCache, childrenCache, errors));
                Assert.Equal(fieldId, byName.Field.Id);
                Assert.Contains(fieldId, cell.ID);

                // No match by id or name, an unknown view, and an id without the BizViewOutField
                // prefix all return null.
                Assert.Null(ObleRen.FingertipDataAddin.CheckCellField(field("BizViewOutField." + view + ".gone", "gone"), sheet.Cells[7, 28], catalogCache, childrenCache, errors));
                Assert.Null(ObleRen.FingertipDataAddin.CheckCellField(field("BizViewOutField.NONE.x", "x"), sheet.Cells[1, 1], catalogCache, childrenCache, errors));
                Assert.Null(ObleRen.FingertipDataAddin.CheckCellField(field("OTHER.x", "x"), sheet.Cells[1, 2], catalogCache, childrenCache, errors));
                string missing = TestEnv.R("GlobalResObjDict_GlobalResObjDict_FieldNotExist_Cell");
                // Only two errors appear, for AB7 (row 7, column 28) and A1; the id without the
                // prefix at B1 adds none, and neither does the null cell of the first call.
                Assert.Equal(new[] { string.Format(missing, "AB7"), string.Format(missing, "A1") }, errors);
            }
        }
    }
}
