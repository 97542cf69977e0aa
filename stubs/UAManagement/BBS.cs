// Stand-in for the users part of the UAManagement library (UAManagement.BBS): users and their global rights
// (BENUTZER, BENUTZER_RECHTE), their rights on client companies (MANDANTENRECHTE), user settings (SYS_USER_PREF),
// group memberships (GRPBEN) and deputies (SYS_BENUTZER_STELLVERTRETER).
// A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Fibu;

namespace UAManagement.BBS
{
    /// <summary>The global rights granted to a user, by name.</summary>
    public class GlobaleRechteInfo
    {
        public string[] RECHTE { get; set; }
    }

    public class UserBasicInfo
    {
        public string KUERZEL { get; set; }
        public string Name { get; set; }
    }

    public class UserInfo
    {
        public string KUERZEL { get; set; }
        public string Name { get; set; }
        /// <summary>Name and Kürzel as shown to others, e.g. "Anna Berg (ABC)".</summary>
        public string CombinedUserString { get { return string.IsNullOrEmpty(Name) ? KUERZEL : Name + " (" + KUERZEL + ")"; } }
        /// <summary>The password as Blowfish.EncryptStr(KUERZEL, password) gives it.</summary>
        public string PASSWORT { get; set; }
        public int INAKTIV { get; set; }
        public int STARTMODUL { get; set; }
        public GlobaleRechteInfo RECHTE { get; set; }
        public CManageError Error { get; set; }
    }

    public class UserInfos
    {
        public UserInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    public static class User
    {
        /// <summary>Never null: Error is set when the user does not exist.</summary>
        public static UserInfo GetById(string kuerzel, OdbcConnection con)
        {
            foreach (UserInfo info in Read(con, "select * from BENUTZER where KUERZEL=?", kuerzel))
                return info;
            return new UserInfo { KUERZEL = kuerzel, Error = new CManageError("Der Benutzer '" + kuerzel + "' existiert nicht!") };
        }

        /// <summary>The users with a right on the client company.</summary>
        public static UserInfos GetByMandant(MandantInfo mandant, OdbcConnection con)
        {
            return new UserInfos { Result = Read(con, @"select b.* from BENUTZER b join MANDANTENRECHTE r on r.KUERZEL = b.KUERZEL
                where r.MANDANT=? and r.KANZLEI=? and r.FIBU=? order by b.KUERZEL", mandant.MANDNR, mandant.KANZLEI, mandant.FIBU).ToArray() };
        }

        /// <summary>All users, the inactive ones too, ordered by Kuerzel.</summary>
        public static UserInfos GetAll(OdbcConnection con)
        {
            return new UserInfos { Result = Read(con, "select * from BENUTZER order by KUERZEL").ToArray() };
        }

        public static UserBasicInfo[] GetAllBasicInfos(OdbcConnection con)
        {
            var list = new List<UserBasicInfo>();
            foreach (UserInfo info in Read(con, "select * from BENUTZER order by KUERZEL"))
                list.Add(new UserBasicInfo { KUERZEL = info.KUERZEL, Name = info.Name });
            return list.ToArray();
        }

        /// <summary>0 when the user does not exist.</summary>
        public static int GetStartModul(string kuerzel, OdbcConnection con)
        {
            return GetById(kuerzel, con).STARTMODUL;
        }

        public static bool SetStartModul(string kuerzel, int startModul, OdbcConnection con)
        {
            return StubDb.Execute(con, "update BENUTZER set STARTMODUL=? where KUERZEL=?", startModul, kuerzel) == 1;
        }

        public static bool UpdatePwd(string kuerzel, string encryptedPwd, OdbcConnection con)
        {
            return StubDb.Execute(con, "update BENUTZER set PASSWORT=? where KUERZEL=?", encryptedPwd, kuerzel) == 1;
        }

        /// <summary>False, with empty value and comment, when the user has no such setting.</summary>
        public static bool LoadUserSetting(string kuerzel, string key, out string value, out string comment, OdbcConnection con)
        {
            value = "";
            comment = "";
            using (var r = StubDb.Read(con, "select WERT, KOMMENTAR from SYS_USER_PREF where KUERZEL=? and SCHLUESSEL=?", kuerzel, key))
            {
                if (!r.Read())
                    return false;
                value = r["WERT"] as string ?? "";
                comment = r["KOMMENTAR"] as string ?? "";
                return true;
            }
        }

        public static bool SaveUserSettingExt(string kuerzel, string key, string value, string comment, OdbcConnection con)
        {
            StubDb.Execute(con, "delete from SYS_USER_PREF where KUERZEL=? and SCHLUESSEL=?", kuerzel, key);
            return StubDb.Execute(con, "insert into SYS_USER_PREF (KUERZEL, SCHLUESSEL, WERT, KOMMENTAR) values (?,?,?,?)",
                kuerzel, key, value ?? "", comment ?? "") == 1;
        }

        private static List<UserInfo> Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<UserInfo>();
            using (var r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new UserInfo
                    {
                        KUERZEL = (string)r["KUERZEL"],
                        Name = r["NAME"] as string ?? "",
                        PASSWORT = r["PASSWORT"] as string ?? "",
                        INAKTIV = Convert.ToInt32(r["INAKTIV"]),
                        STARTMODUL = Convert.ToInt32(r["STARTMODUL"])
                    });
            }
            foreach (UserInfo info in list)
            {
                var rechte = new List<string>();
                using (var r = StubDb.Read(con, "select RECHT from BENUTZER_RECHTE where KUERZEL=? order by RECHT", info.KUERZEL))
                {
                    while (r.Read())
                        rechte.Add((string)r["RECHT"]);
                }
                info.RECHTE = new GlobaleRechteInfo { RECHTE = rechte.ToArray() };
            }
            return list;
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
            using (var reader = StubDb.Read(openCon, "select GRPNAME from GRPBEN where BENKUERZEL = ?", kuerzel))
                while (reader.Read())
                    groups.Add(new GruppeInfo { NAME = reader["GRPNAME"].ToString() });
            return new GruppeInfos { Result = groups.ToArray() };
        }
    }

