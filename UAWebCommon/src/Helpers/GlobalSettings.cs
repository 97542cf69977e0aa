using System;
using System.Configuration;
using System.Globalization;
using UAManagement.Context;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Settings of the web services, read from the appSettings of the host's configuration.
    /// </summary>
    public class GlobalSettings
    {
        private static readonly Lazy<GlobalSettings> _globalSettings = new Lazy<GlobalSettings>(() => new GlobalSettings());

        private GlobalSettings()
        {
            BaseSystemContext = new CBaseSystemContext();
        }

        public CBaseSystemContext BaseSystemContext { get; private set; }

        public static GlobalSettings GetGlobalSettings()
        {
            return _globalSettings.Value;
        }

        /// <summary>
        /// The value of an appSettings key as T; enums are parsed by name, a missing key gives default(T).
        /// </summary>
        public static T GetValue<T>(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (value == null)
                return default(T);
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), value, true);
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
