/*
 * Sits in an HttpClient handler chain and records each outgoing request, with its method, URL,
 * request and content headers and any body, as an item of a Postman v2.1 collection, then passes
 * the request on. Save keeps one item per method and URL: it reads the whole file, replaces a
 * match or appends, and writes it back under a lock. The record is written before the inner
 * handler sends, so a request that then fails is still in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DALTATOWeb.Helper
{
    /// <summary>Records each request that passes through it as an item of a Postman collection (v2.1)
    /// kept in "&lt;collectionName&gt;.postman_collection.json" in the application's base directory.</summary>
    public class PostmanCollectionGenerator : DelegatingHandler
    {
        /// <summary>
        /// Static so that every instance in the process takes turns at the read-modify-write of the
        /// file; it does not order writers in other processes.
        /// </summary>
        private static readonly object FileLock = new object();
        private readonly string _collectionName;

        public PostmanCollectionGenerator(HttpMessageHandler innerHandler, string collectionName) : base(innerHandler)
        {
            _collectionName = collectionName;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Content headers such as Content-Type live on the content, not the request, so both
            // sets are joined; a header with several values becomes one comma-separated value.
            var headers = request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                .Select(h => new JObject { ["key"] = h.Key, ["value"] = string.Join(", ", h.Value) });
            var item = new JObject
            {
                ["name"] = request.Method + " " + request.RequestUri.AbsolutePath,
                ["request"] = new JObject
                {
                    ["method"] = request.Method.Method,
                    ["header"] = new JArray(headers),
                    ["url"] = request.RequestUri.AbsoluteUri
                }
            };
            if (request.Content != null)
            {
                item["request"]["body"] = new JObject
                {
                    ["mode"] = "raw",
                    ["raw"] = await request.Content.ReadAsStringAsync(),
                    ["options"] = new JObject { ["raw"] = new JObject { ["language"] = "json" } }
                };
            }
            Save(item);
            return await base.SendAsync(request, cancellationToken);
        }

        private void Save(JObject item)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _collectionName + ".postman_collection.json");
            lock (FileLock)
            {
                var collection = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject
                {
                    ["info"] = new JObject
                    {
                        ["name"] = _collectionName,
                        ["schema"] = "https://schema.getpostman.com/json/collection/v2.1.0/collection.json"
                    },
                    ["item"] = new JArray()
                };
                var items = (JArray)collection["item"];
                // Matched on method and whole URL, query included. Two GETs of .../postman/1 leave
                // one item holding the later request, while GET .../postman and GET .../postman/1
                // stay separate.
                var same = items.FirstOrDefault(i => (string)i["request"]["method"] == (string)item["request"]["method"]
                                                     && (string)i["request"]["url"] == (string)item["request"]["url"]);
                if (same != null)
                {
                    same.Replace(item);
                }
                else
                {
                    items.Add(item);
                }
                File.WriteAllText(path, collection.ToString(Formatting.Indented));
            }
        }
    }
}
