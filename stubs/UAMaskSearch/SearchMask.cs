// Stand-in for the UAMaskSearch library: saved search masks, their search fields (SYS_SUCHMASKE) and display
// fields (SYS_ANZEIGEMASKE); owner "**" marks a global mask.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using UAManagement.Helpers;

namespace UAMaskSearch
{
    /// <summary>Input kinds of search fields, coded as FELDER.ART.</summary>
    public enum MaskenInputType
    {
        eSingle = 0, eDate = 1, eMemo = 2, eBlob = 3, eDateTime = 14
    }

    /// <summary>A field of a search mask; Pos, Value and IstBaum are stored with the mask.</summary>
    public class SEARCH_FIELD
    {
        public string Feldname { get; set; }
        public string DisplayName { get; set; }
        public bool IstDatum { get; set; }
        public bool IstComboBox { get; set; }
        public bool IstBaum { get; set; }
        public int Pos { get; set; }
        public string Value { get; set; }
    }

    public class CUASearchMaskHeaderInfo
    {
        public string Name { get; set; }
        public string Owner { get; set; }
    }

    public static class CUASearchMask
    {
        private const string GLOBAL = "**";
        private static readonly string[] SYSTEM_FIELDS = { "A_Name", "A_Datum", "A_Zeit" };

        /// <summary>The user's own and the global masks, by name.</summary>
        public static CUASearchMaskHeaderInfo[] GetAllMaskNamesByUser(string kuerzel, string connStr)
        {
            return Query(connStr, "select MASKNAME, KUERZEL from SYS_SUCHMASKE where KUERZEL = ? or KUERZEL = ? union "
                    + "select MASKNAME, KUERZEL from SYS_ANZEIGEMASKE where KUERZEL = ? or KUERZEL = ? order by 1, 2",
                r => new CUASearchMaskHeaderInfo { Name = r["MASKNAME"].ToString(), Owner = r["KUERZEL"].ToString() }, kuerzel, GLOBAL, kuerzel, GLOBAL);
        }

        /// <summary>The display fields of the user's mask of that name, else of the global one; the system fields only if asked.</summary>
        public static SEARCH_FIELD[] GetDisplayFields4Mask(string maskName, bool withSysFields, string kuerzel, string connStr)
        {
            var fields = Query(connStr, "select FELDNAME, POS, (select max(ART) from FELDER where FELDER.NAME = SYS_ANZEIGEMASKE.FELDNAME) as ART "
                    + "from SYS_ANZEIGEMASKE where MASKNAME = ? and KUERZEL = ? order by POS",
                r =>
                {
                    int art = CDbFunctions.ConvertDBValueSafe<int>(r["ART"]);
                    return new SEARCH_FIELD
                    {
                        Feldname = r["FELDNAME"].ToString(), DisplayName = r["FELDNAME"].ToString(), Pos = CDbFunctions.ConvertDBValueSafe<int>(r["POS"]),
                        IstDatum = art == (int)MaskenInputType.eDate || art == (int)MaskenInputType.eDateTime || r["FELDNAME"].ToString() == "A_Datum",
                        IstComboBox = art == 9 || art == 10
                    };
                }, maskName, Owner(maskName, kuerzel, connStr));
            return fields.Where(f => withSysFields || !SYSTEM_FIELDS.Contains(f.Feldname)).ToArray();
        }

        /// <summary>The search fields, with their stored values, of the user's mask of that name, else of the global one.</summary>
        public static SEARCH_FIELD[] GetSearchFields4Mask(string maskName, string kuerzel, string connStr)
        {
            return Query(connStr, "select FELDNAME, POS, VALUE, IST_DATUM, IST_COMBOBOX, IST_BAUM from SYS_SUCHMASKE where MASKNAME = ? and KUERZEL = ? order by POS",
                r => new SEARCH_FIELD
                {
                    Feldname = r["FELDNAME"].ToString(), DisplayName = r["FELDNAME"].ToString(), Pos = CDbFunctions.ConvertDBValueSafe<int>(r["POS"]),
                    Value = r["VALUE"].ToString(), IstDatum = CDbFunctions.ConvertDBValueSafe<int>(r["IST_DATUM"]) == 1,
                    IstComboBox = CDbFunctions.ConvertDBValueSafe<int>(r["IST_COMBOBOX"]) == 1, IstBaum = CDbFunctions.ConvertDBValueSafe<int>(r["IST_BAUM"]) == 1
                }, maskName, Owner(maskName, kuerzel, connStr));
        }

