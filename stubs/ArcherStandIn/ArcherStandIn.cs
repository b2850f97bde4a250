// ArcherStandIn: a plain stand-in for an Archer server, NOT the real platform. It plays the
// REST and SOAP interfaces and the document export pages that EVREREN.Integration.SelroFen calls, keeps
// everything in memory and answers from what it holds: the starting data of instance.json and
// what callers create. Start: mono ArcherStandIn.exe http://127.0.0.1:8085/ instance.json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcherStandIn
{
    public class ArcherStandIn
    {
        private readonly object m_lock = new object();
        private readonly JObject m_data;
        private readonly Dictionary<string, int> m_sessions = new Dictionary<string, int>();
        private readonly Dictionary<int, JObject> m_content = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> m_attachments = new Dictionary<int, JObject>();
        private readonly Dictionary<string, JObject> m_exports = new Dictionary<string, JObject>();
        private readonly List<JObject> m_feedRuns = new List<JObject>();
        private readonly Dictionary<int, JArray> m_feedMessages = new Dictionary<int, JArray>();
        private int m_nextId = 1000;
        private HttpListener m_listener;

        public ArcherStandIn(string dataFile)
        {
            m_data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public static void Main(string[] args)
        {
            var standIn = new ArcherStandIn(args[1]);
            standIn.Start(args[0]);
            Console.WriteLine("Archer stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add(prefix);
            m_listener.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        var context = m_listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var verb = request.Headers["X-Http-Method-Override"] ?? request.HttpMethod;
            var path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            int status = 200;
            string answer;
            string contentType = "application/json";
            try
            {
                lock (m_lock)
                {
                    if (path.StartsWith("/api/core/"))
                    {
                        var auth = request.Headers["Authorization"] ?? "";
                        var token = auth.Contains("session-id=\"") ? auth.Split('"')[1] : "";
                        var route = path.Substring("/api/core/".Length);
                        // A token stays valid until logout or until its user is deleted, and it
                        // never times out here, whereas an Archer server ends a session after its
                        // configured timeout.
                        if (route != "security/login" && !m_sessions.ContainsKey(token))
                        {
                            status = 401;
                            answer = "";
                        }
                        else
                        {
                            answer = Rest(verb, route, body, token).ToString(Formatting.None);
                        }
                    }
                    else if (path == "/genericcontent/exportreportcreation.aspx")
                    {
                        contentType = "text/html";
                        var cookie = request.Cookies["__ArcherSessionCookie__"];
                        if (cookie == null || !m_sessions.ContainsKey(cookie.Value))
                        {
                            status = 401;
                            answer = "";
                        }
                        else
                        {
                            answer = ExportPage(verb, request.QueryString, HttpUtility.ParseQueryString(body));
                        }
                    }
                    else if (path.StartsWith("/ws/") && path.EndsWith(".asmx"))
                    {
                        contentType = "text/xml";
                        answer = Soap(path.Substring(4, path.Length - 9), XDocument.Parse(body), out status);
                    }
                    else
                    {
                        status = 404;
                        answer = "";
                    }
                }
            }
            catch (Exception ex)
            {
                status = ex is KeyNotFoundException ? 404 : 500;
                answer = ex.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        #region REST

        private static JObject Success(JToken requestedObject)
        {
            return new JObject { { "IsSuccessful", true }, { "RequestedObject", requestedObject }, { "ValidationMessages", new JArray() } };
        }

        private static JObject Refusal(string reason)
        {
            var message = new JObject { { "Description", reason }, { "MessageKey", "ValidationMessageTemplates:" + reason.Replace(" ", "") }, { "Reason", reason }, { "ResourcedMessage", reason } };
            return new JObject { { "IsSuccessful", false }, { "RequestedObject", null }, { "ValidationMessages", new JArray(message) } };
        }

        private static JArray SuccessEach(IEnumerable<JToken> items)
        {
            return new JArray(items.Select(Success));
        }

        private JToken Rest(string verb, string route, string body, string token)
        {
            var parts = route.Split('/');
            var last = parts[parts.Length - 1];
            int id;
            var hasId = int.TryParse(last, out id);
            var parent = hasId ? route.Substring(0, route.Length - last.Length - 1) : route;
            var read = verb == "GET";

            if (parts[0] == "security" && parts[1] == "validate")
            {
                return m_sessions.ContainsKey(last) ? Success(new JObject { { "SessionToken", last }, { "UserId", m_sessions[last] } }) : Refusal("Invalid session");
            }
            switch (route)
            {
                case "security/login":
                    return Login(ParseBody(body));
                case "security/logout":
                    m_sessions.Remove((string)ParseBody(body)["Value"]);
                    return Success(new JObject());
                case "system/level":
                    return SuccessEach(Items("Levels"));
                case "system/application":
                    return SuccessEach(Items("Applications"));
                case "content":
                    return SaveContent(verb, ParseBody(body), token);
                case "content/deleteselections":
                    return DeleteContent(JArray.Parse(body));
                case "content/attachment":
                    var attachment = ParseBody(body);
                    var attachmentId = m_nextId++;
                    m_attachments[attachmentId] = new JObject { { "AttachmentName", attachment["AttachmentName"] }, { "AttachmentBytes", attachment["AttachmentBytes"] } };
                    return Success(new JObject { { "Id", attachmentId } });
            }
            if (parts[0] == "system" && (parts[1] == "user" || parts[1] == "userpassword" || parts[1] == "usercontact"))
            {
                return Users(verb, parent, hasId ? id : -1, body);
            }
            if (parts[0] == "datafeed")
            {
                return DataFeeds(parent, id, body, token);
            }
            if (read && hasId)
            {
                switch (parent)
                {
                    case "system/fielddefinition/level":
                        return SuccessEach(Items("Fields").Where(f => (int)f["LevelId"] == id).Select(f => new JObject(f.Properties().Where(p => p.Name != "ValuesListId"))));
                    case "system/levellayout/level":
                        return SuccessEach(Items("Layouts").Where(l => (int)l["LevelId"] == id));
                    case "content":
                        return m_content.ContainsKey(id) ? (JToken)Success(ReadContent(id)) : Refusal("Content record " + id + " does not exist");
                    case "content/attachment":
                        return m_attachments.ContainsKey(id) ? (JToken)Success(m_attachments[id]) : Refusal("Attachment " + id + " does not exist");
                }
            }
            throw new KeyNotFoundException("No such resource: " + verb + " " + route);
        }

        /// <summary>
        /// Keeps dates as the text that the caller sent. An empty body is an empty object.
        /// </summary>
        private static JObject ParseBody(string body)
        {
            return body.Trim() == "" ? new JObject() : JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private IEnumerable<JObject> Items(string name)
        {
            return m_data[name].Cast<JObject>();
        }

        private JObject User(int id)
        {
            return Items("Users").FirstOrDefault(u => (int)u["Id"] == id);
        }

        private JToken Login(JObject login)
        {
            var user = Items("Users").FirstOrDefault(u => string.Equals((string)u["UserName"], (string)login["Username"], StringComparison.OrdinalIgnoreCase));
            // Failed attempts are not counted here, so no account is ever locked out, unlike an
            // Archer server, which applies its lockout settings.
            if ((string)login["InstanceName"] != (string)m_data["InstanceName"] || user == null
                || (string)user["Password"] != (string)login["Password"] || (int)user["AccountStatus"] != 1)
            {
                return Refusal("Invalid credentials");
            }
            var token = Guid.NewGuid().ToString("N");
            m_sessions[token] = (int)user["Id"];
            user["LastLoginDate"] = DateTime.UtcNow.ToString("s");
            return Success(new JObject { { "SessionToken", token }, { "UserId", user["Id"] }, { "UserConfig", new JObject(user.Properties().Where(p => p.Name == "TimeZoneId" || p.Name == "LanguageId")) } });
        }

        private static JObject PublicUser(JObject user)
        {
            return new JObject(user.Properties().Where(p => p.Name != "Password" && p.Name != "Groups" && p.Name != "Contacts"));
        }

        /// <summary>
        /// Users, their status, passwords, groups and contacts. A read with an OData body answers all
        /// users: the OData query is not applied.
        /// </summary>
        private JToken Users(string verb, string parent, int id, string body)
        {
            var request = ParseBody(body);
            var userId = parent == "system/userpassword" ? (int?)request["UserId"] ?? -1 : id;
            var user = User(userId);
            var users = (JArray)m_data["Users"];
            if (verb == "POST" && parent == "system/user")
            {
                var created = (JObject)request["User"];
                if (created == null || string.IsNullOrEmpty((string)created["UserName"]) || Items("Users").Any(u => string.Equals((string)u["UserName"], (string)created["UserName"], StringComparison.OrdinalIgnoreCase)))
                {
                    return Refusal("A user needs a UserName of its own");
                }
                created = (JObject)created.DeepClone();
                created["Id"] = m_nextId++;
                created["Password"] = request["Password"];
                created["AccountStatus"] = created["AccountStatus"] ?? 1;
                created["Groups"] = created["Groups"] ?? new JArray();
                created["Contacts"] = created["Contacts"] ?? new JArray();
                users.Add(created);
                return Success(new JObject { { "Id", created["Id"] } });
            }
            if (verb == "GET" && parent == "system/user/group")
            {
                return Items("Groups").Any(g => (int)g["Id"] == id) ? (JToken)SuccessEach(Items("Users").Where(u => u["Groups"].Any(g => (int)g == id)).Select(PublicUser)) : Refusal("Group " + id + " does not exist");
            }
            if (verb == "GET" && parent == "system/user" && id == -1)
            {
                return SuccessEach(Items("Users").Select(PublicUser));
            }
            if (user == null)
            {
                return Refusal("User " + userId + " does not exist");
            }
            switch (verb + " " + parent)
            {
                case "GET system/user":
                    return Success(PublicUser(user));
                case "PUT system/user":
                    foreach (var property in ((JObject)request["User"] ?? request).Properties().Where(p => p.Name != "Id" && p.Name != "Password"))
                    {
                        user[property.Name] = property.Value.DeepClone();
                    }
                    return Success(new JObject { { "Id", id } });
                case "DELETE system/user":
                    users.Remove(user);
                    foreach (var session in m_sessions.Where(s => s.Value == id).ToList())
                    {
                        m_sessions.Remove(session.Key);
                    }
                    return Success(id);
                case "POST system/user/status/active":
                case "POST system/user/status/inactive":
                    user["AccountStatus"] = parent.EndsWith("inactive") ? 2 : 1;
                    return Success(new JObject { { "Id", id } });
                case "PUT system/userpassword":
                    user["Password"] = request["NewPassword"];
                    return Success(true);
                case "GET system/usercontact":
                    return SuccessEach(user["Contacts"]);
            }
            throw new KeyNotFoundException("No such resource: " + verb + " " + parent);
        }

        /// <summary>
        /// A feed run creates a record in the feed's level for each of its source rows, and keeps its
        /// history and a message for each row.
        /// </summary>
        private JToken DataFeeds(string parent, int id, string body, string token)
        {
            var request = ParseBody(body);
            var feedId = (int?)request["DataFeedId"];
            var runs = m_feedRuns.Where(r => feedId == null || (int)r["DataFeedId"] == feedId);
            switch (parent)
            {
                case "datafeed/execution":
                    var feed = Items("DataFeeds").FirstOrDefault(f => string.Equals((string)f["Guid"], (string)request["DataFeedGuid"], StringComparison.OrdinalIgnoreCase));
                    return feed == null ? Refusal("Data feed " + request["DataFeedGuid"] + " does not exist") : Success(RunFeed(feed, token));
                case "datafeed/history":
                    return SuccessEach(runs);
                case "datafeed/history/recent":
                    return SuccessEach(runs.GroupBy(r => (int)r["DataFeedId"]).Select(g => g.Last()));
                case "datafeed/historymessage":
                    return m_feedMessages.ContainsKey(id) ? (JToken)SuccessEach(m_feedMessages[id]) : Refusal("Data feed history " + id + " does not exist");
            }
            throw new KeyNotFoundException("No such resource: " + parent);
        }

        private int RunFeed(JObject feed, string token)
        {
            var start = DateTime.UtcNow.ToString("s");
            var user = User(m_sessions[token]);
            var runId = m_nextId++;
            var messages = new JArray();
            var row = 0;
            // Each source row always becomes a new record, because nothing matches rows to
            // existing records by key, so Updated and Deleted stay 0. Archer data feeds, by
            // contrast, can update the records they find by key fields.
            foreach (JObject source in feed["SourceRows"])
            {
                row++;
                var fields = new JObject(source.Properties().Select(p => new JProperty(p.Name, new JObject { { "Value", p.Value } })));
                var saved = (JObject)SaveContent("POST", new JObject { { "Content", new JObject { { "LevelId", feed["LevelId"] }, { "FieldContents", fields } } } }, token);
                var ok = (bool)saved["IsSuccessful"];
                messages.Add(new JObject
                {
                    { "Id", m_nextId++ }, { "DatafeedHistoryId", runId },
                    { "DatafeedMessage", ok ? "Record created" : (string)saved["ValidationMessages"][0]["Description"] },
                    { "DatafeedMessageId", ok ? "RecordCreated" : "RecordFailed" },
                    { "DatafeedMessageParameters", ok ? (string)saved["RequestedObject"]["Id"] : "" },
                    { "LocationMessage", "Source row " + row }, { "LocationMessageId", "SourceRow" }, { "LocationMessageParameters", row.ToString() },
                    { "Row", row }, { "SeverityLevel", ok ? 1 : 3 },
                    { "UpdateDate", DateTime.UtcNow.ToString("s") }, { "UpdateLoginId", user["Id"] }, { "UpdateLoginName", user["UserName"] }
                });
            }
            var failed = messages.Count(m => (int)m["SeverityLevel"] == 3);
            Func<int, int, JObject> counts = (created, failures) => new JObject { { "Created", created }, { "Updated", 0 }, { "Deleted", 0 }, { "Failed", failures } };
            m_feedRuns.Add(new JObject
            {
                { "Id", runId }, { "DataFeedId", feed["Id"] }, { "JobId", Guid.NewGuid().ToString() }, { "WasManuallyStarted", true },
                { "StartTime", start }, { "EndTime", DateTime.UtcNow.ToString("s") }, { "Status", failed == 0 ? 2 : 3 }, { "SourceRecordsProcessed", row },
                { "TargetRecords", counts(row - failed, failed) }, { "ChildRecords", counts(0, 0) }, { "SubFormRecords", counts(0, 0) },
                { "UpdateDate", DateTime.UtcNow.ToString("s") }, { "UpdateLoginId", user["Id"] }, { "UpdateLoginName", user["UserName"] }
            });
            m_feedMessages[runId] = messages;
            return runId;
        }

        private JObject UpdateInformation(string createDate, int createLogin, string updateDate, int updateLogin)
        {
            return new JObject { { "CreateDate", createDate }, { "UpdateDate", updateDate }, { "CreateLogin", createLogin }, { "UpdateLogin", updateLogin } };
        }

        private JToken SaveContent(string verb, JObject request, string token)
        {
            var content = (JObject)request["Content"];
            var levelId = (int?)content["LevelId"] ?? -1;
            if (!Items("Levels").Any(l => (int)l["Id"] == levelId))
            {
                return Refusal("Level " + levelId + " does not exist");
            }
            var now = DateTime.UtcNow.ToString("o");
            var userId = m_sessions[token];
            JObject record;
            if (verb == "PUT")
            {
                var id = (int?)content["Id"] ?? -1;
                if (!m_content.TryGetValue(id, out record) || (int)record["LevelId"] != levelId)
                {
                    return Refusal("Content record " + id + " does not exist in level " + levelId);
                }
                record = (JObject)record.DeepClone();
                record["Version"] = (int)record["Version"] + 1;
                record["LastUpdated"] = now;
                record["UpdateInformation"]["UpdateDate"] = now;
                record["UpdateInformation"]["UpdateLogin"] = userId;
            }
            else
            {
                var id = m_nextId++;
                record = new JObject
                {
                    { "Id", id }, { "LevelId", levelId },
                    { "SequentialId", m_content.Values.Count(c => (int)c["LevelId"] == levelId) + 1 },
                    { "LastUpdated", now }, { "Version", 1 },
                    { "UpdateInformation", UpdateInformation(now, userId, now, userId) },
                    { "FieldContents", new JObject() }
                };
                foreach (var tracking in Items("Fields").Where(f => (int)f["LevelId"] == levelId && (int)f["Type"] == 6))
                {
                    record["FieldContents"][(string)tracking["Id"]] = new JObject { { "Type", 6 }, { "FieldId", tracking["Id"] }, { "Value", id } };
                }
            }
            var fieldContents = (JObject)content["FieldContents"] ?? new JObject();
            foreach (var property in fieldContents.Properties().Where(p => p.Value.Type != JTokenType.Null))
            {
                var field = Items("Fields").FirstOrDefault(f => (string)f["Id"] == property.Name && (int)f["LevelId"] == levelId);
                if (field == null)
                {
                    return Refusal("Field " + property.Name + " does not exist in level " + levelId);
                }
                var value = (JObject)property.Value.DeepClone();
                value["Type"] = field["Type"];
                value["FieldId"] = field["Id"];
                if ((int)field["Type"] == 7 && value["Value"] is JArray)
                {
                    var order = 1;
                    foreach (JObject link in value["Value"])
                    {
                        link["Id"] = link["Id"] ?? m_nextId++;
                        link["SortOrder"] = link["SortOrder"] ?? order;
                        order++;
                    }
                }
                record["FieldContents"][property.Name] = value;
            }
            foreach (JObject value in ((JObject)record["FieldContents"]).PropertyValues())
            {
                value["UpdateInformation"] = record["UpdateInformation"].DeepClone();
            }
            m_content[(int)record["Id"]] = record;
            return Success(new JObject { { "Id", record["Id"] } });
        }

        private JObject ReadContent(int id)
        {
            var record = (JObject)m_content[id].DeepClone();
            foreach (JObject value in ((JObject)record["FieldContents"]).PropertyValues())
            {
                if ((int)value["Type"] == 9 && value["Value"] is JArray)
                {
                    value["Value"] = new JArray(value["Value"].Select(c => new JObject
                    {
                        { "ContentId", c }, { "LevelId", m_content.ContainsKey((int)c) ? m_content[(int)c]["LevelId"] : null }
                    }));
                }
            }
            return record;
        }

        private JArray DeleteContent(JArray ids)
        {
            return new JArray(ids.Select(id => m_content.Remove((int)id) ? Success(id) : Refusal("Content record " + id + " does not exist")));
        }

        #endregion

        #region SOAP

        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace ArcherNs = "http://archer-tech.com/webservices/";

        private string Soap(string service, XDocument envelope, out int status)
        {
            var call = envelope.Root.Element(SoapNs + "Body").Elements().First();
            var operation = call.Name.LocalName;
            Func<string, string> argument = name => (string)call.Element(ArcherNs + name);
            string result;
            try
            {
                if (!m_sessions.ContainsKey(argument("sessionToken") ?? ""))
                {
                    throw new InvalidOperationException("Invalid session token");
                }
                result = SoapCall(service + "/" + operation, argument);
            }
            catch (Exception ex)
            {
                status = 500;
                return Envelope(new XElement(SoapNs + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)));
            }
            status = 200;
            return Envelope(new XElement(ArcherNs + (operation + "Response"), new XElement(ArcherNs + (operation + "Result"), result)));
        }

        private static string Envelope(XElement content)
        {
            return new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNs), new XElement(SoapNs + "Body", content)).ToString();
        }

        private JObject ValuesListValue(Func<JToken, bool> match)
        {
            var value = m_data["ValuesLists"].SelectMany(l => l["Values"]).FirstOrDefault(match);
            if (value == null)
            {
                throw new InvalidOperationException("No such values list value");
            }
            return (JObject)value;
        }

        private string SoapCall(string operation, Func<string, string> argument)
        {
            switch (operation)
            {
                case "field/GetValuesListItem":
                    var value = ValuesListValue(v => (string)v["Id"] == argument("valuesListValueId"));
                    return new XElement("SelectDefValues", new XElement("SelectDefValue",
                        new XElement("id", (string)value["Id"]), new XElement("guid", (string)value["Guid"]), new XElement("name", (string)value["Name"]))).ToString();
                case "field/GetValuesListValueIdByGUID":
                    return (string)ValuesListValue(v => string.Equals((string)v["Guid"], argument("GUID"), StringComparison.OrdinalIgnoreCase))["Id"];
                case "search/ExecuteSearch":
                    return Search(XElement.Parse(argument("searchOptions")), int.Parse(argument("pageNumber")));
                case "search/SearchRecordsByReport":
                    return Search(XElement.Parse((string)Find("SearchReports", argument("reportIdOrGuid"))["SearchReport"]), int.Parse(argument("pageNumber")));
                case "search/GetSearchOptionsByGuid":
                    return (string)Find("SearchReports", argument("searchReportGuid"))["SearchReport"];
                case "search/GetSearchOptions":
                    return (string)Find("SearchReports", argument("searchReportId"))["SearchReport"];
                case "search/ExecuteStatisticSearchByReport":
                    return Statistics(Find("StatisticsReports", argument("reportIdOrGuid")), int.Parse(argument("pageNumber")));
                case "record/PerformMailMerge":
                    return MailMerge(int.Parse(argument("contentId")), Find("MailMergeTemplates", argument("mailMergeTemplateId")));
            }
            throw new InvalidOperationException("Unknown operation " + operation);
        }

        private JObject Find(string collection, string idOrGuid)
        {
            var item = Items(collection).FirstOrDefault(r => (string)r["Id"] == idOrGuid || string.Equals((string)r["Guid"], idOrGuid, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                throw new InvalidOperationException("No such item in " + collection + ": " + idOrGuid);
            }
            return item;
        }

        private IEnumerable<JObject> ModuleRecords(IEnumerable<int> modules)
        {
            var levels = Items("Levels").Where(l => !modules.Any() || modules.Contains((int)l["ModuleId"])).Select(l => (int)l["Id"]).ToList();
            return m_content.Values.Where(c => levels.Contains((int)c["LevelId"])).OrderBy(c => (int)c["Id"]);
        }

        /// <summary>
        /// Runs a SearchReport: its modules, keywords (matched against every field's text), display
        /// fields and page size. Filter conditions are not applied. A page that holds no record answers
        /// an empty result.
        /// </summary>
        private string Search(XElement options, int page)
        {
            var criteria = options.Element("Criteria") ?? new XElement("Criteria");
            var modules = criteria.Elements("ModuleCriteria").Elements("Module").Select(m => (int)m).ToList();
            var keywords = ((string)criteria.Element("Keywords") ?? "").Trim();
            var pageSize = (int?)options.Element("PageSize") ?? 50;
            var display = options.Elements("DisplayFields").Elements("DisplayField")
                .Select(d => Find("Fields", d.Value.Trim())).ToList();
            var matches = ModuleRecords(modules)
                .Where(c => keywords == "" || FieldTexts(c).Any(t => t.Value.IndexOf(keywords, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            var onPage = matches.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            return onPage.Count == 0 ? "" : new XElement("Records", new XAttribute("count", matches.Count), onPage.Select(c => RecordXml("Record", c, display))).ToString();
        }

        private XElement RecordXml(string name, JObject record, List<JObject> display)
        {
            var level = Items("Levels").First(l => (int)l["Id"] == (int)record["LevelId"]);
            return new XElement(name, new XAttribute("contentId", record["Id"]), new XAttribute("levelId", level["Id"]), new XAttribute("levelGuid", level["Guid"]),
                new XAttribute("moduleId", level["ModuleId"]), new XAttribute("parentId", 0),
                display.Where(f => (int)f["LevelId"] == (int)record["LevelId"]).Select(f => FieldXml(f, record["FieldContents"][(string)f["Id"]] as JObject)));
        }

        private XElement FieldXml(JObject definition, JObject value)
        {
            var xml = new XElement("Field", new XAttribute("id", definition["Id"]), new XAttribute("guid", definition["Guid"]), new XAttribute("type", definition["Type"]));
            var token = value == null ? null : value["Value"];
            var ids = token is JArray ? token.Select(t => (int)t).ToList() : new List<int>();
            switch ((int)definition["Type"])
            {
                case 4:
                    var chosen = token is JObject ? token["ValuesListIds"].Select(t => ValuesListValue(v => (int)v["Id"] == (int)t)) : new JObject[0];
                    xml.Add(new XElement("ListValues", chosen.Select(v => new XElement("ListValue", new XAttribute("id", v["Id"]), new XAttribute("displayName", v["Name"]), (string)v["Name"]))));
                    break;
                case 11:
                case 12:
                    xml.Add(ids.Where(m_attachments.ContainsKey).Select(id => new XElement("File", new XAttribute("id", id), (string)m_attachments[id]["AttachmentName"])));
                    break;
                case 24:
                    xml.Add(ids.Where(m_content.ContainsKey).Select(id => RecordXml("Subform", m_content[id], Items("Fields").ToList())));
                    break;
                default:
                    xml.Value = value == null ? "" : FieldText(value);
                    break;
            }
            return xml;
        }

        /// <summary>
        /// Page 1 holds a Group for each value of the group field among the module's records, with a
        /// Count aggregate and, where the report names one, an Average aggregate; later pages answer an
        /// empty result.
        /// </summary>
        private string Statistics(JObject report, int page)
        {
            var groupField = (string)report["GroupFieldId"];
            var groups = page > 1 ? new List<IGrouping<string, JObject>>() : ModuleRecords(new[] { (int)report["Module"] })
                .GroupBy(c => c["FieldContents"][groupField] is JObject ? FieldText((JObject)c["FieldContents"][groupField]) : "").OrderBy(g => g.Key).ToList();
            var averageField = (string)report["AverageFieldId"];
            return groups.Count == 0 ? "" : new XElement("Groups", groups.Select(g => new XElement("Group", new XAttribute("FieldId", groupField), new XAttribute("Value", g.Key),
                new XElement("Aggregates", new XElement("Aggregate", new XAttribute("FieldId", report["CountFieldId"]), new XAttribute("Count", g.Count())),
                    averageField == null ? null : new XElement("Aggregate", new XAttribute("FieldId", averageField),
                        new XAttribute("Average", g.Select(c => c["FieldContents"][averageField]?["Value"]).Where(v => v != null && v.Type != JTokenType.Null).Select(v => (decimal)v).DefaultIfEmpty().Average())))))).ToString();
        }

        private string MailMerge(int contentId, JObject template)
        {
            if (!m_content.ContainsKey(contentId))
            {
                throw new InvalidOperationException("Content record " + contentId + " does not exist");
            }
            var text = (string)template["Template"];
            foreach (var field in FieldTexts(m_content[contentId]))
            {
                text = text.Replace("[" + field.Key + "]", field.Value);
            }
            // The result is Base64 of UTF-8 text: the template with each [Field Name] replaced by
            // that field's text. It is not the Word document that an Archer mail merge produces.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        #endregion

        #region Document export

        private string ExportPage(string verb, System.Collections.Specialized.NameValueCollection query, System.Collections.Specialized.NameValueCollection form)
        {
            var contentId = int.Parse(query["contentId"]);
            if (!m_content.ContainsKey(contentId))
            {
                throw new KeyNotFoundException("Content record " + contentId + " does not exist");
            }
            if (verb == "GET")
            {
                var state = Guid.NewGuid().ToString("N");
                m_exports[state] = new JObject { { "ContentId", contentId }, { "Type", query["exportType"] } };
                return "<html><body><form><input type=\"hidden\" name=\"__RS\" id=\"__RS\" value=\"" + state + "\" /></form></body></html>";
            }
            JObject export;
            if (form["__RS"] == null || !m_exports.TryGetValue(form["__RS"], out export))
            {
                return "<html><body>Export state missing</body></html>";
            }
            m_exports.Remove(form["__RS"]);
            var type = (string)export["Type"];
            var fileId = m_nextId++;
            m_attachments[fileId] = new JObject
            {
                { "AttachmentName", "Record_" + contentId + "." + type.ToLowerInvariant() },
                { "AttachmentBytes", Convert.ToBase64String(Encoding.UTF8.GetBytes(Render(contentId, type))) }
            };
            // Handle serves no DownloadFile.aspx path, so following this link answers 404. The
            // exported file can be read here only as attachment fileId through a GET on
            // content/attachment.
            return "<html><body><span>Export Complete!</span><a href=\"DownloadFile.aspx?fileId=" + fileId + "&Type=" + type + "\">Download</a></body></html>";
        }

        private string FieldText(JObject value)
        {
            var token = value["Value"] ?? value["IpAddressBytes"];
            if (token is JObject && token["ValuesListIds"] != null)
            {
                return string.Join("; ", token["ValuesListIds"].Select(v => (string)ValuesListValue(x => (int)x["Id"] == (int)v)["Name"]));
            }
            if (token is JArray)
            {
                return string.Join("; ", token.Select(t => t is JValue ? (string)t : t.ToString(Formatting.None)));
            }
            return token == null || token.Type == JTokenType.Null ? "" : token is JValue ? (string)token : token.ToString(Formatting.None);
        }

        private List<KeyValuePair<string, string>> FieldTexts(JObject record)
        {
            return ((JObject)record["FieldContents"]).Properties()
                .Select(p => new KeyValuePair<string, string>((string)Items("Fields").First(f => (string)f["Id"] == p.Name)["Name"], FieldText((JObject)p.Value)))
                .ToList();
        }

        /// <summary>
        /// Renders a record as the asked type: Csv, Html and Xml as text; Pdf, Rtf and Excel as a plain
        /// text rendering, since no document renderer is rebuilt here.
        /// </summary>
        private string Render(int contentId, string type)
        {
            var fields = FieldTexts(m_content[contentId]);
            switch (type.ToLowerInvariant())
            {
                case "csv":
                    Func<string, string> quote = s => "\"" + s.Replace("\"", "\"\"") + "\"";
                    return string.Join(",", fields.Select(f => quote(f.Key))) + "\r\n" + string.Join(",", fields.Select(f => quote(f.Value))) + "\r\n";
                case "html":
                    return "<html><body><table>" + string.Concat(fields.Select(f => "<tr><th>" + HttpUtility.HtmlEncode(f.Key) + "</th><td>" + HttpUtility.HtmlEncode(f.Value) + "</td></tr>")) + "</table></body></html>";
                case "xml":
                    return new XElement("Record", new XAttribute("contentId", contentId),
                        fields.Select(f => new XElement("Field", new XAttribute("name", f.Key), f.Value))).ToString();
                default:
                    return type + " rendering of record " + contentId + "\r\n" + string.Concat(fields.Select(f => f.Key + ": " + f.Value + "\r\n"));
            }
        }

        #endregion
    }
}
