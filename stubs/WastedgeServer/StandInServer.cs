// Stand-in for the company's Wastedge web server: written from its callers in src/Service/WastedgeTicketService.cs
// (through stubs/WastedgeApi). State lives in memory for the run, seeded from the embedded data.json.
//
// Wire protocol (JSON, HTTP Basic auth with "<code>\<company>:<user>:<password>" on every request):
//   GET  schema                      -> {"entities": [path, ...]}
//   GET  schema/{entity}             -> {"name": path, "fields": [...]}            (404 for an unknown entity)
//   POST query/{entity}              {"query","display","expand","order":[{"field","desc"}],"start","offset","count","output"}
//                                    -> {"records": [...], "hasMore": bool}
//   POST create/{entity}, update/{entity}  {"records": [...]} -> {"results": ["id" or "id|ticket_number", ...]}
//   GET  actions/GetNextUniqueSeqNum, GET actions/GetSystemTables?Tables=a,b,
//   POST actions/upload_file (JSON body), POST actions/SaveTareWeight?PlateNumber=..&TruckNumber=..&..., GET files/{id}
// Errors: {"error": message, "errors": [{"record": n, "errors": [{"field", "error"}]}]} with status 400/404/422.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WastedgeServer
{
    public class StandInServer : IDisposable
    {
        private const string Tickets = "landfill/booking";
        private const string IsoTime = "yyyy-MM-ddTHH:mm:ss";
        private const string StampFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        private class HttpError : Exception
        {
            public HttpError(int status, string message, JArray errors = null) : base(message)
            {
                Status = status;
                Errors = errors ?? new JArray();
            }

            public int Status { get; }
            public JArray Errors { get; }
        }

        private class StoredFile
        {
            public string Name, MimeType, Description;
            public byte[] Content;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, JArray> _entities = new Dictionary<string, JArray>();
        private readonly Dictionary<string, StoredFile> _files = new Dictionary<string, StoredFile>();
        private readonly string _company;
        private readonly JArray _users;
        private int _nextSeqNum = 1001;
        private DateTime _lastStamp;
        private HttpListener _listener;
        private Thread _thread;

        public StandInServer()
        {
            JObject seed;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WastedgeServer.data.json"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                seed = (JObject)Parse(reader.ReadToEnd());

            _company = (string)seed["company"];
            _users = (JArray)seed["users"];
            _lastStamp = Truncate(DateTime.Now);
            string loadStamp = _lastStamp.ToString(StampFormat, CultureInfo.InvariantCulture);
            foreach (JProperty entity in ((JObject)seed["entities"]).Properties())
            {
                var records = (JArray)entity.Value;
                _entities[entity.Name] = records;
                foreach (JObject record in records)
                {
                    ResolveDates(record);
                    if (record["$id"] == null || record["$id"].Type == JTokenType.Null)
                        record["$id"] = NextId(records);
                    record["$id"] = Values.Text(record["$id"]);
                    if (record["create_timestamp"] == null)
                        record["create_timestamp"] = loadStamp;
                    if (record["update_timestamp"] == null)
                        record["update_timestamp"] = loadStamp;
                }
            }
        }

        public string Url { get; private set; }

        // Starts listening on http://127.0.0.1:{port}/ (port 0 picks a free port) and returns the port used.
        public int Start(int port)
        {
            if (_listener != null)
                throw new InvalidOperationException("The server is already running.");
            for (int attempt = 0; ; attempt++)
            {
                int used = port != 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{used}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    continue;
                }
                _listener = listener;
                Url = $"http://127.0.0.1:{used}/";
                _thread = new Thread(() => Serve(listener)) { IsBackground = true, Name = "WastedgeServer" };
                _thread.Start();
                return used;
            }
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null)
                return;
            listener.Close();
            _thread.Join(5000);
        }

        public void Dispose()
        {
            Stop();
        }

        // Requests are served under this lock: hold it while changing records from another thread.
        public object SyncRoot => _lock;

        // The live list of records of an entity ("landfill/booking" are the tickets): tests may read, add or change records.
        public JArray Records(string entityPath)
        {
            lock (_lock)
            {
                if (!_entities.TryGetValue(entityPath.Trim('/'), out JArray records))
                    throw new KeyNotFoundException($"Unknown entity '{entityPath}'.");
                return records;
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            int status = 200;
            object reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                lock (_lock)
                {
                    if (!Authorized(request.Headers["Authorization"]))
                        throw new HttpError(401, "Unauthorized");
                    reply = Route(request.HttpMethod, path, request, body);
                }
            }
            catch (HttpError ex)
            {
                status = ex.Status;
                reply = new JObject { ["error"] = ex.Message, ["errors"] = ex.Errors };
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new JObject { ["error"] = "Internal error: " + ex.Message, ["errors"] = new JArray() };
            }

            try
            {
                byte[] bytes;
                if (reply is StoredFile file)
                {
                    bytes = file.Content;
                    response.ContentType = file.MimeType;
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(((JToken)reply).ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                }
                if (status == 401)
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"Wastedge\"");
                response.StatusCode = status;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
            {
                // the client went away
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {request.HttpMethod} /{path} {status}");
        }

        private bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            string login;
            try
            {
                login = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
            string[] parts = login.Split(new[] { ':' }, 3);
            if (parts.Length != 3)
                return false;
            string company = parts[0].Substring(parts[0].LastIndexOf('\\') + 1);
            return company.Equals(_company, StringComparison.OrdinalIgnoreCase)
                && _users.Any(u => parts[1].Equals((string)u["user"], StringComparison.OrdinalIgnoreCase) && parts[2] == (string)u["password"]);
        }

        private object Route(string method, string path, HttpListenerRequest request, string body)
        {
            int slash = path.IndexOf('/');
            string head = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? string.Empty : path.Substring(slash + 1);
            switch (head)
            {
                case "schema" when rest.Length == 0:
                    return new JObject { ["entities"] = new JArray(_entities.Keys.ToArray()) };
                case "schema":
                    return new JObject
                    {
                        ["name"] = rest,
                        ["fields"] = new JArray(Entity(rest).Children<JObject>().SelectMany(r => r.Properties()).Select(p => p.Name).Distinct().ToArray()),
                    };
                case "query" when method == "POST":
                    return Query(Entity(rest), ParseBody(body));
                case "create" when method == "POST":
                    return Create(rest, ParseBody(body));
                case "update" when method == "POST":
                    return Update(rest, ParseBody(body));
                case "files" when _files.ContainsKey(rest):
                    return _files[rest];
                case "actions":
                    switch (rest)
                    {
                        case "GetNextUniqueSeqNum":
                            return new JObject { ["UniqueSeqNum"] = _nextSeqNum++ };
                        case "GetSystemTables":
                            return SystemTables(request.QueryString["Tables"]);
                        case "upload_file" when method == "POST":
                            return UploadFile(ParseBody(body));
                        case "SaveTareWeight" when method == "POST":
                            return SaveTareWeight(request.QueryString);
                    }
                    break;
            }
            throw new HttpError(404, $"Not found: {method} /{path}");
        }

        private JArray Entity(string path)
        {
            if (!_entities.TryGetValue(path, out JArray records))
                throw new HttpError(404, $"Unknown entity '{path}'.");
            return records;
        }

        // ---- queries ----

        private JObject Query(JArray records, JObject request)
        {
            Func<JObject, bool> filter;
            try
            {
                filter = QueryParser.Parse((string)request["query"]);
            }
            catch (FormatException ex)
            {
                throw new HttpError(400, $"Invalid query \"{request["query"]}\": {ex.Message}");
            }

            IEnumerable<JObject> rows = records.Children<JObject>().Where(filter);
            IOrderedEnumerable<JObject> ordered = null;
            foreach (JToken order in (JArray)request["order"] ?? new JArray())
            {
                string field = (string)order["field"];
                bool desc = (bool?)order["desc"] ?? false;
                Func<JObject, string> key = r => Values.Text(r.GetValue(field, StringComparison.OrdinalIgnoreCase));
                if (ordered == null)
                    ordered = desc ? rows.OrderByDescending(key, Values.Comparer) : rows.OrderBy(key, Values.Comparer);
                else
                    ordered = desc ? ordered.ThenByDescending(key, Values.Comparer) : ordered.ThenBy(key, Values.Comparer);
            }
            List<JObject> matches = (ordered ?? rows).ToList();

            int skip = Math.Max(0, ((int?)request["start"] ?? 0) + ((int?)request["offset"] ?? 0));
            int count = (int?)request["count"] ?? 0;
            List<JObject> page = matches.Skip(skip).Take(count > 0 ? count : int.MaxValue).ToList();

            var expand = new HashSet<string>(((JArray)request["expand"] ?? new JArray()).Select(e => (string)e), StringComparer.OrdinalIgnoreCase);
            string display = (string)request["display"];
            var result = new JArray(page.Select(r => Project(r, display, expand)).ToArray());
            return new JObject { ["records"] = result, ["hasMore"] = matches.Count > skip + page.Count };
        }

        // Display "a,b,|sub;x,y" lists the fields to return ($id always), with the fields of sub-entity "sub".
        // A sub-entity (nested object or list) comes back as JSON text when expanded, else as its $id (a list as null).
        private static JObject Project(JObject record, string display, HashSet<string> expand)
        {
            IEnumerable<string> fields = record.Properties().Select(p => p.Name).ToList();
            var subFields = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(display))
            {
                string[] parts = display.Split('|');
                var list = new List<string> { "$id" };
                list.AddRange(SplitList(parts[0]));
                foreach (string sub in parts.Skip(1))
                {
                    int semi = sub.IndexOf(';');
                    string name = (semi < 0 ? sub : sub.Substring(0, semi)).Trim();
                    list.Add(name);
                    if (semi >= 0)
                        subFields[name] = SplitList(sub.Substring(semi + 1));
                }
                fields = list;
            }

            var result = new JObject();
            foreach (string field in fields)
            {
                JToken value = record.GetValue(field, StringComparison.OrdinalIgnoreCase);
                if (value is JObject || value is JArray)
                {
                    if (!expand.Contains(field))
                        value = value is JObject ? value["$id"] : null;
                    else if (value is JObject nested && subFields.TryGetValue(field, out string[] subs))
                        value = new JObject(nested.Properties().Where(p => subs.Contains(p.Name, StringComparer.OrdinalIgnoreCase))).ToString(Formatting.None);
                    else
                        value = value.ToString(Formatting.None);
                }
                result[field] = value == null ? JValue.CreateNull() : value.DeepClone();
            }
            return result;
        }

        private static string[] SplitList(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        // ---- create and update ----

        private JObject Create(string entity, JObject request)
        {
            JArray records = Entity(entity);
            List<JObject> sent = Sent(request);
            Validate(entity, sent, null);

            var results = new JArray();
            foreach (JObject item in sent)
            {
                var record = (JObject)item.DeepClone();
                record.Remove("$id");
                record.AddFirst(new JProperty("$id", NextId(records)));
                string stamp = NextStamp();
                record["create_timestamp"] = stamp;
                record["update_timestamp"] = stamp;
                if (entity == Tickets)
                {
                    if (string.IsNullOrEmpty(Values.Text(record["ticket_number"])))
                        record["ticket_number"] = NextId(records, "ticket_number");
                    if (record["images"] == null)
                        record["images"] = new JArray();
                }
                records.Add(record);
                results.Add(ReplyId(entity, record));
            }
            return new JObject { ["results"] = results };
        }

        private JObject Update(string entity, JObject request)
        {
            JArray records = Entity(entity);
            List<JObject> sent = Sent(request);
            var targets = new List<JObject>();
            foreach (JObject item in sent)
            {
                // A ticket's id may come back as "id|ticket_number": the program stores the whole create reply.
                string id = Values.Text(item["$id"])?.Split('|')[0];
                targets.Add(records.Children<JObject>().FirstOrDefault(r => id != null && Values.Text(r["$id"]) == id));
            }
            Validate(entity, sent, targets);

            var results = new JArray();
            for (int i = 0; i < sent.Count; i++)
            {
                foreach (JProperty field in sent[i].Properties().Where(p => p.Name != "$id"))
                    targets[i][field.Name] = field.Value.DeepClone();
                targets[i]["update_timestamp"] = NextStamp();
                results.Add(ReplyId(entity, targets[i]));
            }
            return new JObject { ["results"] = results };
        }

        private static List<JObject> Sent(JObject request)
        {
            if (!(request["records"] is JArray records) || records.Count == 0 || records.Any(r => !(r is JObject)))
                throw new HttpError(400, "The request carries no records.");
            return records.Cast<JObject>().ToList();
        }

        // All records are checked before any is stored: one bad record refuses the whole set.
        private void Validate(string entity, List<JObject> sent, List<JObject> targets)
        {
            var errors = new JArray();
            for (int i = 0; i < sent.Count; i++)
            {
                var fieldErrors = new JArray();
                if (targets != null && targets[i] == null)
                    fieldErrors.Add(FieldError("$id", $"Record '{Values.Text(sent[i]["$id"])}' not found."));
                string wasteType = Values.Text(sent[i]["waste_type"]);
                if (entity == Tickets && !string.IsNullOrEmpty(wasteType)
                    && !_entities["waste_type/waste_type"].Children<JObject>().Any(w => Values.Text(w["waste_type"]) == wasteType))
                    fieldErrors.Add(FieldError("waste_type", $"Unknown waste type '{wasteType}'."));
                if (fieldErrors.Count > 0)
                    errors.Add(new JObject { ["record"] = i, ["errors"] = fieldErrors });
            }
            if (errors.Count > 0)
                throw new HttpError(422, "Validation failed", errors);
        }

        private static JObject FieldError(string field, string error)
        {
            return new JObject { ["field"] = field, ["error"] = error };
        }

        private static string ReplyId(string entity, JObject record)
        {
            string id = Values.Text(record["$id"]);
            return entity == Tickets ? id + "|" + Values.Text(record["ticket_number"]) : id;
        }

        // ---- actions ----

        private JObject SystemTables(string tables)
        {
            var result = new JObject();
            foreach (string table in SplitList(tables ?? string.Empty))
                result[table] = Entity(table.Trim('/')).DeepClone();
            return result;
        }

        private JObject UploadFile(JObject request)
        {
            string linkId = (string)request["linkID"] ?? string.Empty;
            string linkTo = (string)request["linkTo"];
            byte[] content = null;
            try
            {
                content = Convert.FromBase64String((string)request["content"] ?? string.Empty);
            }
            catch (FormatException)
            {
            }

            int dash = linkId.IndexOf('-');
            string site = dash < 0 ? null : linkId.Substring(0, dash);
            string number = dash < 0 ? null : linkId.Substring(dash + 1);
            JObject ticket = _entities[Tickets].Children<JObject>().FirstOrDefault(
                t => Values.Equal(Values.Text(t["scale_site_number"]), site) && Values.Equal(Values.Text(t["ticket_number"]), number));

            string error = null;
            if (!string.Equals(linkTo, "WeighBridge", StringComparison.OrdinalIgnoreCase))
                error = $"Unsupported linkTo '{linkTo}'.";
            else if (content == null)
                error = "The file content is not valid base64.";
            else if (content.Length == 0)
                error = "The file is empty.";
            else if (ticket == null)
                error = $"Unknown ticket '{linkId}'.";
            if (error != null)
                return new JObject { ["linkID"] = string.Empty, ["error"] = error };

            string id = Guid.NewGuid().ToString("N");
            var file = new StoredFile
            {
                Name = (string)request["fileName"] ?? id,
                MimeType = string.IsNullOrEmpty((string)request["mimeType"]) ? "application/octet-stream" : (string)request["mimeType"],
                Description = (string)request["description"],
                Content = content,
            };
            _files[id] = file;

            JArray images = ticket["images"] as JArray;
            if (images == null)
            {
                string text = Values.Text(ticket["images"]);
                images = string.IsNullOrWhiteSpace(text) ? new JArray() : (JArray)Parse(text);
                ticket["images"] = images;
            }
            images.Add(new JObject { ["DownloadLink"] = Url + "files/" + id, ["DocName"] = file.Name, ["Comment"] = file.Description });
            return new JObject { ["linkID"] = id, ["error"] = string.Empty };
        }

        private JObject SaveTareWeight(System.Collections.Specialized.NameValueCollection parameters)
        {
            string truckNo = parameters["TruckNumber"], plate = parameters["PlateNumber"];
            JObject truck = _entities["vehicle/vehicle"].Children<JObject>().FirstOrDefault(t => !string.IsNullOrEmpty(truckNo)
                ? Values.Text(t["truck_no"]) == truckNo
                : !string.IsNullOrEmpty(plate) && Values.Text(t["plate_no"]) == plate);
            if (truck == null)
                return new JObject { ["error"] = $"Unknown truck '{(string.IsNullOrEmpty(truckNo) ? plate : truckNo)}'." };
            if (!decimal.TryParse(parameters["TareWeight"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight) || weight < 0)
                return new JObject { ["error"] = $"Invalid tare weight '{parameters["TareWeight"]}'." };
            if (!TryParseDate(parameters["TareDate"], out JToken date) || !TryParseDate(parameters["TareExpiryDate"], out JToken expiry))
                return new JObject { ["error"] = "Dates must be dd/MM/yyyy." };

            truck["tare_wgt_1"] = weight;
            truck["tare_date_1"] = date;
            truck["tare_expiry"] = expiry;
            truck["update_timestamp"] = NextStamp();
            return new JObject { ["error"] = string.Empty };
        }

        private static bool TryParseDate(string text, out JToken value)
        {
            value = JValue.CreateNull();
            if (string.IsNullOrEmpty(text))
                return true;
            if (!DateTime.TryParseExact(text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                return false;
            value = date.ToString(IsoTime, CultureInfo.InvariantCulture);
            return true;
        }

        // ---- helpers ----

        private static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JToken.ReadFrom(reader);
            }
        }

        private static JObject ParseBody(string body)
        {
            try
            {
                if (Parse(body) is JObject json)
                    return json;
            }
            catch (JsonException)
            {
            }
            throw new HttpError(400, "The request body must be a JSON object.");
        }

        // The next free whole number of a field (default "$id"), as text.
        private static string NextId(JArray records, string field = "$id")
        {
            long max = 0;
            foreach (JObject record in records.Children<JObject>())
                if (long.TryParse(Values.Text(record[field]), NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                    max = Math.Max(max, n);
            return (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static DateTime Truncate(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);
        }

        // Strictly increasing update timestamps, millisecond precision.
        private string NextStamp()
        {
            DateTime now = Truncate(DateTime.Now);
            _lastStamp = now > _lastStamp ? now : _lastStamp.AddMilliseconds(1);
            return _lastStamp.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        private static readonly Regex DateMarker = new Regex(@"^@(today|now)((?:[+-]\d+[dhm])*)(#secs)?$");

        // Seed values "@today", "@today-60d", "@now-2h", "@now-2h-50m", "@now-3h#secs" (seconds of the day) become real times.
        // "@now" times without a day offset stay within today.
        private static void ResolveDates(JContainer token)
        {
            foreach (JValue value in token.DescendantsAndSelf().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                Match m = DateMarker.Match((string)value.Value);
                if (!m.Success)
                    continue;
                DateTime time = m.Groups[1].Value == "today" ? DateTime.Today : DateTime.Now;
                foreach (Match offset in Regex.Matches(m.Groups[2].Value, @"([+-]\d+)([dhm])"))
                {
                    int n = int.Parse(offset.Groups[1].Value, CultureInfo.InvariantCulture);
                    string unit = offset.Groups[2].Value;
                    time = unit == "d" ? time.AddDays(n) : unit == "h" ? time.AddHours(n) : time.AddMinutes(n);
                }
                if (m.Groups[1].Value == "now" && !m.Groups[2].Value.Contains("d") && time < DateTime.Today)
                    time = DateTime.Today;
                if (m.Groups[3].Success)
                    value.Replace(new JValue((long)time.TimeOfDay.TotalSeconds));
                else
                    value.Value = time.ToString(IsoTime, CultureInfo.InvariantCulture);
            }
        }
    }
}
