/*
 * Registers the routes of WebApiConfig on a new HttpConfiguration and calls both CheckHealth
 * actions in memory through HttpServer.
 */
using System.Net.Http;
using System.Web.Http;
using MAGNEFLEX.Lib;
using Xunit;

namespace MAGNEFLEX.Tests.Web
{
    public class WebApiConfigTests
    {
        [Fact]
        public void RegisterRoutesCheckHealthToBothActions()
        {
            var lConfig = new HttpConfiguration();
            WebApiConfig.Register(lConfig);
            using (var lClient = new HttpClient(new HttpServer(lConfig)) { BaseAddress = new System.Uri("http://localhost/") })
            {
                Assert.Equal("[\"TelsaLio MAGNEFLEX WEBAPI\",\"OK\"]", lClient.GetStringAsync("api/MAGNEFLEX/CheckHealth").Result);
                // The id segment selects the second action, which returns only "OK".
                Assert.Equal("\"OK\"", lClient.GetStringAsync("api/MAGNEFLEX/CheckHealth/1").Result);
            }
        }
    }
}
