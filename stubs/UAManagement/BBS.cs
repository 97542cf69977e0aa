// Stand-in for the user part of the UAManagement library (UAManagement.BBS): users (BENUTZER) and their rights on
// client companies (MANDANTENRECHTE). A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using UAManagement.Fibu;

namespace UAManagement.BBS
{
    public class UserInfo
    {
        public string KUERZEL { get; set; }
        public string NAME { get; set; }
        /// <summary>The password, Blowfish-encrypted as hex.</summary>
        public string PASSWORT { get; set; }
    }

    public class UserInfos
    {
        public UserInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    public static class User
    {
        /// <summary>The users with a right on the client company.</summary>
        public static UserInfos GetByMandant(MandantInfo mandant, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand(@"select b.KUERZEL, b.NAME, b.PASSWORT from BENUTZER b join MANDANTENRECHTE r on r.KUERZEL = b.KUERZEL
                where r.MANDANT=? and r.KANZLEI=? and r.FIBU=? order by b.KUERZEL", con);
            cmd.Parameters.AddWithValue("@p0", mandant.MANDNR);
            cmd.Parameters.AddWithValue("@p1", mandant.KANZLEI);
            cmd.Parameters.AddWithValue("@p2", mandant.FIBU);
            var list = new List<UserInfo>();
            using (OdbcDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    list.Add(new UserInfo { KUERZEL = r["KUERZEL"].ToString(), NAME = r["NAME"].ToString(), PASSWORT = r["PASSWORT"].ToString() });
            }
            return new UserInfos { Result = list.ToArray() };
        }
    }
}
