// Stand-in for the case part of the UAManagement library (UAManagement.Vorgang): case entries (SYS_DMS_INFO2).
using System;
using System.Data.Odbc;

namespace UAManagement.Vorgang
{
    public class SysDmsInfo2Info
    {
        public string U_ID { get; set; }
        public string ARO { get; set; }
        public string FOLDER_ID { get; set; }
        /// <summary>The recipient: a user's Kuerzel or a group name, as EMPFAENGER_ART tells.</summary>
        public string AN { get; set; }
        public int ART { get; set; }
        public string BETREFF { get; set; }
        public int EMPFAENGER_ART { get; set; }
        public string ERSTELLER { get; set; }
        public DateTime ERSTELLT { get; set; }
        public DateTime FAELLIG { get; set; }
        public DateTime LETZTE_AENDERUNG { get; set; }
        public string FIX { get; set; }
        public string VERLAUF { get; set; }
        public int VERSION { get; set; }
        public int WICHTIGKEIT { get; set; }
        public string ANSICHT { get; set; }
        public int NEU { get; set; }
        public int BETRIEBNR { get; set; }
        public int KANZLEI { get; set; }
        public int MANDANTENNR { get; set; }
        public string MANDANTNAME { get; set; }
        public int MODUL { get; set; }
        public string INFO { get; set; }
    }

    public static class SysDmsInfo2
    {
        /// <summary>Writes a new case entry; Result false with Error when it cannot be written.</summary>
        public static BoolResult WriteEntry(SysDmsInfo2Info e, OdbcConnection con)
        {
            try
            {
                StubDb.Execute(con, "insert into SYS_DMS_INFO2 (U_ID, ARO, FOLDER_ID, AN, ART, BETREFF, EMPFAENGER_ART, ERSTELLER, ERSTELLT, FAELLIG, LETZTE_AENDERUNG, FIX, VERLAUF, VERSION, WICHTIGKEIT, ANSICHT, NEU, BETRIEBNR, KANZLEI, MANDANTENNR, MANDANTNAME, MODUL, INFO) values (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    e.U_ID, e.ARO ?? "", e.FOLDER_ID ?? "", e.AN ?? "", e.ART, e.BETREFF ?? "", e.EMPFAENGER_ART, e.ERSTELLER ?? "", e.ERSTELLT, e.FAELLIG,
                    e.LETZTE_AENDERUNG, e.FIX ?? "", e.VERLAUF ?? "", e.VERSION, e.WICHTIGKEIT, e.ANSICHT ?? "", e.NEU, e.BETRIEBNR, e.KANZLEI,
                    e.MANDANTENNR, e.MANDANTNAME ?? "", e.MODUL, e.INFO ?? "");
                return new BoolResult(true);
            }
            catch (OdbcException ex)
            {
                return new BoolResult(false, ex.Message);
            }
        }
    }
}
