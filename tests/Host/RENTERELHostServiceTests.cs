/*
 * Tests RENTERELHostService without starting it as a service. The first test reads its private
 * m_Config through reflection and serves it in memory through HttpServer, so no socket is opened
 * and the port in BaseAddress only completes the request URIs. The second test holds port 9000
 * itself and calls the private OnStart, which must fail.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using RENTEREL.Host.Service;
using Xunit;

namespace MAGNEFLEX.Tests.Host
{
    public class RENTERELHostServiceTests
    {
        // The service's own configuration (route, CORS), served in process.
        static HttpClient ServiceClient()
        {
            // GetField returns null if the field is renamed or removed, and this line then throws
            // NullReferenceException.
            var lConfig = (HttpConfiguration)typeof(RENTERELHostService).GetField("m_Config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new RENTERELHostService());
            return new HttpClient(new HttpServer(lConfig)) { BaseAddress = new System.Uri("http://localhost:9000/") };
        }

        [Fact]
        public void CheckHealthAnswersWithCorsHeaders()
        {
            using (var lClient = ServiceClient())
            {
                var lRequest = new HttpRequestMessage(HttpMethod.Get, "api/RENTERELHost/CheckHealth");
                // Without an Origin header, CORS adds no Access-Control headers, and the
                // assertions below would find none.
                lRequest.Headers.Add("Origin", "http://example.test");
                var lResponse = lClient.SendAsync(lRequest).Result;
                Assert.Equal("[\"TelsaLio MAGNEFLEX WEBAPI\",\"OK\"]", lResponse.Content.ReadAsStringAsync().Result);
                Assert.Equal("*", lResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());

                // The form with an id maps to a second action, which returns only the status
                // string.
                Assert.Equal("\"OK\"", lClient.GetStringAsync("api/RENTERELHost/CheckHealth/1").Result);

                // The preflight asks whether a cross-origin POST with a content-type header is
                // allowed, and the allowed method and headers are echoed back.
                var lPreflight = new HttpRequestMessage(HttpMethod.Options, "api/RENTERELHost/ProcessToken");
                lPreflight.Headers.Add("Origin", "http://example.test");
                lPreflight.Headers.Add("Access-Control-Request-Method", "POST");
                lPreflight.Headers.Add("Access-Control-Request-Headers", "content-type");
                lResponse = lClient.SendAsync(lPreflight).Result;
                Assert.Equal(HttpStatusCode.OK, lResponse.StatusCode);
                Assert.Equal("*", lResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("POST", lResponse.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Equal("content-type", lResponse.Headers.GetValues("Access-Control-Allow-Headers").Single());
            }
        }

        [Fact]
        public void StartFailsWhenItsPortIsTaken()
        {
            // IPAddress.Any takes port 9000 on every interface, so the service cannot bind it
            // anywhere.
            var lListener = new System.Net.Sockets.TcpListener(IPAddress.Any, 9000);
            lListener.Start();
            try
            {
                var lOnStart = typeof(RENTERELHostService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
                // MethodInfo.Invoke wraps any exception thrown inside OnStart in a
                // TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => lOnStart.Invoke(new RENTERELHostService(), new object[] { new string[0] }));
            }
            finally
            {
                // Frees the port even when the assertion fails, so other tests can use 9000.
                lListener.Stop();
            }
        }
    }
}
