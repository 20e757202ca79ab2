// Example: IntegrationManager called from a signed-in user's request.
// Usage: mono Example.exe <microservice URL> <token>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using BLL.Base;
using DALTATO.Integration;
using DALTATO.Integration.Dto;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// Serialized as each call's JSON body and read back from the answer. A new customer goes out
    /// with Id 0, and the Id returned by Post is the key the later calls use.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Needs two arguments, the microservice base URL and the token, and fails with
        /// IndexOutOfRangeException if either is missing. Each call blocks until its answer, so
        /// they run strictly in this order.
        /// </summary>
        public static void Main(string[] args)
        {
            var url = args[0];
            // The web host's part: a signed-in user's request, and the branch context that sign-in fills.
            var context = new HttpContext(new HttpRequest("", "http://localhost/Customers", ""), new HttpResponse(new StringWriter()));
            // Session state must be attached before the Session lines below, which would otherwise
            // meet a null session.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("session", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            context.Session["UserAccount"] = "admin";
            context.Session["Password"] = "secret";
            context.Session["UserCode"] = 1;
            context.Session["CurrentMenuCode"] = 10;
            context.Request.Browser = new HttpBrowserCapabilities { Capabilities = new Hashtable { ["ismobiledevice"] = "false" } };
            // Made current only once the session and browser are filled, so code that reads
            // HttpContext.Current sees the whole signed-in request.
            HttpContext.Current = context;
            AppBranchProperties.BranchServerName = "localhost";
            AppBranchProperties.BranchDatabaseName = "Branch1";
            AppBranchProperties.BranchLogDatabaseName = "Branch1Log";
            AppBranchProperties.CurrentUser = new AppUser { Lang = "en" };
            AppBranchProperties.CurrentUserCode = 1;
            AppBranchProperties.BranchCountryCode = "EG";
            AppBranchProperties.AuditingDataEnabled = "false";
            AppBranchProperties.SelectedBranch = new AppBranch { BranchId = 1, ClientCode = 100 };
            AppBranchProperties.Token = args[1];

            IIntegrationManager manager = new IntegrationManager();
            // Print hands back the created customer, whose Id keys the Get, Put and Delete below.
            var ali = Print("Post", manager.Post<Customer, Customer>(url, "customers", new Customer { Name = "Ali", City = "Cairo" }));
            Print("Post", manager.Post<Customer, Customer>(url, "customers", new Customer { Name = "Mona", City = "Giza" }));
            Print("Get by key", manager.Get<Customer>(url, "customers", ali.Id));
            Print("Get with a query key", manager.Get<List<Customer>>(url, "customers", new Dictionary<string, object> { ["City"] = "Giza" }));
            Print("Put", manager.Put<Customer, Customer>(url, "customers", new Customer { Name = "Ali", City = "Alexandria" }, ali.Id));
            Print("Delete", manager.Delete<bool>(url, "customers", ali.Id));
            // The tests expect an empty Name to come back as a failed answer with status 400.
            // Print prints it rather than throwing, since the status is not 0.
            Print("Post with an empty field", manager.Post<Customer, Customer>(url, "customers", new Customer { Name = "", City = "Aswan" }));
            Console.WriteLine("Postman collection: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "My API Collection.postman_collection.json"));
        }

        private static T Print<T>(string call, Task<WebApiResponse<T>> task)
        {
            var response = task.GetAwaiter().GetResult();
            // 0 is the default of HttpStatusCode and no HTTP status, so Print takes it as a call
            // that got no answer and stops the run with the message.
            if (response.StatusCode == 0)
            {
                throw new InvalidOperationException(call + ": no answer from the microservice: " + response.Message);
            }
            Console.WriteLine($"{call}: IsSucceded={response.IsSucceded} StatusCode={response.StatusCode} Message={response.Message} Response={JsonConvert.SerializeObject(response.Response)}");
            return response.Response;
        }
    }
}
