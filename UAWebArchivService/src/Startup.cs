using System;
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.Owin.Cors;
using Owin;
using UAWebArchivService.Controller;
using UAWebCommon;
using UAWebCommon.Helpers;

namespace UAWebArchivService
{
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			// Allow CORS for everything, since only access from Browser-Apps is possible
			app.UseCors(CorsOptions.AllowAll);

			// Add exception (and request) logger
			app.Use<OwinExceptionHandling>();

			// OAuth is registered before Web API so the bearer token is already validated when the
			// global Authorize filter runs. Reversed, every request would be rejected as
			// unauthenticated.
			ConfigureOAuth(app);

			var config = ConfigureWebApi();
			app.UseWebApi(config);
		}


		private void ConfigureOAuth(IAppBuilder app)
		{
			string issuer = OAuthSettings.GetIssuer();
			List<string> audienceIDs = new List<string>(OAuthSettings.GetStdUniarchivAudienceIDs());
			byte[] secretID = OAuthSettings.GetSecretID();

			// Deep-link audiences are appended so tokens issued for either the standard or the
			// deep-link audience pass validation.
			audienceIDs.AddRange(OAuthSettings.GetDeepLinkAudienceIDs());

			// Provider zum Abholen des Tokens aus dem Query-String
			// Damit der Token auch bei Download/Navigate-Funktion durchgereicht wird
			var queryStringProvider = new QueryStringOAuthBearerProvider("access_token");

			// Active mode authenticates every request, not only on a challenge.
			app.UseOAuthBearerAuthentication(new Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationOptions
			{
				AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active,
				AccessTokenFormat = new CustomJwtFormat(issuer, audienceIDs.ToArray(), secretID),
				Provider = queryStringProvider
			});
		}

		private HttpConfiguration ConfigureWebApi()
		{
			var config = CreateTypedConfiguration();

			// Fresh default settings replace whatever the formatter had, so JSON uses plain
			// Newtonsoft defaults.
			config.Formatters.JsonFormatter.SerializerSettings = new Newtonsoft.Json.JsonSerializerSettings();

			// Authorize Attr. immer verwenden -> User muss sich immer einloggen, Methoden müssen nicht extra "[Authorize]" haben 
			config.Filters.Add(new System.Web.Http.AuthorizeAttribute());

			return config;
		}

		/// <summary>
		/// Erstellt eine typisierte WebApi-Konfiguration
		/// Da beide APIs im gleichen Projekt laufen, ist dies zwingend erforderlich
		/// Es dürfen pro Projekt auch nicht mehr als eine Instanz von "Startup" vorhanden sein.
		/// </summary>
		/// <returns></returns>
		private static HttpConfiguration CreateTypedConfiguration()
		{
			var config = new HttpConfiguration();
			config.Filters.Add(new UnhandledExceptionFilterAttribute());

			// Typisierte Suche nach den HttpController-Typen verwenden
			// Kindklassen werden ignoriert
			config.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver),
				new TypedHttpControllerTypeResolver<Startup>());

			// Typisierte Suche nach den Route-Attributen verwenden
			// Es wird ein neuer RouteFactoryProvider für den eigenen TypedTypeResolver verwendet
			config.MapHttpAttributeRoutes(new TypedDirectRouteProvider<Startup>());

			return config;
		}
	}
}
