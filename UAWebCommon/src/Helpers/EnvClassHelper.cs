namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Umgebungseinstellungen der Web-Anwendung (appSettings)
    /// </summary>
    public static class EnvClassHelper
    {
        public class JsonSettings
        {
            /// <summary>Basis-URL des Anmelde- und AppInstance-Dienstes</summary>
            public string hostAuth { get; set; }
        }

        public static JsonSettings GetJsonSettings()
        {
            return new JsonSettings { hostAuth = GlobalSettings.GetValue<string>("hostAuth") };
        }
    }
}
