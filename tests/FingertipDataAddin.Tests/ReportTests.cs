/*
 * Tests publishing workbooks as server reports through the ribbon's Save, Save As and Open
 * buttons, each test in its own TestEnv logged in as demo. Publish answers the SaveDocDialog and
 * returns the id of the report it made, and ServerBytes fetches the file the server stores so it
 * can be compared byte for byte with the local workbook. The tests cover a full publish, open and
 * save round trip, the backup kept when a report is overwritten, the rewriting of links to an
 * add-in file in the uploaded copy, and the refusal of files that are not Excel workbooks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FingertipDataAddin.WebClient;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using ObleRen;
using Xunit;
using Excel = NetOffice.ExcelApi;

namespace FingertipDataAddin.Tests
{
    public class ReportTests
    {
        private static readonly TestEnv.Control Open = new TestEnv.Control("FingertipDataAddIn.open");
        private static readonly TestEnv.Control Save = new TestEnv.Control("FingertipDataAddIn.save");
        private static readonly TestEnv.Control SaveAs = new TestEnv.Control("FingertipDataAddIn.saveas");

        private static string Unique(string name)
        {
            // Appends the first 8 of the 32 hex digits of a new GUID, so "销售" becomes "销售" plus 8
            // hex characters and reports published by earlier runs to the same server data don't
            // share a name.
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static byte[] ServerBytes(TestEnv env, string id)
        {
            // The report's template field is base64. Decoding it gives the file bytes the server
            // holds.
            return Convert.FromBase64String(new SpreadSheetReportModuleService(env.Addin.WebConnect).getSpreadSheetReport(id).template);
        }

        private static string Publish(TestEnv env, Action<SaveDocDialog> fill)
        {
            Dialogs.Run(() => env.Addin.OnAction(SaveAs), Dialogs.On<SaveDocDialog>(f => { fill(f); f.OnSave(); }));
            // Takes the last child of HOME_demo as the report just published, so this relies on
            // the catalog listing the newest report last.
            return env.Addin.CatalogService.getChildElements("HOME_demo").Last().id;
        }

        [Fact]
        public void PublishOpenAndSaveAReport()
        {
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                string name = Unique("销售");
                ((Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet).Cells[1, 1].Value = "first";
                string id = Publish(env, f => { f.SelectFolder("HOME_demo"); f.FileName = name; f.ResDesc = "月报"; });

                Excel.Workbook wb = env.Addin.ActiveWorkbook;
                // After publishing, the active workbook is the local copy at GetExcelPath(name +
                // ".xlsx"). The expected path is turned into forward slashes to match wb.FullName
                // as it comes back here.
                Assert.Equal(env.Addin.GetExcelPath(name + ".xlsx").Replace('\\', '/'), wb.FullName);
                Assert.Equal(File.ReadAllBytes(wb.FullName), ServerBytes(env, id));
                ICatalogElement node = env.Addin.CatalogService.getCatalogElementById(id);
                Assert.Equal(new[] { name, "月报" }, new[] { node.name, node.desc });
                JObject extended = JObject.Parse(node.extended);
                // A report published with only the folder, name and description set is shown on
                // all three device types.
                Assert.True((bool)extended["showOnPC"] && (bool)extended["showOnPad"] && (bool)extended["showOnPhone"]);
                Assert.Contains("<Sheet n=\"Sheet1\"><Cells /></Sheet>", new SpreadSheetReportModuleService(env.Addin.WebConnect).getSpreadSheetReport(id).define);

                // Opening it again closes the open copy (after asking) and binds the download.
                Dialogs.Answer = System.Windows.Forms.DialogResult.Yes;
                Dialogs.Run(() => env.Addin.OnAction(Open), Dialogs.On<OpenDocDialog>(f =>
                {
                    // Opening with nothing selected fails and shows the must-select message, the
                    // first of the two messages asserted after the run.
                    Assert.False(f.OnOpen());
                    Assert.True(f.SelectReport(id));
                    f.OnOpen();
                }));
                Assert.Equal(new[] { TestEnv.R("OpenDocDialog_MustSelectReport"), TestEnv.R("ExcelAddin_CheckCloseFile_IsOpen_MustClose") }, Dialogs.Messages);
                wb = env.Addin.ActiveWorkbook;
                Assert.Equal(ServerBytes(env, id), File.ReadAllBytes(wb.FullName));
                Assert.Equal("TalsarixExcelAddIn2007", env.Ribbon.ActiveTab);

                // The bound report is updated in place.
                byte[] before = ServerBytes(env, id);
                ((Excel.Worksheet)wb.ActiveSheet).Cells[2, 2].Value = "changed";
                env.Addin.OnAction(Save);
                byte[] after = ServerBytes(env, id);
                Assert.NotEqual(before, after);
                Assert.Equal(File.ReadAllBytes(wb.FullName), after);
                // Save updates the bound report in place rather than publishing a new one, so
                // exactly one child carries this name.
                Assert.Single(env.Addin.CatalogService.getChildElements("HOME_demo"), e => e.name == name);

                // A report deleted after the dialog listed it: the server's error is shown.
                Dialogs.Run(() => env.Addin.OnAction(Open), Dialogs.On<OpenDocDialog>(f =>
                {
                    Assert.True(f.SelectReport(id));
                    // The report is deleted after it was selected, so OnOpen still asks for this
                    // id and must fail on the server's side.
                    env.Addin.CatalogService.deleteCatalogElement(id);
                    f.OnOpen();
                }));
                // Assert.Single also checks that the server's error was the only message shown in
                // this run.
                Assert.Contains(id, Assert.Single(Dialogs.Messages));
            }
        }

        [Fact]
        public void OverwritingKeepsABackupOfTheLocalFile()
        {
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                string name = Unique("周报");
                string id = Publish(env, f => { f.SelectFolder("HOME_demo"); f.FileName = name; });
                // The local file as first published. It is expected to reappear in the Backup
                // folder once the report is overwritten.
                byte[] first = File.ReadAllBytes(env.Addin.ActiveWorkbook.FullName);

                // The new workbook becomes active, so Save As targets it. Selecting the existing
                // report id makes the save overwrite that report, and Answer Yes accepts the
                // question this raises.
                env.App.Workbooks.Add();
                ((Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet).Cells[3, 3].Value = "second";
                Dialogs.Answer = System.Windows.Forms.DialogResult.Yes;
                Dialogs.Run(() => env.Addin.OnAction(SaveAs), Dialogs.On<SaveDocDialog>(f => { f.SelectReport(id); f.OnSave(); }));

                string path = env.Addin.GetExcelPath(name + ".xlsx");
                // The old local file is kept under Backup next to the report's local path, with
                // the same file name, while the local path itself now matches the new upload.
                Assert.Equal(first, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), "Backup", name + ".xlsx")));
                Assert.Equal(File.ReadAllBytes(path), ServerBytes(env, id));
                Assert.NotEqual(first, ServerBytes(env, id));
            }
        }

        [Fact]
        public void LinksToSpreadsheetFunctionsAreRewrittenInTheUpload()
        {
            // Builds a minimal xlsx by hand: one sheet whose A1 formula calls two functions
            // through external reference [1], which points to an add-in file.
            string file = Path.Combine(Path.GetTempPath(), Unique("ssr") + ".xlsx");
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(file)))
            {
                Action<string, string> part = (name, xml) =>
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] bytes = Encoding.UTF8.GetBytes(xml);
                    zip.Write(bytes, 0, bytes.Length);
                };
                const string rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                part("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + rels + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets><externalReferences><externalReference r:id=\"rId2\"/></externalReferences></workbook>");
                part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rels + "/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"" + rels + "/externalLink\" Target=\"externalLinks/externalLink1.xml\"/></Relationships>");
                // [1]! refers to the first externalReference, externalLink1, whose relationship
                // targets the xlam. The function names differ in case, ssr_Sum against SSR_Avg.
                part("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\"><f>[1]!ssr_Sum(B1)+[1]!SSR_Avg(B2)</f></c></row></sheetData></worksheet>");
                part("xl/externalLinks/externalLink1.xml", "<externalLink xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"/>");
                part("xl/externalLinks/_rels/externalLink1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rels + "/externalLinkPath\" Target=\"file:///C:\\Addins\\SpreadsheetFunctions.xlam\" TargetMode=\"External\"/></Relationships>");
            }
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                env.App.Workbooks.Open(file);
                string id = Publish(env, f => { f.SelectFolder("HOME_demo"); f.FileName = Unique("函数"); });

                // Reads the text of xl/worksheets/sheet1.xml from the bytes of an xlsx file.
                Func<byte[], string> sheet = bytes =>
                {
                    using (ZipFile zip = new ZipFile(new MemoryStream(bytes)))
                        return new StreamReader(zip.GetInputStream(zip.GetEntry("xl/worksheets/sheet1.xml"))).ReadToEnd();
                };
                // In the upload the [1]! prefix is removed and the prefix is written as SSR_, so
                // ssr_Sum(B1) becomes SSR_Sum(B1) and SSR_Avg(B2) keeps its name.
                Assert.Contains("<f>SSR_Sum(B1)+SSR_Avg(B2)</f>", sheet(ServerBytes(env, id)));
                // The local workbook keeps the link form, so the rewrite affects only the uploaded
                // copy.
                Assert.Contains("[1]!ssr_Sum(B1)", sheet(File.ReadAllBytes(env.Addin.ActiveWorkbook.FullName)));
            }
        }

        [Fact]
        public void OnlyExcelFormatsArePublished()
        {
            string file = Path.Combine(Path.GetTempPath(), Unique("data") + ".csv");
            File.WriteAllText(file, "a,b\n1,2\n");
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                env.App.Workbooks.Open(file);
                // The count is taken before the attempts, so an equal count at the end shows that
                // neither button published anything.
                int reports = env.Addin.CatalogService.getChildElements("HOME_demo").Length;
                foreach (TestEnv.Control button in new[] { Save, SaveAs })
                {
                    // No form handler is given, because each button must stop at the format
                    // message. The equality on each pass shows that Messages holds only the
                    // current run's messages.
                    Dialogs.Run(() => env.Addin.OnAction(button));
                    Assert.Equal(new[] { TestEnv.R("ExcelAddin_CheckFormat_MustBeExcel") }, Dialogs.Messages);
                }
                Assert.Equal(reports, env.Addin.CatalogService.getChildElements("HOME_demo").Length);
            }
        }
    }
}
