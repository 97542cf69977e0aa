// Stand-in for the user directory of the UAManagement.BBS library: the users are the rows of BENUTZER.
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
    }
}
