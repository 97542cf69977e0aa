/*
 * After an action runs, replaces the response's Cache-Control header with public, no-cache and
 * no-store; usable on controllers or on single actions. A null response is left untouched.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace UAWebCommon
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class NoCacheAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            if (context.Response != null)
            {
                context.Response.Headers.CacheControl = new CacheControlHeaderValue
                {
                    Public = true,
                    NoCache = true,
                    NoStore = true
                };
            }
            base.OnActionExecuted(context);
        }
    }
}