    public class CStellvertreterInfo
    {
        public string ID { get; set; }
        public string Description { get; set; }
        /// <summary>The user who is represented.</summary>
        public string KUERZEL { get; set; }
        public string KuerzelFullname { get; set; }
        /// <summary>The deputy: a user's Kuerzel or a group name.</summary>
        public string StellvertreterIdentifier { get; set; }
        public string StellvertreterFullname { get; set; }
        public int StellvertreterTyp { get; set; }
        public DateTime BeginDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public CManageError Error { get; set; }
    }

    public static class CStellvertreter
    {
        /// <summary>Inserts the entry when its ID is new, else updates it. Never null.</summary>
        public static CStellvertreterInfo CreateOrUpdateStellvertreterEntry(CStellvertreterInfo info, OdbcConnection con)
        {
            object[] values = { info.KUERZEL, info.StellvertreterIdentifier ?? "", info.BeginDateTime, info.EndDateTime, info.Description ?? "",
                info.KuerzelFullname ?? "", info.StellvertreterFullname ?? "", info.StellvertreterTyp, info.ID };
            if (StubDb.Execute(con, "update SYS_BENUTZER_STELLVERTRETER set KUERZEL=?, NAME=?, BEGINDATE=?, ENDDATE=?, BESCHREIBUNG=?, KUERZELFULLNAME=?, STELLVERTRETERFULLNAME=?, STELLVERTRETERTYP=? where ID=?", values) == 0)
                StubDb.Execute(con, "insert into SYS_BENUTZER_STELLVERTRETER (KUERZEL, NAME, BEGINDATE, ENDDATE, BESCHREIBUNG, KUERZELFULLNAME, STELLVERTRETERFULLNAME, STELLVERTRETERTYP, ID) values (?,?,?,?,?,?,?,?,?)", values);
            return info;
        }

        /// <summary>Never null: an empty ErrorMsg means the entry was deleted.</summary>
        public static CManageError Delete(string id, OdbcConnection con)
        {
            if (StubDb.Execute(con, "delete from SYS_BENUTZER_STELLVERTRETER where ID=?", id) == 1)
                return new CManageError();
            return new CManageError("Der Stellvertreter '" + id + "' existiert nicht!");
        }

        /// <summary>The deputies of the user, by begin date.</summary>
        public static BoolResult GetStellvertreterForUser(string kuerzel, out CStellvertreterInfo[] stellvertreter, OdbcConnection con)
        {
            var list = new List<CStellvertreterInfo>();
            using (var r = StubDb.Read(con, "select * from SYS_BENUTZER_STELLVERTRETER where upper(KUERZEL)=? order by BEGINDATE, ID", kuerzel))
            {
                while (r.Read())
                    list.Add(new CStellvertreterInfo
                    {
                        ID = (string)r["ID"],
                        KUERZEL = (string)r["KUERZEL"],
                        StellvertreterIdentifier = (string)r["NAME"],
                        BeginDateTime = (DateTime)r["BEGINDATE"],
                        EndDateTime = (DateTime)r["ENDDATE"],
                        Description = r["BESCHREIBUNG"] as string ?? "",
                        KuerzelFullname = r["KUERZELFULLNAME"] as string ?? "",
                        StellvertreterFullname = r["STELLVERTRETERFULLNAME"] as string ?? "",
                        StellvertreterTyp = r["STELLVERTRETERTYP"] is DBNull ? 0 : Convert.ToInt32(r["STELLVERTRETERTYP"])
                    });
            }
            stellvertreter = list.ToArray();
            return new BoolResult(true);
        }
    }
}
