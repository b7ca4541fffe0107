// Stand-in for the product's server: the HTTP side (HttpListener on 127.0.0.1, sessions by the
// JSESSIONID cookie, url-encoded and multipart forms, /vision/RMIServlet, /vision/sendMail and
// /vision/update/<file>). The services themselves are in Services.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class StandInServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>(); // JSESSIONID -> user
        private readonly Services services;
        private Thread acceptThread;
        private volatile bool running;

        public StandInServer(int port, string dataDir)
        {
            Port = port;
            DataDir = Path.GetFullPath(dataDir ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            services = new Services(this);
            listener.Prefixes.Add(Url + "/");
        }

        public int Port { get; private set; }

        public string DataDir { get; private set; }

        /// <summary>The base url the client logs in to, e.g. http://127.0.0.1:8080.</summary>
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Writes one line per call to the console when true (the default).</summary>
        public bool Log { get; set; } = true;

        public void Start()
        {
            WriteUpdateFiles();
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "StandInServer" };
            acceptThread.Start();
        }

        public void Stop()
        {
            running = false;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        /// <summary>Drops every session, as when the server restarts or sessions time out.</summary>
        public void ExpireSessions()
        {
            lock (sessions) sessions.Clear();
        }

        internal string NewSession(string user)
        {
            string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            lock (sessions) sessions[id] = user;
            return id;
        }

        internal void EndSession(string id)
        {
            if (id == null) return;
            lock (sessions) sessions.Remove(id);
        }

        private string SessionUser(string id)
        {
            string user = null;
            if (id != null) lock (sessions) sessions.TryGetValue(id, out user);
            return user;
        }

        private void WriteUpdateFiles()
        {
            string dir = Path.Combine(DataDir, "update");
            Directory.CreateDirectory(dir);
            string xml = Path.Combine(dir, "update.xml");
            if (!File.Exists(xml))
                File.WriteAllText(xml, "<item><version>1.0.0.0</version><url>{server_url}/vision/update/FingertipDataSetup.msi</url></item>");
            string msi = Path.Combine(dir, "FingertipDataSetup.msi");
            if (!File.Exists(msi))
                File.WriteAllText(msi, "FingertipData setup (stand-in installer)\n");
        }

        private void AcceptLoop()
        {
            while (running)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { if (!running) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string line = ctx.Request.HttpMethod + " " + path;
            try
            {
                Cookie cookie = ctx.Request.Cookies["JSESSIONID"];
                string sessionId = cookie == null ? null : cookie.Value;
                string user = SessionUser(sessionId);
                if (ctx.Request.HttpMethod == "POST" && path == "/vision/RMIServlet")
                {
                    Form form = ReadForm(ctx.Request);
                    string className = form.Get("className"), methodName = form.Get("methodName");
                    line += " " + className + "." + methodName + " user=" + (user ?? "-");
                    JObject answer = services.Call(className, methodName, form.Get("params"), user, sessionId, ctx.Response);
                    line += " -> " + answer.Value<string>("retCode") + (answer["result"] is JValue v && v.Type == JTokenType.String ? " " + Short((string)v) : "");
                    WriteJson(ctx.Response, answer);
                }
                else if (ctx.Request.HttpMethod == "POST" && path == "/vision/sendMail")
                {
                    Form form = ReadForm(ctx.Request);
                    line += " user=" + (user ?? "-");
                    JObject answer = user == null ? Services.NotLogin() : services.SendMail(form, user);
                    line += " -> " + answer.Value<string>("retCode");
                    WriteJson(ctx.Response, answer);
                }
                else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/vision/update/"))
                {
                    string file = Path.Combine(DataDir, "update", Path.GetFileName(Uri.UnescapeDataString(path.Substring("/vision/update/".Length))));
                    if (!File.Exists(file))
                    {
                        line += " -> 404";
                        WriteBytes(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                    }
                    else
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("{server_url}", Url));
                        line += " -> 200 " + bytes.Length + " bytes";
                        WriteBytes(ctx.Response, 200, file.EndsWith(".xml") ? "text/xml; charset=utf-8" : "application/octet-stream", bytes);
                    }
                }
                else
                {
                    line += " -> 404";
                    WriteBytes(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                }
            }
            catch (Exception e)
            {
                line += " -> 500 " + e.Message;
                try { WriteBytes(ctx.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.ToString())); } catch (Exception) { }
            }
            if (Log) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
        }

        private static string Short(string s)
        {
            return s.Length > 40 ? s.Substring(0, 40) + "..." : s;
        }

        private static void WriteJson(HttpListenerResponse response, JObject answer)
        {
            WriteBytes(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private static void WriteBytes(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        // ---- forms ----

        internal class Form
        {
            public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
            public readonly List<FilePart> Files = new List<FilePart>();

            public string Get(string name)
            {
                string value;
                return Fields.TryGetValue(name, out value) ? value : null;
            }
        }

        internal class FilePart
        {
            public string Name, FileName;
            public byte[] Data;
        }

        private static Form ReadForm(HttpListenerRequest request)
        {
            byte[] body;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string contentType = request.ContentType ?? "";
            if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                return ParseMultipart(body, contentType);
            var form = new Form();
            foreach (string pair in Encoding.UTF8.GetString(body).Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                form.Fields[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }

        private static Form ParseMultipart(byte[] body, string contentType)
        {
            var form = new Form();
            string boundary = contentType.Split(';').Select(p => p.Trim())
                .Where(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring("boundary=".Length).Trim('"')).FirstOrDefault();
            if (boundary == null) return form;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break; // closing boundary
                if (start + 1 < body.Length && body[start] == '\r' && body[start + 1] == '\n') start += 2;
                int next = IndexOf(body, delimiter, start);
                int end = next < 0 ? body.Length : next;
                int headerEnd = IndexOf(body, new byte[] { 13, 10, 13, 10 }, start);
                if (headerEnd < 0 || headerEnd > end) break;
                int contentStart = headerEnd + 4, contentEnd = end;
                // The CRLF before a boundary belongs to the boundary.
                if (contentEnd - 2 >= contentStart && body[contentEnd - 2] == 13 && body[contentEnd - 1] == 10) contentEnd -= 2;
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                string name = HeaderParam(headers, "name"), fileName = HeaderParam(headers, "filename");
                byte[] data = new byte[contentEnd - contentStart];
                Array.Copy(body, contentStart, data, 0, data.Length);
                if (fileName != null)
                    form.Files.Add(new FilePart { Name = name, FileName = fileName, Data = data });
                else if (name != null)
                    form.Fields[name] = Encoding.UTF8.GetString(data);
                pos = next;
            }
            return form;
        }

        private static string HeaderParam(string headers, string key)
        {
            string marker = " " + key + "=\"";
            int i = headers.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) { marker = ";" + key + "=\""; i = headers.IndexOf(marker, StringComparison.OrdinalIgnoreCase); }
            if (i < 0) return null;
            i += marker.Length;
            int j = headers.IndexOf('"', i);
            return j < 0 ? null : headers.Substring(i, j - i);
        }

        private static int IndexOf(byte[] hay, byte[] needle, int start)
        {
            for (int i = start; i <= hay.Length - needle.Length; i++)
            {
                if (hay[i] != needle[0]) continue;
                int k = 1;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }
    }
}
