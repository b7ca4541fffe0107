using System.Linq;
using Xunit;

namespace FingertipDataAddin.Tests
{
    public class LoginTests
    {
        [Fact]
        public void RibbonButtonLogsInAndOut()
        {
            using (TestEnv env = new TestEnv())
            {
                var button = new TestEnv.Control("FingertipDataAddIn.loginlogoutBtn");
                var open = new TestEnv.Control("FingertipDataAddIn.open");
                // Logged out, the button offers login and the open button stays disabled until a
                // login succeeds.
                Assert.Equal("登录\r\n", env.Addin.OnGetLabel(button));
                Assert.Equal("DistributionListAddNewMember", env.Addin.getImageMso(button));
                Assert.False(env.Addin.OnGetEnabled(open));

                Dialogs.Run(() => env.Addin.OnAction(button),
                    Dialogs.On<ObleRen.Login.LoginForm>(f =>
                    {
                        f.ServerUrl = TestEnv.Server.Url;
                        f.UserName = "demo";
                        f.Password = "wrong";
                        // A failed DoLogin returns false and leaves the form open, so the next
                        // attempt runs in the same handler.
                        Assert.False(f.DoLogin());
                        f.ServerUrl = "http://127.0.0.1:1";
                        f.Password = "demo123";
                        Assert.False(f.DoLogin());
                        f.ServerUrl = TestEnv.Server.Url;
                        Assert.True(f.DoLogin());
                    }));
                // Take(2) checks only the first two messages, in attempt order: the bad password
                // gives the credential error, and port 1 gives the connection error.
                Assert.Equal(new[] { TestEnv.R("ExcelAddin_Login_Err_UsernameOrPass"), TestEnv.R("ExcelAddin_Login_Err_connect") }, Dialogs.Messages.Take(2));
                Assert.Equal("demo", env.Addin.UserName);
                Assert.Equal("HOME_demo", env.Addin.UserFolderId);
                Assert.Equal("退出\r\n", env.Addin.OnGetLabel(button));
                Assert.Equal("DistributionListRemoveMember", env.Addin.getImageMso(button));
                Assert.True(env.Addin.OnGetEnabled(open));
                // The timer thread runs only while logged in; the logout at the end expects it
                // stopped.
                Assert.True(ObleRen.Login.TimerThread.IsRunning);
                Assert.True(env.Ribbon.Invalidated > 0);
                Assert.False(env.Addin._isFirstLogin);

                // A session lost on the server is restored on the next call.
                TestEnv.Server.ExpireSessions();
                Assert.NotNull(env.Addin.CatalogService.getCatalogElementById("HOME_demo"));
                // Without saved credentials the add-in asks the user again.
                env.Addin.WebConnect.logout();
                // CheckLogin opens a LoginForm, so it has to run inside Dialogs.Run. The DoLogin
                // result is not asserted here; the catalog lookup that follows shows the login
                // worked.
                Dialogs.Run(() => env.Addin.WebConnect.CheckLogin(), Dialogs.On<ObleRen.Login.LoginForm>(f =>
                {
                    f.ServerUrl = TestEnv.Server.Url;
                    f.UserName = "demo";
                    f.Password = "demo123";
                    f.DoLogin();
                }));
                Assert.NotNull(env.Addin.CatalogService.getCatalogElementById("HOME_demo"));

                // A second click while logged in logs out, which clears the user name, stops the
                // timer and disables the open button again.
                env.Addin.OnAction(button);
                Assert.False(env.Addin.WebConnect.hasLogging);
                Assert.Equal("", env.Addin.UserName);
                Assert.False(ObleRen.Login.TimerThread.IsRunning);
                Assert.False(env.Addin.OnGetEnabled(open));
            }
        }
    }
}
