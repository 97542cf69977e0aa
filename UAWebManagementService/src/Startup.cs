using Owin;
using UAWebCommon.Helpers;

namespace UAWebManagementService
{
	/// <summary>
	/// The management service: the pipeline of the archive service's Startup for the controllers of this namespace.
	/// </summary>
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			ServicePipeline.Configure<Startup>(app);
		}
	}
}
