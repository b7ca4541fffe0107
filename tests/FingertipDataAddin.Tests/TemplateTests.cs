/*
 * Tests template series and templates end to end: an admin creates a series and saves a template
 * from the active workbook, then another user browses, previews, favours and inserts a chart
 * template, or opens a report template as a new workbook. The helpers reach TemplatesForm's
 * private panels, buttons and handlers by reflection. Dialogs.Run answers the nested series and
 * template forms and the message boxes each action opens. Templates live on the shared test
 * server, so series names carry a random suffix to stay distinct between runs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FingertipDataAddin.WebClient;
using ObleRen.CloudChart;
using ObleRen.CloudTemplates;
using Xunit;
using Excel = NetOffice.ExcelApi;

namespace FingertipDataAddin.Tests
{
    /// <summary>
    /// Drives TemplatesForm as a user does, reaching its controls and handlers by name.
    /// </summary>
    public class TemplateTests
    {
        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(TemplatesForm form, string name)
        {
            return (T)typeof(TemplatesForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Invokes a private handler; any exception it throws arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static void Call(TemplatesForm form, string method, params object[] args)
        {
            typeof(TemplatesForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        /// <summary>
        /// Clicks the row whose control Name equals the given text; First throws if no row has it.
        /// </summary>
        private static void ClickRow(TemplatesForm form, string name)
        {
            Call(form, "Type_Click", Field<Panel>(form, "panelType").Controls.Cast<Control>().First(c => c.Name == name), EventArgs.Empty);
        }

        /// <summary>
        /// The templates shown for the current row are the TemplatePanel children of panelMain.
        /// </summary>
        private static TemplatePanel[] Templates(TemplatesForm form)
        {
            return Field<Panel>(form, "panelMain").Controls.OfType<TemplatePanel>().ToArray();
        }

        /// <summary>
        /// Simulates a context-menu click by passing the item with that Name to the handler, with a
        /// null sender.
        /// </summary>
        private static void Menu(TemplatesForm form, string panel, string handler, string item)
        {
            ToolStripItem menuItem = Field<Panel>(form, panel).ContextMenuStrip.Items[item];
            Call(form, handler, null, new ToolStripItemClickedEventArgs(menuItem));
        }

        /// <summary>As admin: a new series and a template saved from the active workbook under it.</summary>
        private static string AddSeriesAndTemplate(TestEnv env, string button, string series, string template)
        {
            // Only admin gets the context menus, as the null panelType menu for demo shows, so the
            // log-in comes first.
            env.Login("admin", "admin123");
            string id = null;
            Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control(button)),
                Dialogs.On<TemplatesForm>(form =>
                {
                    // Order matters: the series add opens SeriesManagerForm, the new row is
                    // clicked so the template add targets it, and that add opens
                    // TemplateManagerForm and saves the active workbook as the series' template.
                    Menu(form, "panelType", "ContextMenuStrip_ItemClicked", "add");
                    ClickRow(form, series);
                    Menu(form, "panelMain", "ContextMenuStrip_ItemClicked_panelMain", "add");
                    // Single asserts that the fresh series holds exactly one template.
                    id = Templates(form).Single().Id;
                }),
                Dialogs.On<SeriesManagerForm>(f => { f.SeriesName = series; ((Button)f.AcceptButton).PerformClick(); }),
                Dialogs.On<TemplateManagerForm>(f => { f.TemplateName = template; f.Author = "admin"; f.Desc = "简介"; ((Button)f.AcceptButton).PerformClick(); }));
            Assert.NotNull(id);
            return id;
        }

        [Fact]
        public void ChartTemplateIsSharedFavouredAndInserted()
        {
            using (TestEnv env = new TestEnv())
            {
                Excel.Worksheet sheet = (Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet;
                sheet.Shapes.AddChart();
                string series = "系列" + Guid.NewGuid().ToString("N").Substring(0, 6);
                string id = AddSeriesAndTemplate(env, "FingertipDataAddIn.chart.timeseries", series, "折线");
                // The server stores the template as base64; the decoded bytes are what the
                // inserted chart must carry.
                byte[] template = Convert.FromBase64String(new FingertipDataReportService(env.Addin.WebConnect).getFingertipDataChartTemplate(id).template);

                env.Login("demo", "demo123");
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.chart.timeseries")),
                    Dialogs.On<TemplatesForm>(form =>
                    {
                        Assert.Null(Field<Panel>(form, "panelType").ContextMenuStrip);
                        ClickRow(form, series);
                        TemplatePanel panel = Templates(form).Single();
                        Assert.NotNull(panel.picture.Image);
                        // Selection comes first; the click 5 pixels inside the right edge then
                        // opens the preview.
                        form.ReportTemplate_Select(panel, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                        // As when the favourites failed to load at start-up.
                        typeof(TemplatesForm).GetProperty("favoriteIds", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, null);
                        // With favoriteIds null the preview still opens and offers the favour
                        // button as not yet favoured.
                        Call(form, "ReportTemplate_Click", panel, new MouseEventArgs(MouseButtons.Left, 1, panel.Width - 5, 5, 0));
                        Label[] preview = form.Controls["preview"].Controls.OfType<Label>().OrderBy(l => l.Top).ToArray();
                        // The preview labels are sorted by Top so name, author and description are
                        // compared in layout order.
                        Assert.Equal(new[] { "名称：折线", "作者：admin", "简介：简介" }, preview.Select(l => l.Text));
                        Button favorite = Field<Button>(form, "buttonFavorite");
                        Assert.Equal("收藏", favorite.Text);
                        favorite.PerformClick();
                        Assert.Equal("取消收藏", favorite.Text);
                        Field<Button>(form, "buttonBack").PerformClick();
                        // Back removes the preview control from the form.
                        Assert.Null(form.Controls["preview"]);

                        ClickRow(form, "我的收藏");
                        // The favourites row now lists the template, picked out by id.
                        form.ReportTemplate_Select(Templates(form).Single(t => t.Id == id), new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                        Field<Button>(form, "buttonOK").PerformClick();
                    }));
                // The inserted chart is taken as the last ChartObject on the sheet.
                Excel.Chart inserted = sheet.ChartObjects() is Excel.ChartObjects charts ? charts.Cast<Excel.ChartObject>().Last().Chart : null;
                Assert.Equal(template, inserted.TemplateBytes);

                FingertipDataReportService service = new FingertipDataReportService(env.Addin.WebConnect);
                // Favourites are kept on the server per template type; FTD_TIMESERIES now holds
                // only this id.
                Assert.Equal(new[] { id }, service.getFavoriteICatalogElements("FTD_TIMESERIES").Select(e => e.id));
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.chart.timeseries")),
                    Dialogs.On<TemplatesForm>(form =>
                    {
                        // The reopened form's first list holds just this template; unfavouring it
                        // and going back empties that list and the server's favourites.
                        TemplatePanel panel = Templates(form).Single();
                        form.ReportTemplate_Select(panel, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                        Call(form, "ReportTemplate_Click", panel, new MouseEventArgs(MouseButtons.Left, 1, panel.Width - 5, 5, 0));
                        Field<Button>(form, "buttonFavorite").PerformClick();
                        Field<Button>(form, "buttonBack").PerformClick();
                        Assert.Empty(Templates(form));
                    }));
                Assert.Empty(service.getFavoriteICatalogElements("FTD_TIMESERIES"));
            }
        }

        [Fact]
        public void ReportTemplateOpensAsANewWorkbookAndAdminCanDeleteIt()
        {
            using (TestEnv env = new TestEnv())
            {
                ((Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet).Cells[1, 1].Value = "仪表盘数据";
                string series = "系列" + Guid.NewGuid().ToString("N").Substring(0, 6);
                string id = AddSeriesAndTemplate(env, "FingertipDataAddIn.report.dashboard", series, "销售仪表盘");
                // Opening a report template must add exactly one workbook.
                int books = env.App.Workbooks.Count;

                // Yes answers any message box the open shows; Answer goes back to OK after each
                // Run, so it is set again further down.
                Dialogs.Answer = DialogResult.Yes;
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.report.dashboard")),
                    Dialogs.On<TemplatesForm>(form =>
                    {
                        ClickRow(form, series);
                        form.ReportTemplate_Select(Templates(form).Single(), new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                        Field<Button>(form, "buttonOK").PerformClick();
                    }));
                Assert.Equal(books + 1, env.App.Workbooks.Count);
                // The new workbook is active and holds the cell saved with the template.
                Assert.Equal("仪表盘数据", ((Excel.Worksheet)env.Addin.ActiveWorkbook.ActiveSheet).Cells[1, 1].Value);

                // A series with templates cannot be deleted; the template's own menu deletes it.
                Dialogs.Answer = DialogResult.Yes;
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.report.dashboard")),
                    Dialogs.On<TemplatesForm>(form =>
                    {
                        ClickRow(form, series);
                        Menu(form, "panelType", "ContextMenuStrip_ItemClicked", "delete");
                        Templates(form).Single().ContextMenuStrip.Items["delete"].PerformClick();
                        Assert.Empty(Templates(form));
                    }));
                // The refusal to delete the series is the first message recorded in that run.
                Assert.Equal("该系列存在模板，请删除子模板后再操作！", Dialogs.Messages.First());
                // The template delete reached the server: the catalog has no element with its id.
                Assert.Null(env.Addin.CatalogService.getCatalogElementById(id));
            }
        }
    }
}
