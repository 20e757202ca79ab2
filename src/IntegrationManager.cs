/*
 * Sends requests from the web application to JSON microservices over HTTP and returns each reply
 * as a WebApiResponse instead of a raw HTTP message. The public Get, Post, Put and Delete
 * overloads build the relative endpoint, by adding "/key" or a query string, and then hand it to
 * GetHttpResponse. GetHttpResponse creates a new HttpClient for each call, adds context headers
 * through SetRequestHeaderAndParameters, sends the request and maps the body. A reply that is not
 * a success passes through HandleNotSuccessResult, which tries several error body shapes in turn.
 * Header values come from HttpContext.Current, its session, AppBranchProperties and the HeaderData
 * property, so every call must run inside a web request.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Threading.Tasks;
using DALTATO.Exceptions;
using DALTATO.Integration.Dto;
using System.Collections.Generic;
using Models.Base.Resources;
using BLL.Base;
using System.Configuration;
using System.Net.Security;
using System.Linq;
using System.Web;
using DALTATOWeb.Helper;
using System.Threading;
using System.IO;
using NodaTime.TimeZones;

namespace DALTATO.Integration
{
    /// <summary>
    /// The overloads share the same flags. isSetRequestHeaderAndParameters adds the context headers
    /// and, for Post, Put and Delete, sends a prepared request message. isHandleNotSuccessResult
    /// parses error bodies. throwException rethrows errors instead of returning a failed response.
    /// clientTimeout falls back to 100 seconds. isGetPostManCollectionFile sends the call through
    /// PostmanCollectionGenerator.
    /// </summary>
    public class IntegrationManager : IIntegrationManager
    {
        /// <summary>
        /// These are keys into HttpContext.Current.Session. _userAccount and _password form the
        /// user:password pair. _userCodeSessionName and _menuCodeSessionName fill headers, and each
        /// header falls back to "0" when its entry is absent.
        /// </summary>
        private const string _password = "Password";
        private const string _userAccount = "UserAccount";
        private const string _userCodeSessionName = "UserCode";
        private const string _menuCodeSessionName = "CurrentMenuCode";
        /// <summary>
        /// When HeaderData is set, every request built afterwards on this instance also carries a
        /// RequestTypeCode header, until the property is changed or cleared.
        /// </summary>
        public HeaderData HeaderData { get; set; }
        /// <summary>
        /// Serializes input as the JSON body of a POST to module, resolved against microServiceUrl.
        /// Every other argument passes unchanged to GetHttpResponse.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Post<TInput, TOutput>(string microServiceUrl, string module, TInput input, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, TInput>(HttpMethod.Post, microServiceUrl, module, input,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// Header values come from headersDictionary instead of AppBranchProperties. Each entry
        /// other than Authorization is decrypted with EncryptionManager.Decrypt. When headers are
        /// set, the dictionary must hold an "Authorization" key, because it is read with the
        /// indexer; if the key is missing, the KeyNotFoundException lands in GetHttpResponse's
        /// outer catch.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> PostForChatHub<TInput, TOutput>(string microServiceUrl, string module, TInput input, Dictionary<string, string> headersDictionary, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, TInput>(HttpMethod.Post, microServiceUrl, module, input,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile, headersDictionary);
        }

        /// <summary>
        /// A null or empty keys dictionary posts to module as given. Otherwise the keys become a
        /// query string. Example: module "Orders/Search" with keys {id: 5, name: "a b"} becomes
        /// "Orders/Search?id=5&amp;name=a%20b".
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Post<TInput, TOutput>(string microServiceUrl, string module, TInput input, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            if (keys == null || !keys.Any())
            {
                return await GetHttpResponse<TOutput, TInput>(HttpMethod.Post, microServiceUrl, module, input,
                      isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
            }

            // A "?" is always inserted here, so module is expected to carry no query of its own.
            module += "?" + BuildQueryString(keys);
            return await GetHttpResponse<TOutput, TInput>(HttpMethod.Post, microServiceUrl, module, input,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// There is no body object: TInput is bool? and input is null, so the content serializes to
        /// the JSON literal null and the real parameters travel only in the query string.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Post<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            if (keys == null || !keys.Any())
            {
                return await GetHttpResponse<TOutput, bool?>(HttpMethod.Post, microServiceUrl, module, null,
                      isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
            }

            module += "?" + BuildQueryString(keys);
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Post, microServiceUrl, module, null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// The key's string form is appended as a path segment. Example: "Orders" with key 7 gives
        /// "Orders/7". A null key leaves "Orders/" with a trailing slash.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Put<TInput, TOutput>(string microServiceUrl, string module, TInput input, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, TInput>(HttpMethod.Put, microServiceUrl, module + "/" + key?.ToString(), input,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        public async Task<WebApiResponse<TOutput>> Put<TInput, TOutput>(string microServiceUrl, string module, TInput input, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, TInput>(HttpMethod.Put, microServiceUrl, module, input,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// Path building works as in the keyed Put. There is no body object, yet when headers are
        /// set the request message still carries the JSON content "null".
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Delete<TOutput>(string microServiceUrl, string module, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Delete, microServiceUrl, module + "/" + key?.ToString(), null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// Follows the same empty-keys rule as the keyed Post: null or empty keys send a DELETE to
        /// module with no query.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Delete<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            if (keys == null || !keys.Any())
            {
                return await GetHttpResponse<TOutput, bool?>(HttpMethod.Delete, microServiceUrl, module, null,
                      isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
            }

            module += "?" + BuildQueryString(keys);
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Delete, microServiceUrl, module, null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// GET to module plus "/" plus the key. A null key leaves a trailing slash.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Get, microServiceUrl, module + "/" + key?.ToString(), null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// Applies the same header rules as PostForChatHub. A GET is sent with GetAsync, though, so
        /// only the client's default headers reach the service, not the prepared message.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> GetForChatHub<TOutput>(string microServiceUrl, string module, object key, Dictionary<string, string> headersDictionary, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Get, microServiceUrl, module + "/" + key?.ToString(), null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile, headersDictionary);
        }

        /// <summary>
        /// GET to module as given. The content built for a GET is never sent.
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Get, microServiceUrl, module, null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        /// <summary>
        /// Null or empty keys send a GET to module unchanged. Otherwise the escaped query string is
        /// appended after "?".
        /// </summary>
        public async Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true)
        {
            if (keys == null || !keys.Any())
            {
                return await GetHttpResponse<TOutput, bool?>(HttpMethod.Get, microServiceUrl, module, null,
                     isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
            }

            module += "?" + BuildQueryString(keys);
            return await GetHttpResponse<TOutput, bool?>(HttpMethod.Get, microServiceUrl, module, null,
                isSetRequestHeaderAndParameters, isHandleNotSuccessResult, throwException, clientTimeout, isGetPostManCollectionFile);
        }

        private TimeZoneInfo GetTimeZoneInfo()
        {
            TimeZoneInfo clientTimeZone;
            try
            {
                string timeZoneId = string.Empty;
                var countryCode = ConfigurationManager.AppSettings["CountryCode"] ?? "EG";
                if (!string.IsNullOrEmpty(countryCode))
                {
                    timeZoneId = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones.First(x => x.Territory == countryCode).WindowsId;
                }

                clientTimeZone = string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (Exception ex)
            {
                throw new Exception("Get Time Zone Info", ex);
            }
            return clientTimeZone;
        }

        /// <summary>
        /// Each pair is escaped and written as key=value, and the pairs are joined by "&amp;" in
        /// the dictionary's enumeration order. A null value converts to an empty string, so {"x":
        /// null} yields "x=". A space becomes "%20".
        /// </summary>
        private static string BuildQueryString(Dictionary<string, object> keys)
        {
            return string.Join("&", keys.Select(x =>
                $"{Uri.EscapeDataString(x.Key ?? string.Empty)}={Uri.EscapeDataString(Convert.ToString(x.Value) ?? string.Empty)}"));
        }

        private DateTime GetClientDateTime(DateTime dateTime)
        {
            TimeZoneInfo clientTimeZone = GetTimeZoneInfo();
            return TimeZoneInfo.ConvertTime(dateTime, clientTimeZone);
        }

        /// <summary>
        /// Every public overload ends here. This method sends the request, copies the status into a
        /// WebApiResponse, then fills Response or Message from the body. Whether a failure comes
        /// back as a failed result or as an exception depends on throwException.
        /// </summary>
        private async Task<WebApiResponse<TOutput>> GetHttpResponse<TOutput, TInput>(HttpMethod verb, string microServiceUrl, string endPoint, TInput input, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true, Dictionary<string, string> headersDictionary = null)
        {
            // With isGetPostManCollectionFile the client's handler pipeline is
            // PostmanCollectionGenerator wrapping a new HttpClientHandler. The client is disposed
            // when the call ends, so default headers added to it never carry over into the next
            // call.
            PostmanCollectionGenerator postmanHandler = new PostmanCollectionGenerator(new HttpClientHandler(), "My API Collection");
            using (HttpClient client = isGetPostManCollectionFile ? new HttpClient(postmanHandler) : new HttpClient())
            {
                string credentials = null;
                try
                {
                    // HttpContext.Current must be non-null; otherwise this dereference throws and
                    // the outer catch handles it. With a session, the credentials come from the
                    // session account and password. Without one, they come from the incoming
                    // Authorization header.
                    if (HttpContext.Current.Session != null)
                    {
                        //For screen
                        var userAccount = HttpContext.Current.Session[_userAccount] != null ? HttpContext.Current.Session[_userAccount].ToString() : null;
                        var password = HttpContext.Current.Session[_password] != null ? HttpContext.Current.Session[_password].ToString() : null;
                        credentials = userAccount + ":" + password;
                        // The string is Base64 of user:password in UTF-8. Example: "u:p" encodes
                        // to "dTpw". A missing account or password leaves its side of the colon
                        // empty.
                        credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                    }
                    else if (HttpContext.Current.Request.Headers["Authorization"] != null) //For API
                    {
                        // The header is trimmed and its first six characters, the length of "Basic
                        // ", are cut off. Example: "Basic abc" becomes "abc".
                        credentials = HttpContext.Current.Request.Headers["Authorization"].Trim().Substring("Basic ".Length);
                    }

                    //Connect To micro
                    client.BaseAddress = new Uri(microServiceUrl);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    // This sends "Connection: close", so the connection is not kept alive after
                    // the reply.
                    client.DefaultRequestHeaders.ConnectionClose = true;
                    // With no clientTimeout, the timeout is 100 seconds. Once it passes, the
                    // request is cancelled and the outer catch handles the exception.
                    client.Timeout = clientTimeout ?? TimeSpan.FromSeconds(100);

                    if (microServiceUrl.ToLower().StartsWith("https"))
                    {
                        // ServicePointManager is static, so both settings apply to every later
                        // connection in the process, not just this client. The callback accepts a
                        // certificate only when validation reported no policy errors.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        ServicePointManager.ServerCertificateValidationCallback = (senderX, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    }

                    // When the flag is false, no context headers are added and the message stays
                    // null. That is why the Post, Put and Delete branches below then use the plain
                    // client methods.
                    var httpRequestMessage = isSetRequestHeaderAndParameters ? SetRequestHeaderAndParameters<TOutput, TInput>(verb, microServiceUrl, endPoint, client, credentials, headersDictionary) : null;
                    // The body is built for every verb. For Get and Delete the input is null, so
                    // it serializes to "null".
                    var jsonContent = new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json");
                    // GET always goes through GetAsync, so it carries only the client's default
                    // headers, without the UserCode header and with Culture taken from the user's
                    // language. Post, Put and Delete send the prepared message when headers are
                    // set. Any other verb throws, and the outer catch handles it.
                    var response = verb switch
                    {
                        _ when verb == HttpMethod.Get => await client.GetAsync(endPoint),
                        _ when verb == HttpMethod.Post => isSetRequestHeaderAndParameters ? await AssignHttpRequestMessageContent() : await client.PostAsync(endPoint, jsonContent),
                        _ when verb == HttpMethod.Put => isSetRequestHeaderAndParameters ? await AssignHttpRequestMessageContent() : await client.PutAsync(endPoint, jsonContent),
                        _ when verb == HttpMethod.Delete => isSetRequestHeaderAndParameters ? await AssignHttpRequestMessageContent() : await client.DeleteAsync(endPoint),
                        _ => throw new ArgumentOutOfRangeException(nameof(verb), verb, null)
                    };
                    // This local function attaches the JSON body to the prepared message and sends
                    // it. It runs only on branches where isSetRequestHeaderAndParameters made
                    // httpRequestMessage non-null.
                    async Task<HttpResponseMessage> AssignHttpRequestMessageContent()
                    {
                        httpRequestMessage.Content = jsonContent;
                        return await client.SendAsync(httpRequestMessage);
                    }

                    if (response == null)
                    {
                        return null;
                    }
                    // The body is read as text whatever the status, because both the success
                    // mapping and the error parsing below work on it.
                    var data = await response.Content.ReadAsStringAsync();
                    // IsSucceded and StatusCode start from the HTTP status. The body checks below
                    // may overwrite both.
                    WebApiResponse<TOutput> result = new WebApiResponse<TOutput>()
                    {
                        IsSucceded = response.IsSuccessStatusCode,
                        StatusCode = response.StatusCode
                    };
                    #region Set Exception
                    try
                    {
                        // The body text is searched for exception type names sent back by the
                        // service. The unauthorized marker is checked first, and it forces a 401
                        // with the resource message even when the HTTP status was a success.
                        if (data.Contains("DALTATO.Exceptions.UnAuthorizedException: UnAuthorizedAccess"))
                        {
                            result.IsSucceded = false;
                            result.StatusCode = HttpStatusCode.Unauthorized;
                            result.Message = ValidationMessageRes.MsgUnauthorizedAccess;
                        }
                        else if (data.Contains("DALTATO.Exceptions.CustomException"))
                        {
                            // The numeric Status of ErrorResponse is cast to HttpStatusCode, so
                            // 400 becomes BadRequest. Title becomes the message.
                            var errorResult = JsonConvert.DeserializeObject<ErrorResponse>(data);
                            result.IsSucceded = false;
                            result.StatusCode = (HttpStatusCode)errorResult.Status;
                            result.Message = errorResult.Title;

                        }
                        else
                        {
                            // Any other body is deserialized into TOutput, even for a reply that
                            // is not a success. An error body that does not fit TOutput throws
                            // into the catch below.
                            result.Response = JsonConvert.DeserializeObject<TOutput>(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure counts against the result only when the HTTP status was
                        // a success. Example: a 200 with body "OK" when TOutput is int gives
                        // IsSucceded false and the Json.NET error text as Message. For other
                        // statuses the message stays for HandleNotSuccessResult to fill.
                        if (response.IsSuccessStatusCode)
                        {
                            result.IsSucceded = false;
                            result.Message = ex.Message;
                        }
                    }
                    #endregion

                    // A success status returns here, even if the body checks above marked the
                    // result as failed.
                    if (response.IsSuccessStatusCode)
                    {
                        return result;
                    }

                    if (isHandleNotSuccessResult)
                    {
                        // When throwException is set this call may throw. The catch below then
                        // rethrows that exception to the caller.
                        return HandleNotSuccessResult(throwException, data, result);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Network errors, timeouts, a missing HttpContext and header errors all arrive
                    // here. They either propagate unchanged or become a failed response carrying
                    // only the exception message, with no StatusCode set.
                    if (throwException)
                    {
                        throw;
                    }
                    return new WebApiResponse<TOutput> { IsSucceded = false, Message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Tries three error body shapes in order, each failure falling through to the next. First
        /// come FluentValidation errors, then the Conflict resource or an ObjectResultResponse
        /// title, and last a Web API HttpError. The same result object is updated and returned.
        /// </summary>
        private static WebApiResponse<TOutput> HandleNotSuccessResult<TOutput>(bool throwException, string data,
            WebApiResponse<TOutput> result)
        {
            try
            {
                var fluentValidationResult = JsonConvert.DeserializeObject<FluentValidationResult>(data);
                // A body that deserializes to null, such as "null", leaves the result as the
                // status mapping set it.
                if (fluentValidationResult == null)
                {
                    return result;
                }

                // Each field's messages are joined with "<br/>", and then the fields are joined
                // the same way. Example: {Name: ["Required", "Too long"], Age: ["Invalid"]} gives
                // "Required<br/>Too long<br/>Invalid", and ErrorData maps Name to
                // "Required<br/>Too long". A body without Errors makes Select throw, which moves
                // on to the next shape.
                result.Message = string.Join("<br/>", fluentValidationResult.Errors.Select(x => string.Join("<br/>", x.Value)));
                result.ErrorData = fluentValidationResult.Errors.ToDictionary(x => x.Key, x => string.Join("<br/>", x.Value));
                return result;
            }
            catch (Exception)
            {
                try
                {
                    // A 409 always gets the resource message, whatever the body says.
                    if (result.StatusCode == HttpStatusCode.Conflict)
                    {
                        result.Message = ValidationMessageRes.ThisRecordIsrelatedtoAnotherData;
                    }
                    else
                    {
                        // If deserialization returns null, reading Title throws, and the HttpError
                        // attempt below runs instead.
                        var res = JsonConvert.DeserializeObject<ObjectResultResponse>(data);
                        result.Message = res.Title;
                    }
                    return result;
                }
                catch (Exception)
                {
                    // HttpError is a dictionary of body entries, and its Message reads the
                    // "Message" entry. If the body fails to parse, the empty HttpError created
                    // here stays, and it has no Message.
                    var error = new HttpError();
                    try
                    {
                        error = JsonConvert.DeserializeObject<HttpError>(data);
                    }
                    catch (Exception)
                    {
                    }
                    // A body without a "Message" entry leaves the result unchanged, with no
                    // exception even when throwException is set.
                    if (error?.Message == null)
                    {
                        return result;
                    }

                    // The thrown exception carries every HttpError entry in its Data. It reaches
                    // GetHttpResponse's outer catch, which rethrows it unchanged.
                    if (throwException)
                    {
                        var exception = new Exception(error.Message);
                        foreach (var pair in error.Where(item => !exception.Data.Contains(item.Key)))
                        {
                            exception.Data.Add(pair.Key, pair.Value);
                        }
                        throw exception;
                    }

                    result.Message = error.Message;
                    result.ErrorData = new Dictionary<string, string>();
                    // Every entry, including "Message" itself, is copied into ErrorData as a
                    // string.
                    foreach (var pair in error.Where(item => result.ErrorData.All(x => x.Key != item.Key)))
                    {
                        result.ErrorData.Add(pair.Key, Convert.ToString(pair.Value));
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Adds the same header set in two places. One is the client's DefaultRequestHeaders, which
        /// a GET uses. The other is the returned message, which Post, Put and Delete use. Values
        /// come from headersDictionary when it is given, and from AppBranchProperties otherwise, so
        /// a header change must be made in both blocks.
        /// </summary>
        private HttpRequestMessage SetRequestHeaderAndParameters<TOutput, TInput>(HttpMethod verb,
         string microServiceUrl, string endPoint, HttpClient client,string credentials, Dictionary<string, string> headersDictionary = null)
        {

            var request = HttpContext.Current.Request;
            // The remote_addr server variable is preferred, and UserHostAddress is used when it is
            // null.
            var clientIpAddress = request.ServerVariables["remote_addr"] ?? request.UserHostAddress;
            // A mobile browser sends "Mobile". Any other request sends the host name of the
            // machine running this code, not the client's.
            var clientWinUserName = request.Browser.IsMobileDevice ? "Mobile" : Dns.GetHostName();
            if (headersDictionary != null)
            {
                foreach (var keyValuePair in headersDictionary)
                {
                    // Authorization is skipped here. It is added further down, taken from the
                    // dictionary without decryption.
                    if (keyValuePair.Key.ToLower() != "Authorization".ToLower())
                    {
                        client.DefaultRequestHeaders.Add(keyValuePair.Key, EncryptionManager.Decrypt(keyValuePair.Value));
                    }
                }

            }
            else
            {
                client.DefaultRequestHeaders.Add("dbServer", AppBranchProperties.BranchServerName);
                client.DefaultRequestHeaders.Add("dbName", AppBranchProperties.BranchDatabaseName);
                client.DefaultRequestHeaders.Add("logDbName", AppBranchProperties.BranchLogDatabaseName);
                client.DefaultRequestHeaders.Add("Culture", AppBranchProperties.CurrentUser.Lang);
                client.DefaultRequestHeaders.Add("actionBy", AppBranchProperties.CurrentUserCode.ToString());
                client.DefaultRequestHeaders.Add("countryCode", AppBranchProperties.BranchCountryCode);
                // The flag is stored encrypted. An empty value sends "False". Otherwise it is
                // decrypted and parsed as a bool, and a decrypted value other than true or false
                // makes Convert.ToBoolean throw.
                client.DefaultRequestHeaders.Add("HasWhatsAppService", (!string.IsNullOrEmpty(AppBranchProperties.HasWhatsAppService) && Convert.ToBoolean(EncryptionManager.Decrypt(AppBranchProperties.HasWhatsAppService))).ToString());
                client.DefaultRequestHeaders.Add("ipAddress", clientIpAddress);
                client.DefaultRequestHeaders.Add("winUserName", clientWinUserName);
                // The header name is literally "_menuCodeSessionName". Its value is the session's
                // menu code, or "0" when there is no session or no entry.
                client.DefaultRequestHeaders.Add("_menuCodeSessionName", HttpContext.Current.Session?[_menuCodeSessionName]?.ToString() ?? "0");
                client.DefaultRequestHeaders.Add("AuditingDataEnabled", AppBranchProperties.AuditingDataEnabled);
                client.DefaultRequestHeaders.Add("BranchId", AppBranchProperties.SelectedBranch.BranchId.GetValueOrDefault().ToString());
                client.DefaultRequestHeaders.Add("ClientCode", AppBranchProperties.SelectedBranch.ClientCode.ToString());
                client.DefaultRequestHeaders.Add("IsSendMail", AppBranchProperties.IsSendMail.ToString());
                client.DefaultRequestHeaders.Add("IsGeneralPassword", AppBranchProperties.IsGeneralPassword.ToString());

            }
            if (HeaderData != null)
            {
                client.DefaultRequestHeaders.Add("RequestTypeCode", HeaderData.RequestTypeCode.ToString());
            }

            if (headersDictionary != null)
            {
                // The Authorization value is sent exactly as the caller supplied it, unlike the
                // other dictionary entries, which are decrypted.
                client.DefaultRequestHeaders.Add("Authorization", headersDictionary["Authorization"]);
            }
            else if (!string.IsNullOrEmpty(AppBranchProperties.Token))
            {
                // An empty token means no Authorization header is sent at all.
                client.DefaultRequestHeaders.Add("Authorization", AppBranchProperties.Token);
            }

            //Other headers
            var httpRequestMessage = new HttpRequestMessage(verb, endPoint);
            httpRequestMessage.Headers.Add("ipAddress", clientIpAddress);
            httpRequestMessage.Headers.Add("winUserName", clientWinUserName);
            // The UserCode header is added only to the message, never to the client defaults, so a
            // GET does not carry it.
            httpRequestMessage.Headers.Add(_userCodeSessionName, HttpContext.Current.Session?[_userCodeSessionName]?.ToString() ?? "0");
            if (headersDictionary != null)
            {
                foreach (var keyValuePair in headersDictionary)
                {
                    if (keyValuePair.Key.ToLower() != "Authorization".ToLower())
                    {
                        httpRequestMessage.Headers.Add(keyValuePair.Key, EncryptionManager.Decrypt(keyValuePair.Value));
                    }
                }
            }
            else
            {
                httpRequestMessage.Headers.Add("dbServer", AppBranchProperties.BranchServerName);
                httpRequestMessage.Headers.Add("dbName", AppBranchProperties.BranchDatabaseName);
                httpRequestMessage.Headers.Add("logDbName", AppBranchProperties.BranchLogDatabaseName);
                // Culture here comes from the current thread culture, while the client default
                // above uses CurrentUser.Lang. A GET and the other verbs can therefore send
                // different Culture values.
                httpRequestMessage.Headers.Add("Culture", Thread.CurrentThread.CurrentCulture.Name);
                httpRequestMessage.Headers.Add("actionBy", AppBranchProperties.CurrentUserCode.ToString());
                httpRequestMessage.Headers.Add("countryCode", AppBranchProperties.BranchCountryCode);
                httpRequestMessage.Headers.Add("HasWhatsAppService", (!string.IsNullOrEmpty(AppBranchProperties.HasWhatsAppService) && Convert.ToBoolean(EncryptionManager.Decrypt(AppBranchProperties.HasWhatsAppService))).ToString());
                httpRequestMessage.Headers.Add("_menuCodeSessionName", HttpContext.Current.Session?[_menuCodeSessionName]?.ToString() ?? "0");
                httpRequestMessage.Headers.Add("AuditingDataEnabled", AppBranchProperties.AuditingDataEnabled);
                httpRequestMessage.Headers.Add("BranchId", AppBranchProperties.SelectedBranch.BranchId.GetValueOrDefault().ToString());
                httpRequestMessage.Headers.Add("ClientCode", AppBranchProperties.SelectedBranch.ClientCode.ToString());
                httpRequestMessage.Headers.Add("IsSendMail", AppBranchProperties.IsSendMail.ToString());
                httpRequestMessage.Headers.Add("IsGeneralPassword", AppBranchProperties.IsGeneralPassword.ToString());

            }
            if (HeaderData != null)
            {
                // RequestTypeCode is added to the message as well as to the client defaults, so
                // the header is present whichever way the request is sent.
                httpRequestMessage.Headers.Add("RequestTypeCode", HeaderData.RequestTypeCode.ToString());
            }

            if (headersDictionary != null)
            {
                httpRequestMessage.Headers.Add("Authorization", headersDictionary["Authorization"]);
            }
            else if (!string.IsNullOrEmpty(AppBranchProperties.Token))
            {
                httpRequestMessage.Headers.Add("Authorization", AppBranchProperties.Token);
            }
            return httpRequestMessage;
        }

        private static void CreateErrorFileAndWritErro(Exception ex)
        {
            string filename = "\\Error" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + filename))
            {
                StreamWriter sw = File.CreateText(AppDomain.CurrentDomain.BaseDirectory + filename);
                sw.Write("\r\n" + ex + DateTime.Now + "\r\n");
                sw.Close();
            }
            else
            {
                StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + filename, true);
                sw.Write("\r\n" + ex + DateTime.Now + "\r\n");
                sw.Close();
            }
        }

        private static void CreateErrorFileAndWritErro(string ex)
        {
            string filename = "\\Error" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + filename))
            {
                StreamWriter sw = File.CreateText(AppDomain.CurrentDomain.BaseDirectory + filename);
                sw.Write("\r\n" + ex + DateTime.Now + "\r\n");
                sw.Close();
            }
            else
            {
                StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + filename, true);
                sw.Write("\r\n" + ex + DateTime.Now + "\r\n");
                sw.Close();
            }
        }
    }
}
