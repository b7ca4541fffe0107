/*
 * Provides the shared test fixture: one server started for the whole run, and per TestEnv a new
 * Excel application with one workbook, an add-in connected to it through IDTExtensibility2, and a
 * recording ribbon. Dialogs answers the modal forms an action opens while it runs. Parallel test
 * runs are disabled for the assembly, since the server, the Dialogs statics, thread culture and
 * the current directory are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using NetOffice.Tools;
using Server;
using Xunit;
using Excel = NetOffice.ExcelApi;
using Office = NetOffice.OfficeApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FingertipDataAddin.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port, shared by all tests, and an add-in connected
    /// to a new Excel stand-in as the host does it.
    /// </summary>
    public class TestEnv : IDisposable
    {
        /// <summary>
        /// Started when the class is first used, before any TestEnv is built.
        /// </summary>
        public static readonly StandInServer Server = StartServer();

        /// <summary>
        /// Reads strings from the add-in assembly's FingertipResource table in the current UI
        /// culture.
        /// </summary>
        private static readonly System.Resources.ResourceManager Resources =
            new System.Resources.ResourceManager("ObleRen.Resource.FingertipResource", typeof(ObleRen.FingertipDataAddin).Assembly);

        /// <summary>The add-in's own resource string.</summary>
        public static string R(string name)
        {
            return Resources.GetString(name);
        }

        public readonly Excel.Application App = new Excel.Application();
        public readonly ObleRen.FingertipDataAddin Addin;
        public readonly TestRibbon Ribbon = new TestRibbon();

        public TestEnv()
        {
            // A workbook is added before connecting so the add-in finds an active workbook.
            App.Workbooks.Add();
            Addin = new ObleRen.FingertipDataAddin();
            // OnConnection takes its custom arguments by ref; an empty array passes none.
            Array custom = new object[0];
            ((IDTExtensibility2)Addin).OnConnection(App, ext_ConnectMode.ext_cm_Startup, Addin, ref custom);
            // The ribbon load callback is handed TestRibbon, which counts Invalidate calls and
            // records the active tab.
            Addin.OnRibbonLoaded(Ribbon);
        }

        public static StandInServer StartServer()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // the server can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Each port gets its own temp data folder.
            StandInServer server = new StandInServer(port, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ftd-server-" + port));
            server.Log = false;
            server.Start();
            return server;
        }

        /// <summary>Logs in through the log-in form, as the ribbon button does.</summary>
        public void Login(string user, string password, StandInServer server = null)
        {
            // Logging out first lets the log-in form open for a new user or server.
            if (Addin.WebConnect.hasLogging)
                Addin.doLogout();
            Dialogs.Run(() => Addin.OnAction(new Control("FingertipDataAddIn.loginlogoutBtn")),
                Dialogs.On<ObleRen.Login.LoginForm>(f =>
                {
                    // Without a server argument the shared one is used; UpdateAndMailTests passes
                    // a second server here.
                    f.ServerUrl = (server ?? Server).Url;
                    f.UserName = user;
                    f.Password = password;
                    f.DoLogin();
                }));
            Assert.True(Addin.WebConnect.hasLogging);
        }

        public void Dispose()
        {
            // Dispose only logs out; the application and add-in are otherwise left as they are.
            if (Addin.WebConnect.hasLogging)
                Addin.doLogout();
        }

        public class Control : Office.IRibbonControl
        {
            public Control(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }
        }

        public class TestRibbon : Office.IRibbonUI
        {
            public int Invalidated;
            public string ActiveTab;

            public void Invalidate()
            {
                Invalidated++;
            }

            public void ActivateTab(string ControlID)
            {
                ActiveTab = ControlID;
            }
        }
    }

    /// <summary>
    /// Answers the modal dialogs that an action opens: message boxes are recorded and answered,
    /// other forms go to the handler for their type and are closed when it leaves them open.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Message box texts from the latest Run, in the order shown; cleared when a Run starts.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// The result given to every message box; Run resets it to OK when it ends, so a test sets
        /// it before each Run.
        /// </summary>
        public static DialogResult Answer = DialogResult.OK;

        /// <summary>
        /// Pairs the form type with a handler that casts to it; Run calls every pair whose type the
        /// form is an instance of.
        /// </summary>
        public static KeyValuePair<Type, Action<Form>> On<T>(Action<T> handler) where T : Form
        {
            return new KeyValuePair<Type, Action<Form>>(typeof(T), f => handler((T)f));
        }

        public static void Run(Action action, params KeyValuePair<Type, Action<Form>>[] handlers)
        {
            Messages.Clear();
            // seen makes each form handled once, though the timer finds it on many ticks.
            HashSet<Form> seen = new HashSet<Form>();
            Exception failure = null;
            // The WinForms timer ticks on the UI thread's message loop, which keeps running inside
            // a modal dialog, so it reaches the forms the action is blocked on.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Only visible modal forms not handled before are taken.
                    if (!form.Visible || !form.Modal || !seen.Add(form))
                        continue;
                    // A form whose type has a private msgbox_text field is treated as a message
                    // box.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Messages.Add((string)text.GetValue(form));
                        // Setting DialogResult on a modal form closes it with that answer.
                        form.DialogResult = Answer;
                        continue;
                    }
                    // Run from the dialog's own message loop, so that message boxes the handler
                    // opens are answered by later ticks.
                    form.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            foreach (var handler in handlers.Where(h => h.Key.IsInstanceOfType(form)))
                                handler.Value(form);
                        }
                        catch (Exception ex)
                        {
                            // Only the first failure is kept; it is rethrown after the action
                            // returns.
                            failure = failure ?? ex;
                        }
                        // A handler that leaves the form open gets it cancelled, so the blocked
                        // action can go on.
                        if (form.Visible && form.DialogResult == DialogResult.None)
                            form.DialogResult = DialogResult.Cancel;
                    }));
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Stopping in finally keeps the timer from answering dialogs shown by later code.
                timer.Stop();
                timer.Dispose();
                Answer = DialogResult.OK;
            }
            if (failure != null)
                throw new Exception("dialog handler failed", failure);
        }
    }
}
