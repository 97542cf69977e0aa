using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Microsoft.Owin.Hosting;

namespace Host
{
    /// <summary>
    /// Starts every web service's Startup on its URL from the appSettings and waits.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            StartServices();
            Console.WriteLine("Services started.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static List<IDisposable> StartServices()
        {
            UseApplicationRoot(AppDomain.CurrentDomain.BaseDirectory);
            return new List<IDisposable>
            {
                Start<UAWebArchivService.Startup>("URL_ARCHIV_SERVICE"),
                Start<UAWebCaptureService.Startup>("URL_CAPTURE_SERVICE"),
                Start<WebApiRessourceSH.Startup>("URL_CAPTURE_VIEWER"),
                Start<UAWebManagementService.Startup>("URL_MANAGEMENT_SERVICE"),
                Start<UAWebWorkflowService.Startup>("URL_WORKFLOW_SERVICE"),
                SignIn.FileTransfer.Serve(ConfigurationManager.AppSettings["URL_SIGNIN_FILETRANSFER"]),
            };
        }

        /// <summary>
        /// Makes the program folder the ASP.NET application root (~/), with the application data that Mono's
        /// System.Web.Hosting.ApplicationHost gives an application domain, so that HostingEnvironment.MapPath works
        /// as under the web server (the web framework stand-in gives each action an HttpContext). System.Web then
        /// reads the settings from Web.config there, which the build copies from App.config.
        /// </summary>
        private static void UseApplicationRoot(string folder)
        {
            AppDomain.CurrentDomain.SetData(".appPath", folder.EndsWith("/") ? folder : folder + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
        }

        private static IDisposable Start<TStartup>(string urlKey) where TStartup : new()
        {
            string url = ConfigurationManager.AppSettings[urlKey];
            Console.WriteLine(typeof(TStartup).FullName + ": " + url);
            return WebApp.Start<TStartup>(url);
        }
    }
}
