using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Starts the services once, as the host does, and makes tokens and clients for the tests.
    /// </summary>
    public static class TestHost
    {
        private static readonly Lazy<List<IDisposable>> _services = new Lazy<List<IDisposable>>(Host.Program.StartServices);

        public static string Token(string kuerzel, string roles = "members", int minutes = 60, params string[] claims)
        {
            var all = new List<Claim> { new Claim("unique_name", kuerzel) };
            all.AddRange(roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => new Claim("role", r)));
            all.AddRange(claims.Select(c => c.Split(new[] { '=' }, 2)).Select(c => new Claim(c[0], c[1])));
            return SignIn.Program.CreateToken(all, ConfigurationManager.AppSettings["OAUTH_STD_AUDIENCE_IDS"].Split(',')[0], minutes);
        }

        /// <summary>A client for the service whose URL stands under urlKey, with the token as bearer (none if null).</summary>
        public static HttpClient Client(string urlKey, string token)
        {
            var unused = _services.Value;
            var client = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings[urlKey]) };
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        public static void Sql(string sql, params object[] values)
        {
            using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
            using (var cmd = new OdbcCommand(sql, con))
            {
                con.Open();
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Sets the system parameter (row of SYSPARA_) to the values.</summary>
        public static void SysPara(string name, int? intWert, string charWert = null)
        {
            Sql("delete from SYSPARA_ where NAME = ?", name);
            Sql("insert into SYSPARA_ (NAME, INT_WERT, CHAR_WERT) values (?, ?, ?)", name, intWert, charWert);
        }
    }
}
