using Owin;
using UAWebCommon.Helpers;

namespace UAWebWorkflowService
{
	/// <summary>
	/// Startup of the workflow service (api/wf/WFIndex, api/wf/webscan), as the archive service's.
	/// </summary>
	public class Startup
	{
		public void Configuration(IAppBuilder app)
		{
			ServicePipeline.Configure<Startup>(app);
		}
	}
}
