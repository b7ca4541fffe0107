/*
 * Runs xUnit tests of the web client against the shared test server from TestEnv. The tests cover
 * remote method calls with their error results and session recovery, file downloads, multipart
 * uploads, UDP log broadcasts split into pieces and decoded again, and URL encoding. Each test
 * that needs a session opens its own connection through LoggedIn.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FingertipDataAddin.WebClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FingertipDataAddin.Tests
{
    public class WebClientTests
    {
        /// <summary>
        /// Logs in as the demo user on the test server and returns a fresh connection, so no test
        /// shares session state with another.
        /// </summary>
        private static WebConnect LoggedIn()
        {
            WebConnect conn = new WebConnect();
            conn.login(TestEnv.Server.Url, "demo", "demo123");
            return conn;
        }

        [Fact]
        public void InvokeMethodAnswersErrorsAndRestoresALostSession()
        {
            WebConnect conn = LoggedIn();
            // The untyped overload hands back the raw JSON object, while the generic overload
            // below deserializes the answer into the requested type.
            JObject home = (JObject)RemoteInvoker.InvokeMethod(conn, "CatalogService", "getCatalogElementById", "HOME_demo");
            Assert.Equal("我的报表", (string)home["name"]);
            ICatalogElement[] roots = RemoteInvoker.InvokeMethod<ICatalogElement[]>(conn, "CatalogService", "getChildElements", new JArray { "HOME_demo" });
            Assert.NotNull(roots);

            // A report id the server does not know makes it answer with an error result, which
            // surfaces as an exception holding the result code and a non-empty server detail.
            RemoteInvokerException error = Assert.Throws<RemoteInvokerException>(() =>
                RemoteInvoker.InvokeMethod<SpreadSheetReport>(conn, "SpreadSheetReportModule", "getSpreadSheetReport", "missing"));
            Assert.Equal("RESOURCE_NOT_EXIST", error.Result);
            Assert.False(string.IsNullOrEmpty(error.ServerDetail));

            // The server forgets every session; the next call logs in again and is retried once.
            TestEnv.Server.ExpireSessions();
            Assert.Equal("HOME_demo", new CatalogService(conn).getCatalogElementById("HOME_demo").id);
            // The same on a thread of its own, as the log-in check is kept per thread.
            TestEnv.Server.ExpireSessions();
            object restored = null;
            Thread other = new Thread(() =>
            {
                // Exceptions are stored in the shared variable rather than left to escape the
                // thread, so the assertion after Join fails with the exception as its actual
                // value.
                try { restored = new CatalogService(conn).getCatalogElementById("HOME_demo").id; }
                catch (Exception e) { restored = e; }
            });
            other.Start();
            other.Join();
            Assert.Equal("HOME_demo", restored);

            // Without saved credentials the session cannot be restored.
            conn.logout();
            RemoteInvokerException lost = Assert.Throws<RemoteInvokerException>(() => new CatalogService(conn).getCatalogElementById("HOME_demo"));
            // With no saved credentials, the exception carries the localized log-in error text in
            // ServerStackTrace.
            Assert.Equal(TestEnv.R("RemoteInvoker_LoginError"), lost.ServerStackTrace);
        }

        [Fact]
        public void DownloadsAndUploads()
        {
            WebConnect conn = LoggedIn();
            string url = TestEnv.Server.Url + "/vision/update/update.xml";
            // The three streams receive the same file through three download paths, and the
            // assertions below require identical bytes from each.
            MemoryStream a = new MemoryStream(), b = new MemoryStream(), c = new MemoryStream();
            RemoteInvoker.getBOFResource(url, a);
            RemoteInvoker.HttpGet(conn.CookieContainer, url, "GET", b);
            RemoteInvoker.InvokeBIOfficeDownload(conn.CookieContainer, url, "GET", c);
            Assert.Contains("<version>", Encoding.UTF8.GetString(a.ToArray()));
            Assert.Equal(a.ToArray(), b.ToArray());
            Assert.Equal(a.ToArray(), c.ToArray());
            // A missing file raises WebException instead of writing an empty stream.
            Assert.Throws<WebException>(() => RemoteInvoker.getBOFResource(TestEnv.Server.Url + "/vision/update/none.xml", new MemoryStream()));

            // The payload cycles through all 256 byte values, so CR, LF and dash bytes that could
            // be mistaken for multipart framing appear inside the file part.
            byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            string answer = RemoteInvoker.postMultipartData(conn.CookieContainer, TestEnv.Server.Url + "/vision/sendMail", "file", "data.bin",
                new MemoryStream(data), new System.Collections.Specialized.NameValueCollection { { "to", "a@example.com" }, { "subject", "数据" }, { "text", "t" } });
            Assert.Equal("0", (string)JObject.Parse(answer)["retCode"]);
            // Each stored mail lands in its own directory, so the test picks the one that holds
            // this upload's file name.
            string mail = Directory.GetDirectories(Path.Combine(TestEnv.Server.DataDir, "mail")).First(d => File.Exists(Path.Combine(d, "data.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(mail, "data.bin")));
            Assert.Contains("subject: 数据", File.ReadAllText(Path.Combine(mail, "mail.txt")));

            // A file with no text part after it still ends before the closing boundary.
            byte[] lines = Encoding.ASCII.GetBytes("a\r\nb\r\n");
            RemoteInvoker.postMultipartData(conn.CookieContainer, TestEnv.Server.Url + "/vision/sendMail", "file", "lines.txt",
                new MemoryStream(lines), new System.Collections.Specialized.NameValueCollection());
            mail = Directory.GetDirectories(Path.Combine(TestEnv.Server.DataDir, "mail")).First(d => File.Exists(Path.Combine(d, "lines.txt")));
            Assert.Equal(lines, File.ReadAllBytes(Path.Combine(mail, "lines.txt")));
        }

        [Fact]
        public void BroadLogSplitsAMessageThatDecodeReads()
        {
            // In UTF-8 each '字' takes three bytes, so the message is 3000 + 2000 = 5000 bytes, and
            // 2048-byte pieces give 2048, 2048 and 904, which is three datagrams.
            string message = new string('字', 1000) + new string('x', 2000);
            byte[] expected = Encoding.UTF8.GetBytes(message);
            // The listener is bound before BroadLog sends, so the loopback datagrams on port 11001
            // are not dropped.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11001)))
            {
                listener.Client.ReceiveTimeout = 5000;
                RemoteInvoker.BroadLog(message, 7);
                IPEndPoint from = null;
                // The three datagrams are expected in order, since the PK values below must read
                // 1, 2, 3.
                LogMessage[] pieces = Enumerable.Range(0, 3).Select(i => RemoteInvoker.Decode(listener.Receive(ref from))).ToArray();

                Assert.All(pieces, p => Assert.Equal(3, p.Count));
                Assert.Equal(new[] { 1, 2, 3 }, pieces.Select(p => p.PK));
                Assert.Equal(new[] { 2048, 2048, expected.Length - 4096 }, pieces.Select(p => p.Data.Length));
                Assert.Equal(expected, pieces.SelectMany(p => p.Data).ToArray());
                Assert.All(pieces, p => Assert.Equal(7, p.Version));
                // A single shared Seq is what ties the three pieces to one message.
                Assert.Single(pieces.Select(p => p.Seq).Distinct());
                Assert.Equal(DateTime.Now.Year, pieces[0].Time.Year);
            }
            // A four-byte datagram that does not form a valid message decodes to null instead of
            // throwing.
            Assert.Null(RemoteInvoker.Decode(new byte[] { 0, 30, 1, 2 }));
        }

        [Fact]
        public void UrlEncodeKeepsOnlySafeCharacters()
        {
            // A space becomes '+', reserved characters and '~' become lowercase %xx escapes, '数'
            // becomes three escaped UTF-8 bytes, and -_.!*() pass through unchanged.
            Assert.Equal("a+b%26c%3d%e6%95%b0-_.!*()%7e", RemoteInvoker.UrlEncode("a b&c=数-_.!*()~", Encoding.UTF8));
            byte[] plain = Encoding.ASCII.GetBytes("Abc09");
            Assert.Equal(plain, RemoteInvoker.UrlEncodeToBytes("Abc09", Encoding.ASCII));
            // A null input gives null back instead of an empty string.
            Assert.Null(RemoteInvoker.UrlEncode(null, Encoding.UTF8));
        }
    }
}
