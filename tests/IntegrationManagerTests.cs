/*
 * xUnit tests drive IntegrationManager against MicroservicesStandIn over real HTTP from inside an
 * ASP.NET application domain. In the test runner's domain each test only creates the host once
 * and, through InWebApp, has WebApp rerun the same method by name. In the hosted domain, the
 * static fields start the service and the constructor fills the session and branch context a
 * sign-in would. Answers are checked through WebApiResponse, and what each call sent is read back
 * from the Postman collection file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using BLL.Base;
using DALTATO.Integration;
using DALTATO.Integration.Dto;
using Microservices;
using Models.Base.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string City { get; set; }
}

/// <summary>
/// CustomerId ends in Id, so MicroservicesStandIn treats a stored order as a reference to the
/// customer whose Id it holds; ErrorAnswersBecomeMessages relies on this for its 409.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Item { get; set; }
}

/// <summary>The web host's part: an ASP.NET application (bin/site, with web.config and bin/) that runs each test.</summary>
public class WebApp : MarshalByRefObject
{
    /// <summary>
    /// Runs inside the hosted domain, called through a remoting proxy from the runner's domain. It
    /// finds the public test method by name, calls it on a new instance and blocks until its task
    /// ends.
    /// </summary>
    public void Run(string test)
    {
        // With no context, the test's awaits resume on thread-pool threads instead of waiting for
        // this thread, which is blocked in GetResult.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            ((Task)typeof(IntegrationManagerTests).GetMethod(test).Invoke(new IntegrationManagerTests(), null)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new Exception(ex.ToString()); // xunit's exceptions don't cross application domains
        }
    }

    /// <summary>
    /// A null lease keeps the proxy alive for the domain's lifetime; otherwise it can expire
    /// between tests and later Run calls fail.
    /// </summary>
    public override object InitializeLifetimeService() => null;
}

public class IntegrationManagerTests
{
    /// <summary>
    /// Given to the service as the only Authorization value it accepts, and put in
    /// AppBranchProperties.Token, which the tests expect to go out as that header.
    /// </summary>
    private const string Token = "token-of-the-signed-in-user";
    /// <summary>
    /// Only the hosted domain starts the service; in the runner's domain Url stays null and no test
    /// body runs there.
    /// </summary>
    private static readonly string Url = HostingEnvironment.IsHosted ? StartMicroservices() : null;
    /// <summary>
    /// Created once, in the runner's domain only. Trimming the slash makes GetDirectoryName give
    /// the parent of the base directory rather than the base directory itself.
    /// </summary>
    private static readonly WebApp Site = HostingEnvironment.IsHosted ? null
        : (WebApp)ApplicationHost.CreateApplicationHost(typeof(WebApp), "/", Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')));
    /// <summary>
    /// Read in the hosted domain, where PostmanCollectionGenerator writes to the same base
    /// directory; the file lasts across tests and runs.
    /// </summary>
    private static readonly string CollectionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "My API Collection.postman_collection.json");
    private readonly IntegrationManager _manager = new IntegrationManager();
    private readonly HttpContext _context;

    public IntegrationManagerTests()
    {
        if (!HostingEnvironment.IsHosted)
        {
            return;
        }
        // A signed-in user's request, with the branch context that sign-in fills.
        _context = new HttpContext(new SimpleWorkerRequest("Customers", "", new StringWriter()));
        SessionStateUtility.AddHttpSessionStateToContext(_context, new HttpSessionStateContainer("session", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        _context.Session["UserAccount"] = "admin";
        _context.Session["Password"] = "secret";
        // These values are what the header test checks: user code 7 comes back as actionBy and
        // UserCode, and menu code 12 as _menuCodeSessionName.
        _context.Session["UserCode"] = 7;
        _context.Session["CurrentMenuCode"] = 12;
        _context.Request.Browser = new HttpBrowserCapabilities { Capabilities = new Hashtable { ["ismobiledevice"] = "false" } };
        AppBranchProperties.BranchServerName = "db-server";
        AppBranchProperties.BranchDatabaseName = "Branch1";
        AppBranchProperties.BranchLogDatabaseName = "Branch1Log";
        AppBranchProperties.CurrentUser = new AppUser { Lang = "en" };
        AppBranchProperties.CurrentUserCode = 7;
        AppBranchProperties.BranchCountryCode = "EG";
        AppBranchProperties.AuditingDataEnabled = "true";
        // BranchId 3 and ClientCode 40 are expected back as header text "3" and "40";
        // HasWhatsAppService is never set and is expected as "False".
        AppBranchProperties.SelectedBranch = new AppBranch { BranchId = 3, ClientCode = 40 };
        AppBranchProperties.IsSendMail = true;
        AppBranchProperties.Token = Token;
    }

    /// <summary>The manager, called in the user's request: as ASP.NET does, the request's context is current
    /// again where the page's code goes on after an await.</summary>
    private IntegrationManager Manager
    {
        // Every call site reads this property afresh, so the context is set on whichever thread
        // the test resumed on after its last await.
        get
        {
            HttpContext.Current = _context;
            return _manager;
        }
    }

    /// <summary>Outside the web application, hands the test to it.</summary>
    private static bool InWebApp([CallerMemberName] string test = null)
    {
        if (!HostingEnvironment.IsHosted)
        {
            Site.Run(test);
        }
        return !HostingEnvironment.IsHosted;
    }

    private static string StartMicroservices()
    {
        // Binding port 0 gets a free loopback port from the OS; the listener is stopped so
        // HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/";
        listener.Stop();
        new MicroservicesStandIn(url, Token).Start();
        return url;
    }

    /// <summary>
    /// Finds the recorded item by method and exact URL, query included, and gives its headers by
    /// name, or null if the call was not recorded. Since Save keeps one item per method and URL,
    /// these are the latest such call's headers.
    /// </summary>
    private static Dictionary<string, string> SentHeaders(string method, string pathAndQuery)
    {
        var item = JObject.Parse(File.ReadAllText(CollectionFile))["item"]
            .SingleOrDefault(i => (string)i["request"]["method"] == method && (string)i["request"]["url"] == Url + pathAndQuery);
        return item?["request"]["header"].ToDictionary(h => (string)h["key"], h => (string)h["value"]);
    }

    private async Task<Customer> PostCustomer(string module, string name, string city = "Cairo")
    {
        return (await Manager.Post<Customer, Customer>(Url, module, new Customer { Name = name, City = city })).Response;
    }

    [Fact]
    public async Task Create()
    {
        if (InWebApp())
        {
            return;
        }
        var created = await Manager.Post<Customer, Customer>(Url, "create", new Customer { Name = "Ali", City = "Cairo" });
        Assert.True(created.IsSucceded);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // Ids count from 1 per module path, which is why each test uses its own module.
        Assert.Equal(1, created.Response.Id);
        Assert.Equal("Ali", created.Response.Name);

        var withKeys = await Manager.Post<Customer, Customer>(Url, "create", new Customer { Name = "Mona" }, new Dictionary<string, object> { ["City"] = "Giza" });
        Assert.Equal(2, withKeys.Response.Id);
        Assert.Equal("Giza", withKeys.Response.City);

        var keysOnly = await Manager.Post<Customer>(Url, "create", new Dictionary<string, object> { ["Name"] = "Omar", ["City"] = "Aswan" });
        Assert.Equal("Omar", keysOnly.Response.Name);
        Assert.Equal(3, keysOnly.Response.Id);
    }

    [Fact]
    public async Task Read()
    {
        if (InWebApp())
        {
            return;
        }
        var ali = await PostCustomer("read", "Ali");
        // A name with '&' and a city with a space check that keys are escaped in the query; an
        // unescaped '&' would split the value.
        await PostCustomer("read", "Tom & Jerry", "New Cairo");

        var one = await Manager.Get<Customer>(Url, "read", ali.Id);
        Assert.Equal("Ali", one.Response.Name);
        var all = await Manager.Get<List<Customer>>(Url, "read");
        Assert.Equal(new[] { "Ali", "Tom & Jerry" }, all.Response.Select(c => c.Name));
        var found = await Manager.Get<List<Customer>>(Url, "read", new Dictionary<string, object> { ["Name"] = "Tom & Jerry", ["City"] = "New Cairo" });
        Assert.Equal("Tom & Jerry", Assert.Single(found.Response).Name);
    }

    [Fact]
    public async Task Update()
    {
        if (InWebApp())
        {
            return;
        }
        var ali = await PostCustomer("update", "Ali");
        var updated = await Manager.Put<Customer, Customer>(Url, "update", new Customer { Name = "Ali Hassan", City = "Luxor" }, ali.Id);
        Assert.True(updated.IsSucceded);
        Assert.Equal("Luxor", (await Manager.Get<Customer>(Url, "update", ali.Id)).Response.City);

        var byBody = await Manager.Put<Customer, Customer>(Url, "update", new Customer { Id = ali.Id, Name = "Ali", City = "Suez" });
        Assert.Equal("Suez", byBody.Response.City);
    }

    [Fact]
    public async Task Delete()
    {
        if (InWebApp())
        {
            return;
        }
        var ali = await PostCustomer("delete", "Ali");
        await PostCustomer("delete", "Mona", "Giza");
        await PostCustomer("delete", "Omar", "Giza");

        Assert.True((await Manager.Delete<bool>(Url, "delete", ali.Id)).Response);
        Assert.Equal(2, (await Manager.Delete<int>(Url, "delete", new Dictionary<string, object> { ["City"] = "Giza" })).Response);
        Assert.Empty((await Manager.Get<List<Customer>>(Url, "delete")).Response);
    }

    [Fact]
    public async Task ChatHubHeadersGoOutDecrypted()
    {
        if (InWebApp())
        {
            return;
        }
        // Encrypt writes the format EncryptionManager.Decrypt reads, so the hosted application's
        // EncryptionKey setting must hold the same text Encrypt hashes. Authorization goes
        // unencrypted.
        var headers = new Dictionary<string, string> { ["dbName"] = Encrypt("ChatDb"), ["Culture"] = Encrypt("ar"), ["Authorization"] = Token };
        var posted = await Manager.PostForChatHub<Customer, Customer>(Url, "chat", new Customer { Name = "Hello", City = "Cairo" }, headers);
        Assert.True(posted.IsSucceded);
        var got = await Manager.GetForChatHub<Customer>(Url, "chat", posted.Response.Id, headers);
        Assert.Equal("Hello", got.Response.Name);

        foreach (var sent in new[] { SentHeaders("POST", "chat"), SentHeaders("GET", "chat/" + posted.Response.Id) })
        {
            Assert.Equal("ChatDb", sent["dbName"]);
            Assert.Equal("ar", sent["Culture"]);
            Assert.False(sent.ContainsKey("dbServer"));
        }
    }

    [Fact]
    public async Task BranchContextGoesOutAsHeaders()
    {
        if (InWebApp())
        {
            return;
        }
        _manager.HeaderData = new HeaderData { RequestTypeCode = 5 };
        await PostCustomer("branch", "Ali");
        await Manager.Get<Customer>(Url, "branch", 1);
        foreach (var sent in new[] { SentHeaders("POST", "branch"), SentHeaders("GET", "branch/1") })
        {
            Assert.Equal("db-server", sent["dbServer"]);
            Assert.Equal("Branch1", sent["dbName"]);
            Assert.Equal("Branch1Log", sent["logDbName"]);
            Assert.Equal("7", sent["actionBy"]);
            Assert.Equal("EG", sent["countryCode"]);
            Assert.Equal("False", sent["HasWhatsAppService"]);
            Assert.Equal(Dns.GetHostName(), sent["winUserName"]);
            Assert.Equal("12", sent["_menuCodeSessionName"]);
            Assert.Equal("3", sent["BranchId"]);
            Assert.Equal("40", sent["ClientCode"]);
            Assert.Equal("True", sent["IsSendMail"]);
            Assert.Equal("False", sent["IsGeneralPassword"]);
            Assert.Equal("5", sent["RequestTypeCode"]);
            Assert.Equal(Token, sent["Authorization"]);
        }
        Assert.Equal("7", SentHeaders("POST", "branch")["UserCode"]);
        Assert.Equal("en", SentHeaders("GET", "branch/1")["Culture"]);

        // With the branch headers off, no Authorization goes out, so the service answers 401 and
        // the record holds only Accept and Connection, in that order.
        var bare = await Manager.Get<Customer>(Url, "branch", 2, isSetRequestHeaderAndParameters: false);
        Assert.Equal(HttpStatusCode.Unauthorized, bare.StatusCode);
        Assert.Equal(new[] { "Accept", "Connection" }, SentHeaders("GET", "branch/2").Keys);
    }

    [Fact]
    public async Task ErrorAnswersBecomeMessages()
    {
        if (InWebApp())
        {
            return;
        }
        // Both "" and null count as empty. The messages are expected joined with <br/> in field
        // order, and ErrorData keeps each field's own text.
        var invalid = await Manager.Post<Customer, Customer>(Url, "errors", new Customer { Name = "", City = null });
        Assert.False(invalid.IsSucceded);
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Equal("'Name' must not be empty.<br/>'City' must not be empty.", invalid.Message);
        Assert.Equal("'City' must not be empty.", invalid.ErrorData["City"]);

        var missing = await Manager.Get<Customer>(Url, "errors", 99);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("No api/errors found for Id 99.", missing.Message);

        // Restored right after the check, since AppBranchProperties is static and later tests in
        // this domain send it.
        AppBranchProperties.Token = "expired";
        var unauthorized = await Manager.Get<List<Customer>>(Url, "errors");
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Equal(ValidationMessageRes.MsgUnauthorizedAccess, unauthorized.Message);
        AppBranchProperties.Token = Token;

        var customer = await PostCustomer("errors", "Ali");
        // This order's CustomerId makes the customer referenced, so deleting it gets 409, expected
        // as the resource text about related data.
        await Manager.Post<Order, Order>(Url, "orders", new Order { CustomerId = customer.Id, Item = "Tea" });
        var conflict = await Manager.Delete<bool>(Url, "errors", customer.Id);
        Assert.False(conflict.IsSucceded);
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Equal(ValidationMessageRes.ThisRecordIsrelatedtoAnotherData, conflict.Message);

        // An unreadable URL is expected to come back as a failed response carrying the exception
        // message, and to throw only when throwException is true.
        var badUrl = await Manager.Get<Customer>("not a url", "errors", 1);
        Assert.False(badUrl.IsSucceded);
        Assert.StartsWith("Invalid URI", badUrl.Message);
        await Assert.ThrowsAsync<UriFormatException>(() => Manager.Get<Customer>("not a url", "errors", 1, throwException: true));
    }

    [Fact]
    public async Task EachCallIsRecordedInThePostmanCollection()
    {
        if (InWebApp())
        {
            return;
        }
        await PostCustomer("postman", "Ali");
        await Manager.Get<Customer>(Url, "postman", 1);
        await Manager.Get<Customer>(Url, "postman", 1);
        await Manager.Get<List<Customer>>(Url, "postman", isGetPostManCollectionFile: false);

        // Filtered by URL, since the file holds calls from every test and earlier runs.
        var items = JObject.Parse(File.ReadAllText(CollectionFile))["item"].Where(i => ((string)i["request"]["url"]).StartsWith(Url + "postman")).ToList();
        // The second identical GET replaced the first, and the GET with isGetPostManCollectionFile
        // false was not recorded, so only these two items remain.
        Assert.Equal(new[] { "POST " + Url + "postman", "GET " + Url + "postman/1" }, items.Select(i => i["request"]["method"] + " " + i["request"]["url"]));
        Assert.Equal("{\"Id\":0,\"Name\":\"Ali\",\"City\":\"Cairo\"}", (string)items[0]["request"]["body"]["raw"]);
    }

    /// <summary>
    /// Matches the layout EncryptionManager.Decrypt reads: Aes's default CBC with PKCS7 and a fresh
    /// random IV, the IV written ahead of the cipher text, then Base64. The key is the SHA-256 of a
    /// fixed text.
    /// </summary>
    private static string Encrypt(string value)
    {
        using (var aes = Aes.Create())
        using (var sha = SHA256.Create())
        {
            aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("test key of the chat hub's headers"));
            var cipher = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(value), 0, Encoding.UTF8.GetByteCount(value));
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }
    }
}