        /// <summary>A mask of that name (of any owner, the first by owner), or null.</summary>
        public static CUASearchMaskHeaderInfo GetMaskByName(string maskName, string connStr)
        {
            return Query(connStr, "select KUERZEL from SYS_SUCHMASKE where MASKNAME = ? union select KUERZEL from SYS_ANZEIGEMASKE where MASKNAME = ? order by 1",
                r => new CUASearchMaskHeaderInfo { Name = maskName, Owner = r["KUERZEL"].ToString() }, maskName, maskName).FirstOrDefault();
        }

        public static bool IsMaskNameWasPublished(string maskName, string connStr)
        {
            return Exists(maskName, GLOBAL, connStr);
        }

        /// <summary>Makes the mask global under its name.</summary>
        public static bool Publish(CUASearchMaskHeaderInfo mask, string connStr)
        {
            return Execute(connStr, "update SYS_SUCHMASKE set KUERZEL = ? where MASKNAME = ? and KUERZEL = ?", GLOBAL, mask.Name, mask.Owner)
                + Execute(connStr, "update SYS_ANZEIGEMASKE set KUERZEL = ? where MASKNAME = ? and KUERZEL = ?", GLOBAL, mask.Name, mask.Owner) > 0;
        }

        /// <summary>Copies the mask to the new name and owner, replacing a mask there; false when the mask does not exist.</summary>
        public static bool SaveAs(CUASearchMaskHeaderInfo mask, string newName, string newOwner, string connStr)
        {
            if (!Exists(mask.Name, mask.Owner, connStr))
                return false;
            if (mask.Name == newName && mask.Owner == newOwner)
                return true;
            DeleteSearchMask(newName, newOwner, connStr);
            Execute(connStr, "insert into SYS_SUCHMASKE (MASKNAME, KUERZEL, FELDNAME, POS, VALUE, IST_DATUM, IST_COMBOBOX, IST_BAUM) "
                + "select ?, ?, FELDNAME, POS, VALUE, IST_DATUM, IST_COMBOBOX, IST_BAUM from SYS_SUCHMASKE where MASKNAME = ? and KUERZEL = ?", newName, newOwner, mask.Name, mask.Owner);
            Execute(connStr, "insert into SYS_ANZEIGEMASKE (MASKNAME, KUERZEL, FELDNAME, POS) "
                + "select ?, ?, FELDNAME, POS from SYS_ANZEIGEMASKE where MASKNAME = ? and KUERZEL = ?", newName, newOwner, mask.Name, mask.Owner);
            return true;
        }

        public static bool DeleteSearchMask(string maskName, string owner, string connStr)
        {
            Execute(connStr, "delete from SYS_SUCHMASKE where MASKNAME = ? and KUERZEL = ?", maskName, owner);
            Execute(connStr, "delete from SYS_ANZEIGEMASKE where MASKNAME = ? and KUERZEL = ?", maskName, owner);
            return true;
        }

        private static bool Exists(string maskName, string owner, string connStr)
        {
            return GetAllMaskNamesByUser(owner, connStr).Any(m => m.Name == maskName && m.Owner == owner);
        }

        private static string Owner(string maskName, string kuerzel, string connStr)
        {
            return Exists(maskName, kuerzel, connStr) ? kuerzel : GLOBAL;
        }

        private static T[] Query<T>(string connStr, string sql, System.Func<OdbcDataReader, T> read, params object[] values)
        {
            var result = new List<T>();
            using (var con = new OdbcConnection(connStr))
            using (var reader = UAManagement.StubDb.Read(con, sql, values))
                while (reader.Read())
                    result.Add(read(reader));
            return result.ToArray();
        }

        private static int Execute(string connStr, string sql, params object[] values)
        {
            using (var con = new OdbcConnection(connStr))
                return UAManagement.StubDb.Execute(con, sql, values);
        }
    }
}

namespace UAMaskSearch.ServerCore.Extensions
{
    /// <summary>The library's namespace of search-server extensions; the project calls nothing of it.</summary>
    internal static class NamespaceMarker
    {
    }
}
