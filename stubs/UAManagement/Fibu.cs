// Stand-in for the accounting part of the UAManagement library (UAManagement.Fibu): client companies and the
// users' rights on them (MANDANTEN, MANDANTENRECHTE), personal accounts (LIEFERANTEN), ledger accounts (KONTEN)
// and their sub-accounts (SYS_UKNR), cost centres (KOSTENSTELLEN) and the booking main index of a document, also
// of an archived one (SYS_BU_MAIN, see Uniarchiv.UACommon.SysBuMainIndex). A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace UAManagement.Fibu
{
    public class MandatBasisInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int FIBU { get; set; }
        public string BESCHR { get; set; }
    }

    public class MandatBasisInfos
    {
        public MandatBasisInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    public class MandantInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int FIBU { get; set; }
        public string BESCHR { get; set; }
        public CManageError Error { get; set; }
    }

    public static class Mandant
    {
        /// <summary>The client companies of the Fibu on which the user has a right, by number; none for an unknown user.</summary>
        public static MandatBasisInfos GetByFibuUser(string kuerzel, int fibu, OdbcConnection con)
        {
            var list = new List<MandatBasisInfo>();
            using (var r = StubDb.Read(con, @"select m.MANDNR, m.KANZLEI, m.FIBU, m.BESCHR from MANDANTEN m join MANDANTENRECHTE r
                on r.MANDANT=m.MANDNR and r.KANZLEI=m.KANZLEI and r.FIBU=m.FIBU where r.KUERZEL=? and m.FIBU=? order by m.KANZLEI, m.MANDNR", kuerzel ?? "", fibu))
            {
                while (r.Read())
                    list.Add(new MandatBasisInfo
                    {
                        MANDNR = Convert.ToInt32(r["MANDNR"]), KANZLEI = Convert.ToInt32(r["KANZLEI"]), FIBU = Convert.ToInt32(r["FIBU"]),
                        BESCHR = r["BESCHR"] as string ?? ""
                    });
            }
            return new MandatBasisInfos { Result = list.ToArray() };
        }

        /// <summary>The client company if it exists and the user has a right on it, else null.</summary>
        public static MandantInfo GetMandById2User(int mandNr, int kanzlei, int fibu, string kuerzel, OdbcConnection con)
        {
            MandantInfo info = GetById(mandNr, kanzlei, fibu, con);
            if (info.Error != null || !StubDb.Exists(con, "select 1 from MANDANTENRECHTE where MANDANT=? and KANZLEI=? and FIBU=? and KUERZEL=?",
                mandNr, kanzlei, fibu, kuerzel))
                return null;
            return info;
        }

        /// <summary>Never null: Error is set when the client company does not exist.</summary>
        public static MandantInfo GetById(int mandNr, int kanzlei, int fibu, OdbcConnection con)
        {
            var info = new MandantInfo { MANDNR = mandNr, KANZLEI = kanzlei, FIBU = fibu };
            using (var r = StubDb.Read(con, "select BESCHR from MANDANTEN where MANDNR=? and KANZLEI=? and FIBU=?", mandNr, kanzlei, fibu))
            {
                if (r.Read())
                    info.BESCHR = r["BESCHR"] as string ?? "";
                else
                    info.Error = new CManageError("Der Mandant " + mandNr + " existiert nicht.");
            }
            return info;
        }
    }

    public class PersonenKontoInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int FIBU { get; set; }
        public int BETRIEBNR { get; set; }
        public long NR { get; set; }
        public int SA { get; set; }
        public string BEZEICHNUNG { get; set; }
        public string KUNDENNR { get; set; }
        public string WORKFLOWNAME { get; set; }
        public string WORKFLOWId { get; set; }
        public int ENABLE_WFNOTES { get; set; }
        public CManageError Error { get; set; }
    }

    public class PersonenKontoInfos
    {
        public PersonenKontoInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    /// <summary>Personal accounts: SA 1 debtors (numbers 10000-69999), SA 2 creditors (70000-99999), one number per Betrieb.</summary>
    public static class PersonenKonto
    {
        private const string Select = "select * from LIEFERANTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=?";

        /// <summary>The account of that number and kind, or null. The last argument does not change what is read.</summary>
        public static PersonenKontoInfo GetById(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, int sa, OdbcConnection con, bool forUpdate)
        {
            PersonenKontoInfo info = GetByPrimary(mandNr, kanzlei, fibu, betriebNr, nr, con);
            return info.Error == null && info.SA == sa ? info : null;
        }

        /// <summary>Never null: Error is set when the account does not exist.</summary>
        public static PersonenKontoInfo GetByPrimary(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, Select, mandNr, kanzlei, fibu, betriebNr, nr))
            {
                if (!r.Read())
                    return new PersonenKontoInfo { NR = nr, Error = new CManageError("Das Personenkonto '" + nr + "' existiert nicht!") };
                return new PersonenKontoInfo
                {
                    MANDNR = mandNr, KANZLEI = kanzlei, FIBU = fibu, BETRIEBNR = betriebNr, NR = nr,
                    SA = Convert.ToInt32(r["SA"]),
                    BEZEICHNUNG = r["BEZEICHNUNG"] as string ?? "",
                    KUNDENNR = r["KUNDENNR"] as string ?? "",
                    WORKFLOWNAME = r["WORKFLOWNAME"] as string ?? "",
                    WORKFLOWId = r["WORKFLOWID"] as string ?? "",
                    ENABLE_WFNOTES = r["ENABLE_WFNOTES"] is DBNull ? 0 : Convert.ToInt32(r["ENABLE_WFNOTES"])
                };
            }
        }

        /// <summary>The new account, or null when the number is taken.</summary>
        public static PersonenKontoInfo Create(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, int sa, string bezeichnung, OdbcConnection con)
        {
            if (GetByPrimary(mandNr, kanzlei, fibu, betriebNr, nr, con).Error == null)
                return null;
            StubDb.Execute(con, "insert into LIEFERANTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, SA, BEZEICHNUNG, KUNDENNR, ENABLE_WFNOTES) values (?,?,?,?,?,?,?,'',0)",
                mandNr, kanzlei, fibu, betriebNr, nr, sa, bezeichnung);
            return GetByPrimary(mandNr, kanzlei, fibu, betriebNr, nr, con);
        }

        public static BoolResult Update(PersonenKontoInfo info, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update LIEFERANTEN set BEZEICHNUNG=?, KUNDENNR=? where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=? and SA=?",
                info.BEZEICHNUNG ?? "", info.KUNDENNR ?? "", info.MANDNR, info.KANZLEI, info.FIBU, info.BETRIEBNR, info.NR, info.SA);
            return n == 1 ? new BoolResult(true) : new BoolResult(false, "Das Personenkonto '" + info.NR + "' existiert nicht!");
        }

        /// <summary>Null on success, else the error.</summary>
        public static CManageError Delete(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, int sa, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "delete from LIEFERANTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=? and SA=?",
                mandNr, kanzlei, fibu, betriebNr, nr, sa);
            return n == 1 ? null : new CManageError("Das Personenkonto '" + nr + "' existiert nicht!");
        }

        /// <summary>
        /// first: the lowest unused number of the kind's range from start on; else the number after the highest used one
        /// of the range. 0 when the range is full.
        /// </summary>
        public static long GetNextFreeNumber(int mandNr, int kanzlei, int fibu, int betriebNr, long start, int sa, bool first, OdbcConnection con)
        {
            long from = sa == 2 ? 70000 : 10000, to = sa == 2 ? 99999 : 69999;
            from = Math.Max(from, start);
            var used = new HashSet<long>();
            using (var r = StubDb.Read(con, "select NR from LIEFERANTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR>=? and NR<=?",
                mandNr, kanzlei, fibu, betriebNr, from, to))
            {
                while (r.Read())
                    used.Add(Convert.ToInt64(r["NR"]));
            }
            if (!first)
            {
                long last = used.Count == 0 ? from : Max(used) + 1;
                return last <= to ? last : 0;
            }
            for (long nr = from; nr <= to; nr++)
                if (!used.Contains(nr))
                    return nr;
            return 0;
        }

        private static long Max(IEnumerable<long> values)
        {
            long max = long.MinValue;
            foreach (long v in values)
                max = Math.Max(max, v);
            return max;
        }
    }

    public class SachKontoInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int FIBU { get; set; }
        public int BETRIEBNR { get; set; }
        public long NR { get; set; }
        public string BEZEICHNUNG { get; set; }
        public string V_ID { get; set; }
        public UKNRInfo[] Unterkonten { get; set; }
        public CManageError Error { get; set; }
    }

    public class SachKontoInfos
    {
        public SachKontoInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    public static class SachKonto
    {
        private const string Keys = " where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=?";

        /// <summary>The account with its sub-accounts, or null.</summary>
        public static SachKontoInfo GetById(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, OdbcConnection con)
        {
            List<SachKontoInfo> list = Read(con, "select * from KONTEN" + Keys + " and NR=?", mandNr, kanzlei, fibu, betriebNr, nr);
            return list.Count == 0 ? null : list[0];
        }

        /// <summary>All accounts of the Betrieb, ordered by number.</summary>
        public static SachKontoInfos GetByMandant(int mandNr, int kanzlei, int fibu, int betriebNr, OdbcConnection con)
        {
            return new SachKontoInfos { Result = Read(con, "select * from KONTEN" + Keys + " order by NR", mandNr, kanzlei, fibu, betriebNr).ToArray() };
        }

        /// <summary>The new account, or null when the number is taken. The two texts after the name are not kept.</summary>
        public static SachKontoInfo Create(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, string bezeichnung, string text1, string text2, OdbcConnection con)
        {
            if (GetById(mandNr, kanzlei, fibu, betriebNr, nr, con) != null)
                return null;
            StubDb.Execute(con, "insert into KONTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, BESCHREIBUNG) values (?,?,?,?,?,?)",
                mandNr, kanzlei, fibu, betriebNr, nr, bezeichnung);
            return GetById(mandNr, kanzlei, fibu, betriebNr, nr, con);
        }

        public static BoolResult Update(SachKontoInfo info, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update KONTEN set BESCHREIBUNG=?" + Keys + " and NR=?",
                info.BEZEICHNUNG ?? "", info.MANDNR, info.KANZLEI, info.FIBU, info.BETRIEBNR, info.NR);
            return n == 1 ? new BoolResult(true) : new BoolResult(false, "Das Sachkonto '" + info.NR + "' existiert nicht!");
        }

        /// <summary>The keyword (V_ID) of the account the info names; null removes it.</summary>
        public static BoolResult SetV_ID(SachKontoInfo info, string vId, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update KONTEN set V_ID=?" + Keys + " and NR=?",
                (object)vId ?? DBNull.Value, info.MANDNR, info.KANZLEI, info.FIBU, info.BETRIEBNR, info.NR);
            return n == 1 ? new BoolResult(true) : new BoolResult(false, "Das Sachkonto '" + info.NR + "' existiert nicht!");
        }

        /// <summary>Null on success, else the error. The account's sub-accounts go with it.</summary>
        public static CManageError Delete(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, OdbcConnection con)
        {
            if (StubDb.Execute(con, "delete from KONTEN" + Keys + " and NR=?", mandNr, kanzlei, fibu, betriebNr, nr) != 1)
                return new CManageError("Das Sachkonto '" + nr + "' existiert nicht!");
            StubDb.Execute(con, "delete from SYS_UKNR where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and SK_NR=?", mandNr, kanzlei, fibu, betriebNr, nr);
            return null;
        }

        private static List<SachKontoInfo> Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<SachKontoInfo>();
            using (var r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new SachKontoInfo
                    {
                        MANDNR = Convert.ToInt32(r["MANDNR"]), KANZLEI = Convert.ToInt32(r["KANZLEI"]), FIBU = Convert.ToInt32(r["FIBU"]),
                        BETRIEBNR = Convert.ToInt32(r["BETRIEBNR"]), NR = Convert.ToInt64(r["NR"]),
                        BEZEICHNUNG = r["BESCHREIBUNG"] as string ?? "", V_ID = r["V_ID"] as string
                    });
            }
            foreach (SachKontoInfo info in list)
                info.Unterkonten = UKNR.GetBySachkonto(info.MANDNR, info.KANZLEI, info.BETRIEBNR, info.FIBU, info.NR, con);
            return list;
        }
    }

    public class UKNRInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        public int FIBU { get; set; }
        public long SK_NR { get; set; }
        public int UKNR { get; set; }
        public string BEZEICHNUNG { get; set; }
    }

    /// <summary>Sub-accounts of a ledger account. Note the argument order: Betrieb before Fibu.</summary>
    public static class UKNR
    {
        private const string Keys = " where MANDNR=? and KANZLEI=? and BETRIEBNR=? and FIBU=? and SK_NR=?";

        /// <summary>The sub-account, or null.</summary>
        public static UKNRInfo GetById(int mandNr, int kanzlei, int betriebNr, int fibu, long skNr, long uknr, OdbcConnection con)
        {
            UKNRInfo[] list = Read(con, "select * from SYS_UKNR" + Keys + " and UKNR=?", mandNr, kanzlei, betriebNr, fibu, skNr, uknr);
            return list.Length == 0 ? null : list[0];
        }

        internal static UKNRInfo[] GetBySachkonto(int mandNr, int kanzlei, int betriebNr, int fibu, long skNr, OdbcConnection con)
        {
            return Read(con, "select * from SYS_UKNR" + Keys + " order by UKNR", mandNr, kanzlei, betriebNr, fibu, skNr);
        }

        /// <summary>The new sub-account, or null when the number is taken.</summary>
        public static UKNRInfo Create(int mandNr, int kanzlei, int betriebNr, int fibu, long skNr, long uknr, string bezeichnung, OdbcConnection con)
        {
            if (GetById(mandNr, kanzlei, betriebNr, fibu, skNr, uknr, con) != null)
                return null;
            StubDb.Execute(con, "insert into SYS_UKNR (MANDNR, KANZLEI, BETRIEBNR, FIBU, SK_NR, UKNR, BEZEICHNUNG) values (?,?,?,?,?,?,?)",
                mandNr, kanzlei, betriebNr, fibu, skNr, (int)uknr, bezeichnung ?? "");
            return GetById(mandNr, kanzlei, betriebNr, fibu, skNr, uknr, con);
        }

        public static BoolResult Update(UKNRInfo info, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update SYS_UKNR set BEZEICHNUNG=?" + Keys + " and UKNR=?",
                info.BEZEICHNUNG ?? "", info.MANDNR, info.KANZLEI, info.BETRIEBNR, info.FIBU, info.SK_NR, info.UKNR);
            return n == 1 ? new BoolResult(true) : new BoolResult(false, "Das Unterkonto '" + info.UKNR + "' existiert nicht!");
        }

        public static BoolResult Delete(int mandNr, int kanzlei, int betriebNr, int fibu, long skNr, long uknr, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "delete from SYS_UKNR" + Keys + " and UKNR=?", mandNr, kanzlei, betriebNr, fibu, skNr, uknr);
            return n == 1 ? new BoolResult(true) : new BoolResult(false, "Das Unterkonto '" + uknr + "' existiert nicht!");
        }

        private static UKNRInfo[] Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<UKNRInfo>();
            using (var r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new UKNRInfo
                    {
                        MANDNR = Convert.ToInt32(r["MANDNR"]), KANZLEI = Convert.ToInt32(r["KANZLEI"]),
                        BETRIEBNR = Convert.ToInt32(r["BETRIEBNR"]), FIBU = Convert.ToInt32(r["FIBU"]),
                        SK_NR = Convert.ToInt64(r["SK_NR"]), UKNR = Convert.ToInt32(r["UKNR"]), BEZEICHNUNG = r["BEZEICHNUNG"] as string ?? ""
                    });
            }
            return list.ToArray();
        }
    }

    /// <summary>The accounting main index of a document: one SYS_BU_MAIN row.</summary>
    public class SysBuMainInfoBase
    {
        public string HEFT_ID { get; set; }
        public double BRUTTO { get; set; }
        public string BUTEXT { get; set; } = "";
        public long GKONTO { get; set; }
        public string KOST1 { get; set; }
        public string KOST2 { get; set; }
        public string KOSTMENGE { get; set; }
        public string BELEGFELD1 { get; set; } = "";
        public string BELEGFELD2 { get; set; }
        public string SL_BU { get; set; }
        public long KONTO { get; set; }
        public string KONTO_BEZ_ { get; set; } = "";
        public DateTime BELEGDATUM { get; set; }
    }

    public static class SysBuMain
    {
        /// <summary>The accounting main index of the archived document, or null when it has none.</summary>
        public static SysBuMainInfoBase GetFromArc(string docUID, OdbcConnection openCon)
        {
            return Uniarchiv.UACommon.IndexDb.Read<SysBuMainInfoBase>(openCon, "select * from SYS_BU_MAIN where HEFT_ID=?", docUID).FirstOrDefault();
        }
    }

    public class KostenStelleInfo
    {
        public string BEZEICHNUNG { get; set; }
        public CManageError Error { get; set; }
    }

    public static class CKostenStelle
    {
        /// <summary>Never null: Error is set when the cost centre of that kind does not exist.</summary>
        public static KostenStelleInfo GetByPKey(int mandNr, int kanzlei, int fibu, int betriebNr, string kostenstelle, int kostArt, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select BEZEICHNUNG from KOSTENSTELLEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=? and KOSTART=?",
                mandNr, kanzlei, fibu, betriebNr, kostenstelle ?? "", kostArt))
            {
                if (!r.Read())
                    return new KostenStelleInfo { Error = new CManageError("Die Kostenstelle '" + kostenstelle + "' existiert nicht!") };
                return new KostenStelleInfo { BEZEICHNUNG = r["BEZEICHNUNG"] as string ?? "" };
            }
        }
    }
}

