/*
 * Exercises the archive service's hosting pipeline through clients built by TestHost. The tests
 * cover token authentication by header and by query string, and refusal of missing, expired and
 * altered tokens. They also check that a failure while writing a response becomes a logged 500,
 * that a CORS preflight is answered, and that the typed controller resolver keeps the probe
 * controller under the service's namespace. The probe controller's name is repeated in a second
 * namespace so that the resolver test can tell the two apart.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using UAWebCommon.Helpers;
using Xunit;

namespace UAWebArchivService.TestProbe
{
    /// <summary>A controller in a sub-namespace of the archive service: its Startup must find and guard it.</summary>
    public class WhoAmIProbeController : ApiController
    {
        /// <summary>
        /// Returns the authenticated name, so a test can see which token the pipeline accepted; the
        /// body is the JSON string form, e.g. "ABC" with its quotes.
        /// </summary>
        [Route("api/arc/probe/whoami")]
        public string Get()
        {
            return User.Identity.Name;
        }

        [Route("api/arc/probe/unwritable")]
        public Unwritable GetUnwritable()
        {
            // The action itself succeeds; the exception only comes when the result is serialized
            // and Text is read, after the action has returned.
            return new Unwritable();
        }
    }

    /// <summary>A result whose writing fails after the action, in the pipeline.</summary>
    public class Unwritable
    {
        /// <summary>
        /// A new value on each run, so the log check can find this run's exception in a log file
        /// that outlives earlier runs.
        /// </summary>
        public static readonly string Marker = System.Guid.NewGuid().ToString();
        /// <summary>
        /// Any attempt to read this property throws, carrying Marker as the message.
        /// </summary>
        public string Text { get { throw new System.InvalidOperationException(Marker); } }
    }
}

namespace OtherService
{
    /// <summary>
    /// It has the same simple name as the probe controller but sits outside the archive service's
    /// namespace, and the resolver test expects it to be left out.
    /// </summary>
    public class WhoAmIProbeController : ApiController
    {
    }
}

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// Sends a blocking GET to the probe; a null token means no header, and query is appended
        /// as is, so it must begin with "?".
        /// </summary>
        private static HttpResponseMessage Get(string token, string query = "")
        {
            return TestHost.Client("URL_ARCHIV_SERVICE", token).GetAsync("api/arc/probe/whoami" + query).Result;
        }

        [Fact]
        public void PipelineAuthenticatesHeaderAndQueryTokens()
        {
            string token = TestHost.Token("ABC");
            var byHeader = Get(token);
            Assert.Equal(HttpStatusCode.OK, byHeader.StatusCode);
            Assert.Equal("\"ABC\"", byHeader.Content.ReadAsStringAsync().Result);

            // No header here: the user name must come from the access_token query parameter alone.
            var byQuery = Get(null, "?access_token=" + TestHost.Token("XYZ"));
            Assert.Equal("\"XYZ\"", byQuery.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PipelineRejectsMissingExpiredAndForgedTokens()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Get(null).StatusCode);
            // minutes: -5 issues a token that has already run out.
            Assert.Equal(HttpStatusCode.Unauthorized, Get(TestHost.Token("ABC", minutes: -5)).StatusCode);
            string token = TestHost.Token("ABC");
            // Keeps the token's length but replaces its last two characters, so it no longer
            // matches the one issued.
            Assert.Equal(HttpStatusCode.Unauthorized, Get(token.Substring(0, token.Length - 2) + "xx").StatusCode);
        }

        [Fact]
        public void PipelineAnswersAFailureWithServerErrorAndLogsIt()
        {
            // The 500 must come from the pipeline, because the exception is raised while the
            // result is written, not inside the action.
            Assert.Equal(HttpStatusCode.InternalServerError, TestHost.Client("URL_ARCHIV_SERVICE", TestHost.Token("ABC")).GetAsync("api/arc/probe/unwritable").Result.StatusCode);
            Assert.Contains(UAWebArchivService.TestProbe.Unwritable.Marker, System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UAWebOwinMiddleware.log")));
        }

        [Fact]
        public void PreflightGetsCorsHeaders()
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "api/arc/probe/whoami");
            request.Headers.Add("Origin", "http://client.test");
            request.Headers.Add("Access-Control-Request-Method", "GET");
            // No token is sent, yet unlike the tokenless GET that gets 401, this OPTIONS request
            // must be answered with 200.
            var response = TestHost.Client("URL_ARCHIV_SERVICE", null).SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The allowed origin must be the request's Origin, echoed exactly.
            Assert.Equal("http://client.test", string.Join("", response.Headers.GetValues("Access-Control-Allow-Origin")));
        }

        [Fact]
        public void TypedResolverKeepsOnlyTheServicesControllers()
        {
            // DefaultAssembliesResolver supplies the loaded assemblies, and the resolver typed on
            // the archive Startup filters their controllers.
            var types = new TypedHttpControllerTypeResolver<UAWebArchivService.Startup>().GetControllerTypes(new DefaultAssembliesResolver());
            Assert.Contains(typeof(UAWebArchivService.TestProbe.WhoAmIProbeController), types);
            Assert.DoesNotContain(typeof(OtherService.WhoAmIProbeController), types);
        }
    }
}
