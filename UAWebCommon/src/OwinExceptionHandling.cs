/*
 * OWIN middleware that logs every exception escaping later middleware and then rethrows it. Its
 * constructor opens a connection once and, when the system parameter LOG_FIRST_CHANCE_EXCEPTIONS
 * is non-zero, subscribes to first-chance exceptions across the AppDomain, so exceptions are
 * logged even when they are caught later. Both paths write to the UAWebOwinMiddleware log.
 */
using UAManagement.Logging;
using System.Threading.Tasks;
using System;
using Microsoft.Owin;
using System.Data.Odbc;
using UAManagement.Context;
using UAWebCommon.Helpers;

namespace UAWebCommon
{
    public class OwinExceptionHandling : OwinMiddleware
    {

        public OwinExceptionHandling(OwinMiddleware next) : base(next)
        {
            // The parameter is read only at construction, so a change takes effect for a new
            // instance only; a failed open or read throws out of the constructor.
            using (var con = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();

                if(CBaseContext.LoadSysPara("LOG_FIRST_CHANCE_EXCEPTIONS", 0, con) != 0)
                {
                    AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
                }
            }
        }

        private void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            // Called for each exception thrown anywhere in the process while subscribed.
            LogPool.Get(ProductName.UAWebOwinMiddleware, "").WriteLogEntry(LogEntryType.Error, "FirstChance-Owin-Exception: " + e.Exception.ToString());
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                // Exceptions from later middleware are logged here and passed on to the host, which
                // answers the request with a server error.
                await Next.Invoke(context);
            }
            catch (Exception ex)
            {
                LogPool.Get(ProductName.UAWebOwinMiddleware, "").WriteLogEntry(LogEntryType.Error, "Unhandled-Owin-Exception: " + ex.ToString());
                throw;
            }
        }
    }
}
