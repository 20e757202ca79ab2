// Stand-in for the back-end microservices that IntegrationManager calls: they can't be had here.
// Keeps JSON objects in memory per module path and answers as the services do, errors included.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microservices
{
    public class MicroservicesStandIn
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly Dictionary<string, List<JObject>> _modules = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, int> _lastIds = new Dictionary<string, int>();

        public MicroservicesStandIn(string prefix, string token)
        {
            _listener.Prefixes.Add(prefix);
            _token = token;
        }

        public static void Main(string[] args)
        {
            new MicroservicesStandIn(args[0], args[1]).Start();
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception ex)
                    {
                        Reply(context, 500, ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.Headers["Authorization"] != _token)
            {
                Reply(context, 401, "DALTATO.Exceptions.UnAuthorizedException: UnAuthorizedAccess");
                return;
            }
            var path = request.Url.AbsolutePath.Trim('/');
            int? id = null;
            var slash = path.LastIndexOf('/');
            if (slash > 0 && int.TryParse(path.Substring(slash + 1), out var number))
            {
                id = number;
                path = path.Substring(0, slash);
            }
            if (!_modules.TryGetValue(path, out var items))
            {
                _modules[path] = items = new List<JObject>();
            }
            var query = request.QueryString.AllKeys.Where(k => k != null).ToDictionary(k => k, k => request.QueryString[k]);
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var input = JsonConvert.DeserializeObject(body) as JObject ?? new JObject();
            if (id == null && request.HttpMethod == "PUT")
            {
                id = (int?)input["Id"] ?? 0;
            }
            var found = id != null ? items.Where(i => (int)i["Id"] == id).ToList()
                : items.Where(i => query.All(q => Text(i[q.Key]) == q.Value)).ToList();
            if (request.HttpMethod != "POST" && found.Count == 0 && (id != null || query.Count > 0))
            {
                Reply(context, 404, new JObject
                {
                    ["type"] = "DALTATO.Exceptions.CustomException",
                    ["title"] = $"No {path} found for {(id != null ? "Id " + id : string.Join(", ", query))}.",
                    ["status"] = 404
                });
                return;
            }
            switch (request.HttpMethod)
            {
                case "GET":
                    Reply(context, 200, id != null ? (JToken)found[0] : new JArray(found));
                    return;
                case "POST":
                case "PUT":
                    foreach (var pair in query)
                    {
                        input[pair.Key] = pair.Value;
                    }
                    var empty = input.Properties().Where(p => p.Value.Type == JTokenType.Null || Text(p.Value) == "").Select(p => p.Name).ToList();
                    if (empty.Count > 0)
                    {
                        Reply(context, 400, new JObject
                        {
                            ["title"] = "One or more validation errors occurred.",
                            ["status"] = 400,
                            ["errors"] = new JObject(empty.Select(f => new JProperty(f, new JArray($"'{f}' must not be empty."))))
                        });
                        return;
                    }
                    if (request.HttpMethod == "POST")
                    {
                        _lastIds.TryGetValue(path, out var last);
                        input["Id"] = _lastIds[path] = last + 1;
                        items.Add(input);
                    }
                    else
                    {
                        input["Id"] = id;
                        items[items.IndexOf(found[0])] = input;
                    }
                    Reply(context, 200, input);
                    return;
                case "DELETE":
                    if (found.Any(IsReferenced))
                    {
                        Reply(context, 409, new JObject { ["title"] = "Conflict", ["status"] = 409 });
                        return;
                    }
                    items.RemoveAll(found.Contains);
                    Reply(context, 200, id != null ? (JToken)true : found.Count);
                    return;
            }
        }

        private bool IsReferenced(JObject item)
        {
            return _modules.Values.SelectMany(i => i).Any(other => other != item && other.Properties()
                .Any(p => p.Name != "Id" && p.Name.EndsWith("Id") && Text(p.Value) == Text(item["Id"])));
        }

        private static string Text(JToken token)
        {
            return Convert.ToString((token as JValue)?.Value, CultureInfo.InvariantCulture);
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = body is string ? "text/plain" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
