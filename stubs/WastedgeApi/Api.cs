// Stand-in for the maker's WastedgeApi client library: written from its callers in src/Service/WastedgeTicketService.cs.
// It talks JSON over HTTP to the stand-in server (stubs/WastedgeServer) and sends the credentials with every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WastedgeApi
{
    public class ApiCredentials
    {
        public ApiCredentials(string url, string company, string user, string password)
        {
            Url = url;
            Company = company;
            UserName = user;
            Password = password;
        }

        public string Url { get; }
        public string Company { get; }     // "<daily code>\<company name>"
        public string UserName { get; }
        public string Password { get; }
    }

    public class Api
    {
        private readonly ApiCredentials _credentials;
        private readonly string _baseUrl;

        public Api(ApiCredentials credentials)
        {
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _baseUrl = (credentials.Url ?? string.Empty).TrimEnd('/') + "/";
        }

        public Schema GetSchema()
        {
            var json = (JObject)Parse(Send("GET", "schema", null));
            var schema = new Schema();
            foreach (JToken entity in json["entities"])
                schema.Entities.Add((string)entity);
            return schema;
        }

        public EntitySchema GetEntitySchema(string path)
        {
            var json = (JObject)Parse(Send("GET", "schema/" + path.Trim('/'), null));
            return new EntitySchema((string)json["name"]);
        }

        public ApiQuery CreateQuery(EntitySchema entity)
        {
            return new ApiQuery(this, entity);
        }

        public ApiCreate CreateCreate(EntitySchema entity, RecordSet records)
        {
            return new ApiCreate(this, entity, records);
        }

        public ApiUpdate CreateUpdate(EntitySchema entity, RecordSet records)
        {
            return new ApiUpdate(this, entity, records);
        }

        public string ExecuteRaw(string action, string parameters, string method)
        {
            return ExecuteRaw(action, parameters, method, null);
        }

        public string ExecuteRaw(string action, string parameters, string method, string body)
        {
            string path = action.Trim('/');
            if (!string.IsNullOrEmpty(parameters))
                path += "?" + parameters;
            return Send(method, path, body);
        }

        internal static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JToken.ReadFrom(reader);
            }
        }

        // One HTTP call. 401 and 404 (and transport failures) stay WebExceptions;
        // an error reply carrying {"error": ..., "errors": [...]} becomes an ApiException.
        internal string Send(string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            request.ServicePoint.Expect100Continue = false;
            string login = _credentials.Company + ":" + _credentials.UserName + ":" + _credentials.Password;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login));
            if (body != null || method != "GET")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ReadText(response);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response
                && response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.NotFound)
            {
                string text;
                using (response)
                    text = ReadText(response);
                JObject error = null;
                try { error = Parse(text) as JObject; } catch (JsonException) { }
                if (error == null || error["error"] == null)
                    throw;
                throw new ApiException((string)error["error"], ReadErrors(error["errors"] as JArray));
            }
        }

        private static string ReadText(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static List<ApiRecordError> ReadErrors(JArray records)
        {
            var result = new List<ApiRecordError>();
            foreach (JToken record in records ?? new JArray())
            {
                var recordError = new ApiRecordError();
                foreach (JToken field in (JArray)record["errors"] ?? new JArray())
                    recordError.Errors.Add(new ApiFieldError((string)field["field"], (string)field["error"]));
                result.Add(recordError);
            }
            return result;
        }
    }

    public class Schema
    {
        public List<string> Entities { get; } = new List<string>();
    }

    public class EntitySchema
    {
        public EntitySchema(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum OutputFormat { JSON, XML }

    public enum QueryOrderDirection { Ascending, Descending }

    public class QueryOrder
    {
        public QueryOrder(string field) : this(field, QueryOrderDirection.Ascending) { }

        public QueryOrder(string field, QueryOrderDirection direction)
        {
            Field = field;
            Direction = direction;
        }

        public string Field { get; }
        public QueryOrderDirection Direction { get; }
    }

    public class ApiQuery
    {
        private readonly Api _api;

        internal ApiQuery(Api api, EntitySchema entity)
        {
            _api = api;
            Entity = entity;
        }

        public EntitySchema Entity { get; }
        public int Start { get; set; }      // first record, added to Offset
        public int Offset { get; set; }
        public int Count { get; set; }      // 0 = all
        public OutputFormat Output { get; set; } = OutputFormat.JSON;
        public string Query { get; set; }
        public string Display { get; set; }
        public List<string> Expand { get; } = new List<string>();
        public List<QueryOrder> Order { get; } = new List<QueryOrder>();

        public ResultSet ExecuteReader()
        {
            var order = new JArray();
            foreach (QueryOrder item in Order)
                order.Add(new JObject { ["field"] = item.Field, ["desc"] = item.Direction == QueryOrderDirection.Descending });
            var body = new JObject
            {
                ["query"] = Query,
                ["display"] = Display,
                ["expand"] = new JArray(Expand.ToArray()),
                ["order"] = order,
                ["start"] = Start,
                ["offset"] = Offset,
                ["count"] = Count,
                ["output"] = Output.ToString(),
            };
            var reply = (JObject)Api.Parse(_api.Send("POST", "query/" + Entity.Name, body.ToString(Formatting.None)));
            return new ResultSet((JArray)reply["records"], (bool)reply["hasMore"]);
        }
    }

    public class ResultSet
    {
        private readonly JArray _records;
        private int _index = -1;

        internal ResultSet(JArray records, bool hasMore)
        {
            _records = records;
            HasMore = hasMore;
        }

        public bool HasMore { get; }

        public bool Next()
        {
            if (_index < _records.Count)
                _index++;
            return _index < _records.Count;
        }

        // The value as JSON gives it (string, long, decimal, bool or null); a missing field reads as null.
        public object this[string name]
        {
            get
            {
                if (_index < 0 || _index >= _records.Count)
                    throw new InvalidOperationException("No current record: call Next() first.");
                JToken value = ((JObject)_records[_index]).GetValue(name, StringComparison.OrdinalIgnoreCase);
                if (value is JValue plain)
                    return plain.Value;
                return value?.ToString(Formatting.None);
            }
        }
    }

    public class Record
    {
        internal JObject Fields { get; } = new JObject();

        public void Add(string name, object value)
        {
            if (value is DateTime time)
                Fields[name] = time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            else
                Fields[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
    }

    public class RecordSet
    {
        internal List<Record> Records { get; } = new List<Record>();

        public int Count => Records.Count;

        public void Add(Record record)
        {
            Records.Add(record);
        }

        internal string ToJson()
        {
            var records = new JArray();
            foreach (Record record in Records)
                records.Add(record.Fields);
            return new JObject { ["records"] = records }.ToString(Formatting.None);
        }
    }

    public class StringCollection : List<string> { }

    public class ApiCreate
    {
        private readonly Api _api;
        private readonly EntitySchema _entity;
        private readonly RecordSet _records;

        internal ApiCreate(Api api, EntitySchema entity, RecordSet records)
        {
            _api = api;
            _entity = entity;
            _records = records;
        }

        protected virtual string Action => "create";

        // The server's reply for each record, in order (for tickets "id|ticket_number").
        public StringCollection Execute()
        {
            var result = new StringCollection();
            foreach (JToken item in Api.Parse(_api.Send("POST", Action + "/" + _entity.Name, _records.ToJson()))["results"])
                result.Add((string)item);
            return result;
        }
    }

    public class ApiUpdate : ApiCreate
    {
        internal ApiUpdate(Api api, EntitySchema entity, RecordSet records) : base(api, entity, records)
        {
        }

        protected override string Action => "update";
    }

    public class ApiFieldError
    {
        public ApiFieldError(string field, string error)
        {
            Field = field;
            Error = error;
        }

        public string Field { get; }
        public string Error { get; }
    }

    public class ApiRecordError
    {
        public List<ApiFieldError> Errors { get; } = new List<ApiFieldError>();
    }

    public class ApiException : Exception
    {
        public ApiException(string message, List<ApiRecordError> errors) : base(message)
        {
            Errors = errors ?? new List<ApiRecordError>();
        }

        public List<ApiRecordError> Errors { get; }
    }
}
