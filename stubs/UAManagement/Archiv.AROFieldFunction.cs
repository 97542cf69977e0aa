// Stand-in for UAManagement.Archiv.AROFieldFunction: the field descriptions of a folder's mask (FELDER).
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Helpers;

namespace UAManagement.Archiv.AROFieldFunction
{
    public class Feldbeschreibung
    {
        public int Appended_Flag;
        public int art;
        public string szBeschreibung;
        public string[] DescriptionListItems;
        public int ExtArt;
        public int ID;
        public string InternName;
        public string szInfo;
        public string szName;
        public int xa, xe, ya, ye;
    }

    public static class CAROFieldHelpers
    {
        public enum FieldSelectType { OrderByYA }

        /// <summary>The fields of the folder with their list entries, sorted by their top edge.</summary>
        public static List<Feldbeschreibung> GetFildsDescriptionListSorted(string aro, string connStr, bool b, FieldSelectType selectType)
        {
            var fields = new List<Feldbeschreibung>();
            using (var con = new OdbcConnection(connStr))
            {
                con.Open();
                using (var r = StubDb.Read(con, "select * from FELDER where ARO = ? order by YA, XA", aro))
                    while (r.Read())
                        fields.Add(new Feldbeschreibung
                        {
                            ID = Int(r["ID"]), szName = r["NAME"].ToString(), InternName = r["INDEX_BEZ"].ToString(),
                            art = Int(r["ART"]), ExtArt = Int(r["EXT_ART"]), Appended_Flag = Int(r["APPENDED_FLAG"]),
                            szBeschreibung = r["BESCHREIBUNG"].ToString(), szInfo = r["INFO"].ToString(),
                            xa = Int(r["XA"]), xe = Int(r["XE"]), ya = Int(r["YA"]), ye = Int(r["YE"])
                        });
                foreach (var field in fields)
                    field.DescriptionListItems = Feld.GetListFieldEntries(con, field.szName);
            }
            return fields;
        }

        private static int Int(object value)
        {
            return CDbFunctions.ConvertDBValueSafe<int>(value);
        }
    }
}
