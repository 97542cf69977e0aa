// Stand-in for the OWIN packages (Owin, Microsoft.Owin, Microsoft.Owin.Cors, Microsoft.Owin.Security(.OAuth),
// Microsoft.AspNet.WebApi.Owin, Microsoft.Owin.Hosting), which are not served here: a pipeline builder, the
// middleware base, CORS, bearer authentication, Web API in the pipeline and an HttpListener start.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        string Method { get; }
        Uri Uri { get; }
        NameValueCollection Headers { get; }
        NameValueCollection Query { get; }
        Stream Body { get; }
        IPrincipal User { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        NameValueCollection Headers { get; }
        Stream Body { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; private set; }

        public abstract Task Invoke(IOwinContext context);
    }

    /// <summary>The request and response of one HttpListener call.</summary>
    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        private readonly HttpListenerContext _ctx;

        public OwinContext(HttpListenerContext ctx)
        {
            _ctx = ctx;
            // Parsed here: System.Web's HttpUtility would switch Mono's configuration to the web configuration.
            Query = new NameValueCollection();
            foreach (string pair in ctx.Request.Url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                Query.Add(Uri.UnescapeDataString(parts[0].Replace('+', ' ')), parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "");
            }
        }

        public IOwinRequest Request { get { return this; } }
        public IOwinResponse Response { get { return this; } }
        public string Method { get { return _ctx.Request.HttpMethod; } }
        public Uri Uri { get { return _ctx.Request.Url; } }
        NameValueCollection IOwinRequest.Headers { get { return _ctx.Request.Headers; } }
        public NameValueCollection Query { get; private set; }
        Stream IOwinRequest.Body { get { return _ctx.Request.InputStream; } }
        public IPrincipal User { get; set; }
        public int StatusCode { get { return _ctx.Response.StatusCode; } set { _ctx.Response.StatusCode = value; } }
        NameValueCollection IOwinResponse.Headers { get { return _ctx.Response.Headers; } }
        Stream IOwinResponse.Body { get { return _ctx.Response.OutputStream; } }
        public HttpListenerResponse ListenerResponse { get { return _ctx.Response; } }
        public bool IsLocal { get { return _ctx.Request.IsLocal; } }
    }

    /// <summary>Ends the pipeline: a request nothing answered gets a 404.</summary>
    internal class NotFoundMiddleware : OwinMiddleware
    {
        public NotFoundMiddleware() : base(null) { }

        public override Task Invoke(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get { return new CorsOptions(); } }
    }

    /// <summary>Any origin, header and method, with credentials: the request's origin is echoed.</summary>
    internal class CorsMiddleware : OwinMiddleware
    {
        public CorsMiddleware(OwinMiddleware next) : base(next) { }

        public override Task Invoke(IOwinContext context)
        {
            string origin = context.Request.Headers["Origin"];
            if (string.IsNullOrEmpty(origin))
                return Next.Invoke(context);

            context.Response.Headers["Access-Control-Allow-Origin"] = origin;
            context.Response.Headers["Access-Control-Allow-Credentials"] = "true";
            string method = context.Request.Headers["Access-Control-Request-Method"];
            if (context.Request.Method == "OPTIONS" && !string.IsNullOrEmpty(method))
            {
                context.Response.Headers["Access-Control-Allow-Methods"] = method;
                string headers = context.Request.Headers["Access-Control-Request-Headers"];
                if (!string.IsNullOrEmpty(headers))
                    context.Response.Headers["Access-Control-Allow-Headers"] = headers;
                context.Response.StatusCode = 200;
                return Task.FromResult(0);
            }
            return Next.Invoke(context);
        }
    }
}

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode { Active, Passive }

    public class AuthenticationProperties
    {
        public DateTimeOffset? IssuedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    public abstract class AuthenticationOptions
    {
        public AuthenticationMode AuthenticationMode { get; set; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthRequestTokenContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token)
        {
            Request = context.Request;
            Token = token;
        }

        public IOwinRequest Request { get; private set; }
        public string Token { get; set; }
    }

    public interface IOAuthBearerAuthenticationProvider
    {
        Task RequestToken(OAuthRequestTokenContext context);
    }

    public class OAuthBearerAuthenticationProvider : IOAuthBearerAuthenticationProvider
    {
        public virtual Task RequestToken(OAuthRequestTokenContext context)
        {
            return Task.FromResult(0);
        }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public IOAuthBearerAuthenticationProvider Provider { get; set; }
    }

    /// <summary>Token from "Authorization: Bearer", then the provider; a valid, unexpired ticket becomes the request user.</summary>
    internal class OAuthBearerMiddleware : OwinMiddleware
    {
        private readonly OAuthBearerAuthenticationOptions _options;

        public OAuthBearerMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            string token = null;
            string header = context.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = header.Substring(7).Trim();

            var tokenContext = new OAuthRequestTokenContext(context, token);
            if (_options.Provider != null)
                await _options.Provider.RequestToken(tokenContext);

            // In Passive mode no token is unprotected at all, and this stub has no way to
            // authenticate on demand. Katana's bearer middleware also leaves the user unset in
            // Passive mode, but it still authenticates when the application asks for it.
            if (!string.IsNullOrEmpty(tokenContext.Token) && _options.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticationTicket ticket = null;
                try
                {
                    ticket = _options.AccessTokenFormat.Unprotect(tokenContext.Token);
                }
                catch (Exception)
                {
                }
                // The ticket becomes the request user directly. The provider here has no
                // ValidateIdentity step, which Katana's bearer provider offers for rejecting or
                // replacing a ticket before it is used.
                if (ticket != null && ticket.Identity != null && ticket.Identity.IsAuthenticated
                    && !(ticket.Properties.ExpiresUtc < DateTimeOffset.UtcNow))
                {
                    context.Request.User = new ClaimsPrincipal(ticket.Identity);
                }
            }
            await Next.Invoke(context);
        }
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    /// <summary>Collects middleware types with their arguments and builds the chain, last one first.</summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<Type, object[]>> _middleware = new List<Tuple<Type, object[]>>();

        public AppBuilder()
        {
            Properties = new Dictionary<string, object>();
        }

        public IDictionary<string, object> Properties { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            // Only a middleware Type is accepted: any other object, such as a delegate or an
            // instance, which Katana's AppBuilder also takes, fails this cast with
            // InvalidCastException. Build later creates each type with the next middleware as its
            // first constructor argument, followed by args.
            _middleware.Add(Tuple.Create((Type)middleware, args));
            return this;
        }

        public OwinMiddleware Build()
        {
            OwinMiddleware next = new NotFoundMiddleware();
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                var args = new object[] { next }.Concat(_middleware[i].Item2).ToArray();
                next = (OwinMiddleware)Activator.CreateInstance(_middleware[i].Item1, args);
            }
            return next;
        }
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            return app.Use(typeof(T), args);
        }
    }

    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // The options are never read, so every caller gets CorsMiddleware's allow-any-origin
            // behaviour. Microsoft.Owin.Cors, by contrast, applies the policy that the options'
            // policy provider returns.
            return app.Use(typeof(CorsMiddleware));
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(typeof(OAuthBearerMiddleware), options);
        }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // Microsoft.AspNet.WebApi.Owin's UseWebApi does not add a global action filter; this
            // stub adds AspNetContextFilter to the caller's configuration.
            configuration.Filters.Add(new AspNetContextFilter());
            return app.Use(typeof(WebApiMiddleware), new HttpServer(configuration));
        }
    }

    /// <summary>
    /// When the process is an ASP.NET application (the host gave it an application root), each action runs with an
    /// HttpContext of that application, as under the web server, so that HostingEnvironment.MapPath works.
    /// </summary>
    internal class AspNetContextFilter : System.Web.Http.Filters.ActionFilterAttribute
    {
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (AppDomain.CurrentDomain.GetData(".appPath") != null)
                System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("", "", TextWriter.Null));
        }
    }

    /// <summary>Hands the request to Web API with the pipeline's user as the request principal.</summary>
    internal class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker _invoker;
        private readonly HttpConfiguration _configuration;

        public WebApiMiddleware(OwinMiddleware next, HttpServer server) : base(next)
        {
            _invoker = new HttpMessageInvoker(server);
            _configuration = server.Configuration;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri);
            if (context.Request.Method != "GET" && context.Request.Method != "HEAD")
                request.Content = new StreamContent(context.Request.Body);
            foreach (string name in context.Request.Headers)
            {
                string value = context.Request.Headers[name];
                if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(name, value);
            }
            bool isLocal = ((OwinContext)context).IsLocal;
            request.SetRequestContext(new System.Web.Http.Controllers.HttpRequestContext
            {
                Principal = context.Request.User,
                IsLocal = isLocal,
                // As Web API's hosts decide it: the default policy shows a failure's details to local callers only.
                IncludeErrorDetail = _configuration.IncludeErrorDetailPolicy == IncludeErrorDetailPolicy.Always
                    || (_configuration.IncludeErrorDetailPolicy != IncludeErrorDetailPolicy.Never && isLocal),
                Url = new System.Web.Http.Routing.UrlHelper(request)
            });

            // Web API's answer is always the final one, because Next is never invoked. A request
            // that matches no route therefore ends with Web API's 404, whereas the Web API OWIN
            // adapter passes such an unrouted 404 on to the next middleware.
            using (var response = await _invoker.SendAsync(request, CancellationToken.None))
            {
                var listenerResponse = ((OwinContext)context).ListenerResponse;
                listenerResponse.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content == null
                    ? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>() : response.Content.Headers))
                {
                    if (header.Key == "Content-Length" || header.Key == "Transfer-Encoding")
                        continue;
                    if (header.Key == "Content-Type")
                        listenerResponse.ContentType = string.Join(", ", header.Value);
                    else
                        listenerResponse.Headers[header.Key] = string.Join(", ", header.Value);
                }
                if (response.Content != null)
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    listenerResponse.ContentLength64 = body.Length;
                    await listenerResponse.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            request.DisposeRequestResources();
        }
    }
}

namespace Microsoft.Owin.Hosting
{


    public static class WebApp
    {
        /// <summary>Runs the Startup's Configuration(IAppBuilder) and serves the pipeline on url until disposed.</summary>
        public static IDisposable Start<TStartup>(string url) where TStartup : new()
        {
            var app = new global::Owin.AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(new TStartup(), new object[] { app });
            OwinMiddleware pipeline = app.Build();

            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    var _ = Task.Run(async () =>
                    {
                        try { await pipeline.Invoke(new OwinContext(ctx)); }
                        catch (Exception) { ctx.Response.StatusCode = 500; }
                        try { ctx.Response.Close(); } catch (Exception) { }
                    });
                }
            });
            return listener;
        }
    }
}
