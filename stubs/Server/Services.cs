// Stand-in for the product's server: the services behind /vision/RMIServlet (LoginService,
// CatalogService, SpreadSheetReportModule, FingertipDataReportService, FeedbackService) and the
// mail upload, with all data in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    internal class Services
    {
        private class Node
        {
            public string id, name, alias, desc, extended, type, parentId;
            public string template, define, thumb, author, scenes; // report / template content

            public JObject ToCatalog()
            {
                return new JObject { ["id"] = id, ["name"] = name, ["alias"] = alias, ["desc"] = desc, ["extended"] = extended, ["type"] = type, ["parentId"] = parentId };
            }
        }

        private class ServiceException : Exception
        {
            public readonly string Code;
            public ServiceException(string code, string detail) : base(detail) { Code = code; }
        }

        private static readonly string[] TemplateRoots =
        {
            "FTD_CLASSIFICATIONCOMPARISON", "FTD_TIMESERIES", "FTD_CONSTITUTE", "FTD_FREQUENCYANDDISTRIBUTION",
            "FTD_ASSOCIATION", "FTD_DIFFERENCE", "FTD_INFORMATIONMAP", "FTD_DASHBOARD",
        };

        private readonly StandInServer server;
        private readonly object gate = new object();
        private readonly Dictionary<string, string> users = new Dictionary<string, string> { { "admin", "admin123" }, { "demo", "demo123" } };
        private readonly List<Node> nodes = new List<Node>(); // insertion order
        private readonly Dictionary<string, Node> temps = new Dictionary<string, Node>();
        private readonly List<string[]> favorites = new List<string[]>(); // user, resid, pid
        private int seq;

        public Services(StandInServer server)
        {
            this.server = server;
            foreach (string user in users.Keys)
                nodes.Add(new Node { id = "HOME_" + user, name = "我的报表", type = "DIRECTORY" });
            foreach (string root in TemplateRoots)
                nodes.Add(new Node { id = root, name = root, type = "DIRECTORY" });
        }

        public static JObject NotLogin()
        {
            return new JObject { ["retCode"] = "-1", ["detail"] = "not logged in", ["stackTrace"] = "", ["result"] = "NOT_LOGIN" };
        }

        public JObject Call(string className, string methodName, string paramJson, string user, string sessionId, HttpListenerResponse response)
        {
            try
            {
                JArray p = string.IsNullOrEmpty(paramJson) ? new JArray() : JArray.Parse(paramJson);
                if (className == "LoginService" && methodName == "login")
                {
                    string name = Str(p, 0), password = Str(p, 1);
                    string expected;
                    if (name == null || !users.TryGetValue(name, out expected) || expected != password)
                        throw new ServiceException("USER_OR_PASSWORD_ERROR", "用户名或密码错误");
                    server.EndSession(sessionId);
                    response.AppendHeader("Set-Cookie", "JSESSIONID=" + server.NewSession(name) + "; Path=/");
                    return Ok(new JObject { ["userName"] = name, ["userFolderId"] = "HOME_" + name });
                }
                if (user == null)
                    return NotLogin();
                lock (gate)
                {
                    return Ok(Invoke(className + "." + methodName, p, user, sessionId));
                }
            }
            catch (ServiceException e)
            {
                return Error(e.Code, e.Message, e.ToString());
            }
            catch (Exception e)
            {
                return Error("SERVER_ERROR", e.Message, e.ToString());
            }
        }

        private JToken Invoke(string method, JArray p, string user, string sessionId)
        {
            switch (method)
            {
                case "LoginService.logout":
                    server.EndSession(sessionId);
                    return null;
                case "LoginService.keepOnline":
                    return true;

                case "CatalogService.getCatalogElementById":
                    {
                        Node n = Find(Str(p, 0));
                        return n == null ? null : n.ToCatalog();
                    }
                case "CatalogService.getChildElements":
                    return Children(Str(p, 0));
                case "CatalogService.deleteCatalogElement":
                    {
                        var removed = new HashSet<string>();
                        Collect(Get(Str(p, 0)).id, removed);
                        nodes.RemoveAll(n => removed.Contains(n.id));
                        favorites.RemoveAll(f => removed.Contains(f[1]));
                        return null;
                    }
                case "CatalogService.createCatalogElement":
                    {
                        JObject e = Obj(p, 1);
                        return Add(Get(Str(p, 0)).id, new Node
                        {
                            id = (string)e["id"], name = (string)e["name"], alias = (string)e["alias"], desc = (string)e["desc"],
                            type = (string)e["type"] ?? "DIRECTORY", extended = JsonText(e["extended"]),
                        }).id;
                    }
                case "CatalogService.updateCatalogElement":
                    {
                        JObject e = Obj(p, 0);
                        Node n = Get((string)e["id"]);
                        n.name = (string)e["name"];
                        n.alias = (string)e["alias"];
                        n.desc = (string)e["desc"];
                        return null;
                    }
                case "CatalogService.updateCatalogNode":
                    {
                        Node n = Get(Str(p, 0));
                        if (Str(p, 1) != null) n.alias = Str(p, 1);
                        n.extended = JsonText(p.Count > 2 ? p[2] : null);
                        return null;
                    }

                case "SpreadSheetReportModule.getSpreadSheetReport":
                    {
                        string id = Str(p, 0);
                        Node n;
                        if (id == null || !temps.TryGetValue(id, out n)) n = Get(id);
                        if (n.type != "SPREADSHEET_REPORT") throw new ServiceException("NOT_A_REPORT", "不是报表：" + id);
                        return new JObject { ["id"] = n.id, ["name"] = n.name, ["alias"] = n.alias, ["desc"] = n.desc, ["template"] = n.template, ["define"] = n.define };
                    }
                case "SpreadSheetReportModule.createSpreadsheetReport":
                case "SpreadSheetReportModule.saveAsSpreadsheetReport":
                    {
                        string parentId = Get(Str(p, 0)).id;
                        JObject r = Obj(p, 1);
                        if (method.EndsWith("createSpreadsheetReport") && nodes.Any(n => n.parentId == parentId && n.name == (string)r["name"]))
                            throw new ServiceException("SAME_NAME", "同一目录下已存在同名资源：" + (string)r["name"]);
                        return Add(parentId, Report(r)).id;
                    }
                case "SpreadSheetReportModule.updateSpreadSheetReport":
                    {
                        JObject r = Obj(p, 0);
                        Node n = Get((string)r["id"]);
                        if ((string)r["template"] != null) n.template = (string)r["template"];
                        if ((string)r["define"] != null) n.define = (string)r["define"];
                        n.desc = (string)r["desc"];
                        return null;
                    }
                case "SpreadSheetReportModule.saveTempSpreadSheetReport":
                    {
                        Node n = Report(Obj(p, 0));
                        n.id = "TEMP_" + (++seq);
                        temps[n.id] = n;
                        return n.id;
                    }

                case "FingertipDataReportService.getFingertipDataChartTemplate":
                    {
                        Node n = Get(Str(p, 0));
                        return new JObject { ["id"] = n.id, ["template"] = n.template, ["thumb"] = n.thumb, ["alias"] = n.alias, ["author"] = n.author, ["scenes"] = n.scenes, ["desc"] = n.desc };
                    }
                case "FingertipDataReportService.saveFingertipDataTemplate":
                    {
                        JObject t = Obj(p, 1);
                        string id = (string)t["id"];
                        Node n = id == null ? Add(Get(Str(p, 0)).id, new Node { type = "FTD_TEMPLATE" }) : Get(id);
                        string alias = (string)t["alias"];
                        if (id == null || alias != null) { n.alias = alias; n.name = alias; }
                        n.desc = (string)t["desc"];
                        n.scenes = (string)t["scenes"];
                        n.author = string.IsNullOrEmpty((string)t["author"]) ? user : (string)t["author"];
                        if ((string)t["template"] != null) n.template = (string)t["template"];
                        if ((string)t["thumb"] != null) n.thumb = (string)t["thumb"];
                        return n.id;
                    }
                case "FingertipDataReportService.getFavoriteICatalogElements":
                    {
                        string pid = Str(p, 0);
                        return new JArray(favorites.Where(f => f[0] == user && f[2] == pid).Select(f => Find(f[1]))
                            .Where(n => n != null).Select(n => n.ToCatalog()));
                    }
                case "FingertipDataReportService.addFavorite":
                    {
                        JObject f = Obj(p, 0);
                        string resid = (string)f["resid"], pid = (string)f["pid"];
                        Get(resid);
                        if (!favorites.Any(x => x[0] == user && x[1] == resid))
                            favorites.Add(new[] { user, resid, pid });
                        return null;
                    }
                case "FingertipDataReportService.deleteFavorite":
                    {
                        string resid = Str(p, 0);
                        favorites.RemoveAll(x => x[0] == user && x[1] == resid);
                        return null;
                    }

                case "FeedbackService.addFeedback":
                    Directory.CreateDirectory(server.DataDir);
                    File.AppendAllText(Path.Combine(server.DataDir, "feedback.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " user=" + user + " contact=" + Str(p, 1) + "\n" + Str(p, 0) + "\n----\n", new UTF8Encoding(false));
                    return null;
            }
            throw new ServiceException("NO_SUCH_METHOD", "没有这个服务方法：" + method);
        }

        public JObject SendMail(StandInServer.Form form, string user)
        {
            lock (gate)
            {
                string mailRoot = Path.Combine(server.DataDir, "mail");
                Directory.CreateDirectory(mailRoot);
                int n = 1;
                while (Directory.Exists(Path.Combine(mailRoot, n.ToString()))) n++;
                string dir = Path.Combine(mailRoot, n.ToString());
                Directory.CreateDirectory(dir);
                foreach (var file in form.Files)
                {
                    string name = Path.GetFileName((file.FileName ?? "").Replace('\\', '/'));
                    File.WriteAllBytes(Path.Combine(dir, name.Length == 0 ? "attachment" : name), file.Data);
                }
                File.WriteAllText(Path.Combine(dir, "mail.txt"),
                    "from: " + user + "\nto: " + form.Get("to") + "\nsubject: " + form.Get("subject") + "\n\n" + form.Get("text") + "\n", new UTF8Encoding(false));
                return new JObject { ["retCode"] = "0" };
            }
        }

        // ---- helpers ----

        private static JObject Ok(JToken result)
        {
            return new JObject { ["retCode"] = "0", ["result"] = result ?? JValue.CreateNull() };
        }

        private static JObject Error(string code, string detail, string stackTrace)
        {
            return new JObject { ["retCode"] = "1", ["detail"] = detail, ["stackTrace"] = stackTrace, ["result"] = code };
        }

        private static string Str(JArray p, int i)
        {
            if (i >= p.Count || p[i].Type == JTokenType.Null) return null;
            return p[i].Type == JTokenType.String ? (string)p[i] : p[i].ToString(Formatting.None);
        }

        private static JObject Obj(JArray p, int i)
        {
            if (i < p.Count && p[i] is JObject o) return o;
            if (i < p.Count && p[i].Type == JTokenType.String) return JObject.Parse((string)p[i]);
            throw new ServiceException("BAD_PARAMS", "参数 " + i + " 应为对象");
        }

        private static string JsonText(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }

        private Node Find(string id)
        {
            return id == null ? null : nodes.FirstOrDefault(n => n.id == id);
        }

        private Node Get(string id)
        {
            Node n = Find(id);
            if (n == null) throw new ServiceException("RESOURCE_NOT_EXIST", "资源不存在：" + (id ?? "null"));
            return n;
        }

        private JArray Children(string parentId)
        {
            return new JArray(nodes.Where(n => parentId != null && n.parentId == parentId).Select(n => n.ToCatalog()));
        }

        private void Collect(string id, HashSet<string> ids)
        {
            ids.Add(id);
            foreach (Node child in nodes.Where(n => n.parentId == id).ToList())
                Collect(child.id, ids);
        }

        private Node Add(string parentId, Node n)
        {
            // A node may bring its own id (as catalog imports do) when that id is free.
            if (n.id == null || nodes.Exists(x => x.id == n.id))
                n.id = "I" + (++seq);
            n.parentId = parentId;
            nodes.Add(n);
            return n;
        }

        private static Node Report(JObject r)
        {
            return new Node
            {
                name = (string)r["name"], alias = (string)r["alias"], desc = (string)r["desc"], type = "SPREADSHEET_REPORT",
                template = (string)r["template"], define = (string)r["define"],
            };
        }
    }
}
