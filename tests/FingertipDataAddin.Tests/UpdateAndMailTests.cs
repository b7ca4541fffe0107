/*
 * Tests the manual update check and the mail and feedback forms against the shared test server,
 * reading the message boxes from Dialogs.Messages. The update offer is a file in the server's
 * update folder that Offer rewrites, so each case sets it and the current version is restored in
 * finally. Mail and feedback are checked through the files the server writes under its data
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ObleRen.Communication;
using ObleRen.Sharing;
using Xunit;

namespace FingertipDataAddin.Tests
{
    public class UpdateAndMailTests
    {
        /// <summary>
        /// One control is reused for every check, since it carries only the id.
        /// </summary>
        private static readonly TestEnv.Control CheckUpdate = new TestEnv.Control("FingertipDataAddIn.checkUpdate");

        private static void Offer(string version)
        {
            // Overwrites update.xml with an item for the given version whose url points at an
            // installer under the server's vision path.
            File.WriteAllText(Path.Combine(TestEnv.Server.DataDir, "update", "update.xml"),
                "<item><version>" + version + "</version><url>{server_url}/vision/update/FingertipDataSetup.msi</url></item>");
        }

        [Fact]
        public void ManualUpdateCheckAnswersEachCase()
        {
            // The add-in assembly's own version, so offering it means the add-in is current.
            string current = typeof(ObleRen.FingertipDataAddin).Assembly.GetName().Version.ToString();
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FTDReportConfig.xml");
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                try
                {
                    // An equal version yields only the latest-version message.
                    Offer(current);
                    Dialogs.Run(() => env.Addin.OnAction(CheckUpdate));
                    Assert.Equal(new[] { TestEnv.R("ExcelAddin_AutoUpdater_LatestVersion") }, Dialogs.Messages);

                    // A higher version asks whether to update; No declines, and the one message
                    // names the offered version.
                    Offer("9.9.9.9");
                    Dialogs.Answer = System.Windows.Forms.DialogResult.No;
                    Dialogs.Run(() => env.Addin.OnAction(CheckUpdate));
                    Assert.Contains("9.9.9.9", Dialogs.Messages.Single());
                }
                finally
                {
                    Offer(current);
                }

                // A server that has gone away.
                Server.StandInServer gone = TestEnv.StartServer();
                env.Login("demo", "demo123", gone);
                gone.Stop();
                Dialogs.Run(() => env.Addin.OnAction(CheckUpdate));
                Assert.StartsWith(TestEnv.R("ExcelAddin_AutoUpdater_Error"), Dialogs.Messages.Single());
                // The error message carries detail beyond its resource prefix.
                Assert.True(Dialogs.Messages.Single().Length > TestEnv.R("ExcelAddin_AutoUpdater_Error").Length);

                // Moving the config file aside gives the missing-config message with its full
                // path; it is moved back in finally.
                File.Move(config, config + ".away");
                try
                {
                    Dialogs.Run(() => env.Addin.OnAction(CheckUpdate));
                    Assert.Equal(new[] { string.Format(TestEnv.R("ExcelAddin_AutoUpdate_ConfigFile_NotExist"), config) }, Dialogs.Messages);
                }
                finally
                {
                    File.Move(config + ".away", config);
                }
            }
        }

        [Fact]
        public void MailCarriesTheWorkbookAndFeedbackReachesTheServer()
        {
            using (TestEnv env = new TestEnv())
            {
                env.Login("demo", "demo123");
                // A unique file name keeps this workbook apart from earlier runs.
                string file = Path.Combine(Path.GetTempPath(), "mail" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xlsx");
                env.Addin.ActiveWorkbook.SaveAs(file);
                string subject = "月报 " + Guid.NewGuid();
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.sendMail")),
                    Dialogs.On<SendMail>(f =>
                    {
                        // Sending with no recipient fails and shows a prompt, the first recorded
                        // message.
                        Assert.False(f.Send());
                        f.To = "boss@example.com";
                        f.Subject = subject;
                        f.Body = "请查收";
                        Assert.True(f.Send());
                    }));
                Assert.Equal(new[] { "请输入收件人", "发送成功" }, Dialogs.Messages);
                // Each mail is a folder under mail; the one whose mail.txt holds this subject is
                // taken, and Single fails if none or several match.
                string mail = Directory.GetDirectories(Path.Combine(TestEnv.Server.DataDir, "mail"))
                    .Single(d => File.ReadAllText(Path.Combine(d, "mail.txt")).Contains(subject));
                // The attachment is byte for byte the saved workbook.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mail, Path.GetFileName(file))));
                Assert.Contains("to: boss@example.com", File.ReadAllText(Path.Combine(mail, "mail.txt")));

                string text = "希望增加导出 " + Guid.NewGuid();
                Dialogs.Run(() => env.Addin.OnAction(new TestEnv.Control("FingertipDataAddIn.feedback")),
                    Dialogs.On<FeedbackForm>(f =>
                    {
                        // Empty feedback is refused before the real submit.
                        Assert.False(f.Submit());
                        f.FeedbackText = text;
                        f.Contact = "qq 123";
                        Assert.True(f.Submit());
                    }));
                Assert.Equal(new[] { "请输入反馈内容", "提交成功" }, Dialogs.Messages);
                // feedback.txt is read as UTF-8 so the Chinese text compares correctly.
                string feedback = File.ReadAllText(Path.Combine(TestEnv.Server.DataDir, "feedback.txt"), Encoding.UTF8);
                Assert.Contains(text, feedback);
                Assert.Contains("contact=qq 123", feedback);
            }
        }
    }
}
