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
            return new List<IDisposable>
            {
                Start<UAWebArchivService.Startup>("URL_ARCHIV_SERVICE"),
                Start<UAWebCaptureService.Startup>("URL_CAPTURE_SERVICE"),
            };
        }

        private static IDisposable Start<TStartup>(string urlKey) where TStartup : new()
        {
            string url = ConfigurationManager.AppSettings[urlKey];
            Console.WriteLine(typeof(TStartup).FullName + ": " + url);
            return WebApp.Start<TStartup>(url);
        }
    }
}
