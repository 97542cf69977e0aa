using Owin;
using UAWebCommon.Helpers;

namespace WebApiRessourceSH
{
	/// <summary>
	/// Startup of the document viewer API (api/cap/CapDocViewer, api/cap/WebScan), as the archive service's.
	/// </summary>
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			ServicePipeline.Configure<Startup>(app);
		}
	}
}
