using System.Collections.Generic;
using System.Web.Http;
using Microsoft.Owin.Cors;
using Owin;
using UAWebCommon;
using UAWebCommon.Helpers;

namespace UAWebCaptureService
{
	/// <summary>
	/// Startup of the capture service API (api/cap/CapIndex, mandanten, wareneingang, stack), as the archive service's.
	/// </summary>
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			app.UseCors(CorsOptions.AllowAll);
			app.Use<OwinExceptionHandling>();

			List<string> audienceIDs = new List<string>(OAuthSettings.GetStdUniarchivAudienceIDs());
			audienceIDs.AddRange(OAuthSettings.GetDeepLinkAudienceIDs());
			app.UseOAuthBearerAuthentication(new Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationOptions
			{
				AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active,
				AccessTokenFormat = new CustomJwtFormat(OAuthSettings.GetIssuer(), audienceIDs.ToArray(), OAuthSettings.GetSecretID()),
				Provider = new QueryStringOAuthBearerProvider("access_token")
			});

			var config = new HttpConfiguration();
			config.Filters.Add(new UnhandledExceptionFilterAttribute());
			config.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver),
				new TypedHttpControllerTypeResolver<Startup>());
			config.MapHttpAttributeRoutes(new TypedDirectRouteProvider<Startup>());
			config.Formatters.JsonFormatter.SerializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
			config.Filters.Add(new System.Web.Http.AuthorizeAttribute());
			app.UseWebApi(config);
		}
	}
}
