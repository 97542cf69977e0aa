// Stand-in for the accounting part of the UAManagement library (UAManagement.Fibu): client companies and the
// users' rights on them (MANDANTEN, MANDANTENRECHTE), ledger accounts (KONTEN) and their sub-accounts (SYS_UKNR),
// cost centres (KOSTENSTELLEN) and the accounting main index of a document, also of an archived one (SYS_BU_MAIN,
// see Uniarchiv.UACommon.SysBuMainIndex). A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data;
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

    public static class Mandant
    {
        /// <summary>The client companies of the Fibu on which the user has a right, by number; none for an unknown user.</summary>
        public static MandatBasisInfos GetByFibuUser(string kuerzel, int fibu, OdbcConnection con)
        {
            var list = new List<MandatBasisInfo>();
            using (var r = FibuDb.Read(con, @"select m.MANDNR, m.KANZLEI, m.FIBU, m.BESCHR from MANDANTEN m join MANDANTENRECHTE r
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
    }

    /// <summary>The accounting main index of a document: one SYS_BU_MAIN row.</summary>
    public class SysBuMainInfoBase
    {
        public string HEFT_ID { get; set; }
        public double BRUTTO { get; set; }
        public string BUTEXT { get; set; }
        public long GKONTO { get; set; }
        public string KOST1 { get; set; }
        public string KOST2 { get; set; }
        public string KOSTMENGE { get; set; }
        public string BELEGFELD1 { get; set; }
        public string BELEGFELD2 { get; set; }
        public string SL_BU { get; set; }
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
            using (var r = FibuDb.Read(con, "select BEZEICHNUNG from KOSTENSTELLEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=? and KOSTART=?",
                mandNr, kanzlei, fibu, betriebNr, kostenstelle ?? "", kostArt))
            {
                if (!r.Read())
                    return new KostenStelleInfo { Error = new CManageError("Die Kostenstelle '" + kostenstelle + "' existiert nicht!") };
                return new KostenStelleInfo { BEZEICHNUNG = r["BEZEICHNUNG"] as string ?? "" };
            }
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

    public static class SachKonto
    {
        private const string Keys = " where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=?";

        /// <summary>The account with its sub-accounts, or null.</summary>
        public static SachKontoInfo GetById(int mandNr, int kanzlei, int fibu, int betriebNr, long nr, OdbcConnection con)
        {
            List<SachKontoInfo> list = Read(con, "select * from KONTEN" + Keys + " and NR=?", mandNr, kanzlei, fibu, betriebNr, nr);
            return list.Count == 0 ? null : list[0];
        }

        private static List<SachKontoInfo> Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<SachKontoInfo>();
            using (var r = FibuDb.Read(con, sql, values))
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

        internal static UKNRInfo[] GetBySachkonto(int mandNr, int kanzlei, int betriebNr, int fibu, long skNr, OdbcConnection con)
        {
            var list = new List<UKNRInfo>();
            using (var r = FibuDb.Read(con, "select * from SYS_UKNR" + Keys + " order by UKNR", mandNr, kanzlei, betriebNr, fibu, skNr))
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

    /// <summary>Commands with ? parameters on a connection that is opened if it was handed over closed.</summary>
    internal static class FibuDb
    {
        private static OdbcCommand Command(OdbcConnection con, string sql, object[] values)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand(sql, con);
            foreach (object value in values)
                cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value);
            return cmd;
        }

        public static OdbcDataReader Read(OdbcConnection con, string sql, params object[] values)
        {
            return Command(con, sql, values).ExecuteReader();
        }

        public static int Execute(OdbcConnection con, string sql, params object[] values)
        {
            using (var cmd = Command(con, sql, values))
                return cmd.ExecuteNonQuery();
        }
    }
}
