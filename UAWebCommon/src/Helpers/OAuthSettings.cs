/*
 * Reads the token issuer, the two comma-separated audience ID lists and the signing secret from
 * the global settings on every call, with nothing cached. GetSecretID decodes the Base64 secret
 * text into the key bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Issuer, audiences and shared secret of the tokens the sign-in service issues (appSettings OAUTH_*).
    /// </summary>
    public static class OAuthSettings
    {
        public static string GetIssuer()
        {
            return GlobalSettings.GetValue<string>("OAUTH_ISSUER");
        }

        public static IEnumerable<string> GetStdUniarchivAudienceIDs()
        {
            return SplitList(GlobalSettings.GetValue<string>("OAUTH_STD_AUDIENCE_IDS"));
        }

        public static IEnumerable<string> GetDeepLinkAudienceIDs()
        {
            return SplitList(GlobalSettings.GetValue<string>("OAUTH_DEEPLINK_AUDIENCE_IDS"));
        }

        public static string GetSecretIDBase64()
        {
            return GlobalSettings.GetValue<string>("OAUTH_SECRET");
        }

        public static byte[] GetSecretID()
        {
            // Convert.FromBase64String throws a FormatException when the setting is not valid
            // Base64 text.
            return Convert.FromBase64String(GetSecretIDBase64());
        }

        private static IEnumerable<string> SplitList(string value)
        {
            // A missing or null setting gives an empty list. Entries are trimmed and empty ones
            // dropped, so "a, ,b," gives a and b.
            return (value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
    }
}
