// Stand-in for the Dorrinex configuration (destination manager): a value is the appSettings entry of the same
// key in the program's App.config (SRZIMPORT: the data-centre import folder, ending in a backslash; a relative
// folder is taken from the program's folder).
using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace Dorrinex.Configuration
{
    public static class ConfigValues
    {
        /// <summary>
        /// Appends the value of key to value; returns 0, or -1 when the key is not set.
        /// </summary>
        public static int DestinationManagerGetValue(string key, StringBuilder value, int size)
        {
            string setting = ConfigurationManager.AppSettings[key];
            if (setting == null)
                return -1;
            value.Append(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting));
            return 0;
        }
    }
}
