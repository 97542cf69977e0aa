// Stand-in for UAManagement.BBS (users and groups): the users are the rows of BENUTZER, user settings
// (SYS_USER_PREF), group memberships (GRPBEN).
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace UAManagement.BBS
{
    public class UserInfo
    {
        public string Kuerzel { get; set; }
        public string Name { get; set; }
        /// <summary>Name and Kürzel as shown to others, e.g. "Anna Berg (ABC)".</summary>
        public string CombinedUserString { get { return string.IsNullOrEmpty(Name) ? Kuerzel : Name + " (" + Kuerzel + ")"; } }
        /// <summary>Null when the user was found.</summary>
        public CManageError Error { get; set; }
    }

    public static class User
    {
        public static UserInfo GetById(string sKuerzel, OdbcConnection con)
        {
            using (OdbcCommand cmd = new OdbcCommand("select KUERZEL, NAME from BENUTZER where KUERZEL = ?", con))
            {
                cmd.Parameters.AddWithValue("@KUERZEL", sKuerzel ?? "");
                using (OdbcDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return new UserInfo { Kuerzel = sKuerzel, Error = new CManageError("Benutzer '" + sKuerzel + "' nicht gefunden.") };
                    return new UserInfo { Kuerzel = reader["KUERZEL"].ToString(), Name = reader["NAME"].ToString() };
                }
            }
        }

        /// <summary>Value and comment of the user's setting ("" when not set); true when it is set. Opens a closed connection.</summary>
        public static bool LoadUserSetting(string kuerzel, string key, out string value, out string comment, OdbcConnection con)
        {
            value = "";
            comment = "";
            if (con.State != ConnectionState.Open)
                con.Open();
            using (var cmd = new OdbcCommand("select WERT, KOMMENTAR from SYS_USER_PREF where KUERZEL = ? and SCHLUESSEL = ?", con))
            {
                cmd.Parameters.AddWithValue("", kuerzel);
                cmd.Parameters.AddWithValue("", key);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return false;
                    value = reader["WERT"].ToString();
                    comment = reader["KOMMENTAR"].ToString();
                    return true;
                }
            }
        }

        /// <summary>Sets the user's setting (updates or adds it). Opens a closed connection.</summary>
        public static bool SaveUserSettingExt(string kuerzel, string key, string value, string comment, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            if (Execute(con, "update SYS_USER_PREF set WERT = ?, KOMMENTAR = ? where KUERZEL = ? and SCHLUESSEL = ?", value, comment, kuerzel, key) == 0)
                Execute(con, "insert into SYS_USER_PREF (WERT, KOMMENTAR, KUERZEL, SCHLUESSEL) values (?, ?, ?, ?)", value, comment, kuerzel, key);
            return true;
        }

        private static int Execute(OdbcConnection con, string sql, params object[] values)
        {
            using (var cmd = new OdbcCommand(sql, con))
            {
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("", value);
                return cmd.ExecuteNonQuery();
            }
        }
    }

    public class GruppeInfo
    {
        public string NAME { get; set; }
    }

    public class GruppeInfos
    {
        public GruppeInfo[] Result { get; set; }
    }

    public static class Gruppe
    {
        /// <summary>The groups the user belongs to.</summary>
        public static GruppeInfos GetByUser(string kuerzel, bool b, OdbcConnection openCon)
        {
            var groups = new List<GruppeInfo>();
            using (var cmd = new OdbcCommand("select GRPNAME from GRPBEN where BENKUERZEL = ?", openCon))
            {
                cmd.Parameters.AddWithValue("", kuerzel);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        groups.Add(new GruppeInfo { NAME = reader["GRPNAME"].ToString() });
            }
            return new GruppeInfos { Result = groups.ToArray() };
        }
    }
}
