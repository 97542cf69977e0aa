/*
 * Web API exception filter that logs the full text of an action's unhandled exception under
 * UAWebBackendAPI, then hands over to the base filter without changing the response.
 */
using System.Web.Http.Filters;
using UAManagement.Logging;
namespace UAWebCommon
{
    public class UnhandledExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            LogPool.Get(ProductName.UAWebBackendAPI, "").WriteLogEntry(LogEntryType.Error, "Unhandled-WebApi-Exception: " + context.Exception.ToString());

            base.OnException(context);
        }
    }
}
