using System.Collections.Generic;
using System.Web.Http;
using Microsoft.Owin.Cors;
using Owin;

namespace UAWebCommon.Helpers
{
	/// <summary>
	/// The pipeline of the archive service's Startup (CORS, exception logging, bearer tokens from header or query,
	/// Web API limited to the controllers of T's namespace), which the other services' Startups run.
	/// </summary>
	public static class ServicePipeline
	{
		public static void Configure<T>(IAppBuilder app)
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
				new TypedHttpControllerTypeResolver<T>());
			config.MapHttpAttributeRoutes(new TypedDirectRouteProvider<T>());
			config.Formatters.JsonFormatter.SerializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
			config.Filters.Add(new System.Web.Http.AuthorizeAttribute());
			app.UseWebApi(config);
		}
	}
}
