using Owin;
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
			ServicePipeline.Configure<Startup>(app);
		}
	}
}
