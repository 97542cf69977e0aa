// Stand-in for UAManagement.Archiv: the archive search engine (SuchTabTypedExt over SYS_SUCHTAB and the user's
// folders), field descriptions and list entries (FELDER, FELDLISTE), the custom input-mask file, the folders a
// user may read (<KUERZEL>_ORDNER), the capture masks of the accounting systems (FIB_ERFASSUNGSMASKEN, one row per
// field) and the system invoice folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using common_cs;
using Uniarchiv.Context;

namespace UAManagement.Archiv
{
    /// <summary>Kinds of index fields (FELDER.ART).</summary>
    public enum enumMaskenElemente
    {
        eSingle = 0, eDate = 1, eMemo = 2, eBlob = 3, eNotSave = 4, eRecordNumber = 5, eSingleDouble = 6, eEMail = 7,
        eURL = 8, eBinary = 11, ePasswort = 12, eCalcNumber = 13, eDateTime = 14, eCalcDate = 15, eCombined = 16
    }

    /// <summary>A column of the search table: _internName is the SYS_SUCHTAB column, _externName the display name.</summary>
    public class FelderbeschrBase
    {
        public int _art;
        public string _externName;
        public string _internName;

        public string InternName { get { return _internName; } }
    }

    /// <summary>Settings of the search engine for the logged-in user.</summary>
    public class STT_GLB_SETTINGS
    {
        public string ConnStrUD { get; set; }
        public DBType DbType { get; set; }
        public bool FieldRightEnabled { get; set; }
        public bool UA_VIEW_LAST_YEAR_LIMIT { get; set; }
        public bool UV_SEARCH_LIKE_HINT { get; set; }
        public string StrKuerzel { get; set; }
        public bool ShowFibuDeleted { get; set; }
    }

    /// <summary>
    /// Search result over SYS_SUCHTAB in the folders of the user: the result fields come first, in their order.
    /// The constructor runs the search through the virtual BuildSQLQueryAndExecute.
    /// </summary>
    public class SuchTabTypedExt : DataTable
    {
        private const string STD_ORDER = "order by A_DATUM desc, A_ZEIT desc";
        private readonly FelderbeschrBase[] _resFields;
        private readonly Tuple<FelderbeschrBase, string>[] _dataFilter;

        public SuchTabTypedExt(FelderbeschrBase[] resFields, Tuple<FelderbeschrBase, string>[] tDataFilter, string sCustomFilter, int iLimit,
            bool bSearchAllRevisionDocs, STT_GLB_SETTINGS userContext, bool bSilentMode)
        {
            _resFields = resFields;
            _dataFilter = tDataFilter ?? new Tuple<FelderbeschrBase, string>[0];
            CustumDataFilter = sCustomFilter;
            Limit = iLimit;
            SearchAllRevisionDocs = bSearchAllRevisionDocs;
            using (var conn = new OdbcConnection(userContext.ConnStrUD))
            {
                conn.Open();
                using (var tmp = TempTableHandler.Create_TAB_V_KUERZEL_ORDNER_EXT(userContext.DbType, userContext.StrKuerzel, conn))
                    BuildSQLQueryAndExecute(conn, tmp);
            }
        }

        protected string CustumDataFilter { get; private set; }
        protected int Limit { get; private set; }
        protected bool SearchAllRevisionDocs { get; private set; }

        public bool IsColumnExist(string columnName)
        {
            return Columns.Contains(columnName);
        }

        /// <summary>True when the column is missing or no row has a value in it.</summary>
        public bool IsColumnEmpty(string columnName)
        {
            return !Columns.Contains(columnName) || Rows.Cast<DataRow>().All(r => r[columnName].ToString().Length == 0);
        }

        protected virtual void BuildSQLQueryAndExecute(OdbcConnection conn, TempTableHandler TMP_V_KUERZEL_ORDNER_EXT)
        {
            using (var cmd = new OdbcCommand(BuildQuery(CustumDataFilter, Limit, SearchAllRevisionDocs, TMP_V_KUERZEL_ORDNER_EXT), conn))
            using (var reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    Columns.Add(_resFields != null && i < _resFields.Length ? _resFields[i]._internName : reader.GetName(i), reader.GetFieldType(i));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    Rows.Add(values);
                }
            }
        }

        /// <summary>
        /// The search as one SELECT (usable as a derived table): the result fields (all columns if none) of the
        /// documents in the user's folders that match the field filters and the custom filter, the newest revisions
        /// only unless asked, ordered by sCustomOrder or the standard order, at most iLimit rows (0: no limit).
        /// AROEXT is the folder path "archive:shelf:folder", FULLNAME the archivist's name.
        /// </summary>
        protected virtual string BuildQuery(string sCustumDataFilter, int iLimit, bool bSearchAllRevisionDocs, TempTableHandler TMP_V_KUERZEL_ORDNER_EXT,
            bool bUseStdSort = true, string sCustomOrder = "")
        {
            var where = new List<string> { "ARO in (select ARO from " + TMP_V_KUERZEL_ORDNER_EXT.TableName + ")" };
            if (!bSearchAllRevisionDocs)
                where.Add("ISNULL(ALTE_REVISION, 0) = 0");
            where.AddRange(_dataFilter.Select(f => FilterCondition(f.Item1, f.Item2)));
            if (!string.IsNullOrEmpty(sCustumDataFilter))
                where.Add("(" + sCustumDataFilter + ")");
            string order = !string.IsNullOrEmpty(sCustomOrder) ? sCustomOrder : bUseStdSort ? STD_ORDER : "";
            string columns = _resFields == null ? "*" : string.Join(", ", _resFields.Select(f => f._internName));
            return "select " + columns + " from (select SYS_SUCHTAB.*, ARCHIVE.BESCHR + ':' + REGALE.BESCHR + ':' + ORDNER.BESCHR as AROEXT, BENUTZER.NAME as FULLNAME"
                + " from SYS_SUCHTAB left join ORDNER on ORDNER.ARO = SYS_SUCHTAB.ARO left join ARCHIVE on ARCHIVE.ANAME = ORDNER.ANAME"
                + " left join REGALE on REGALE.RNAME = ORDNER.RNAME left join BENUTZER on BENUTZER.KUERZEL = SYS_SUCHTAB.ARCHIVAR) as SUCHTAB"
                + " where " + string.Join(" and ", where) + " " + order + (iLimit > 0 ? " limit " + iLimit : "");
        }

        /// <summary>Date fields: the day (dd.MM.yyyy); other fields: the text, * as wildcard.</summary>
        private static string FilterCondition(FelderbeschrBase field, string value)
        {
            DateTime date;
            if ((field._art == (int)enumMaskenElemente.eDate || field._art == (int)enumMaskenElemente.eDateTime) && DateTime.TryParse(value, out date))
                return field._internName + " = '" + date.ToString("yyyy-MM-dd") + "'";
            string text = "'" + value.Replace("'", "''").Replace('*', '%') + "'";
            return value.Contains("*")
                ? "UPPER(CAST(" + field._internName + " AS VARCHAR(1000))) like UPPER(" + text + ")"
                : "CAST(" + field._internName + " AS VARCHAR(1000)) = " + text;
        }
    }

    public class FieldElement
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Label { get; set; }
        [XmlAttribute]
        public int TabIndex { get; set; }
        [XmlAttribute]
        public int XA { get; set; }
        [XmlAttribute]
        public int XE { get; set; }
        [XmlAttribute]
        public int YA { get; set; }
        [XmlAttribute]
        public int YE { get; set; }
    }

    /// <summary>Custom web input mask: &lt;FieldInputMaskConfig&gt;&lt;Fields&gt;&lt;FieldElement Name="" Label="" TabIndex="" XA="" …/&gt;…</summary>
    public class FieldInputMaskConfig
    {
        public FieldElement[] Fields { get; set; }
    }

    public static class Feld
    {
        /// <summary>The entries of a list field, in order.</summary>
        public static string[] GetListFieldEntries(OdbcConnection openCon, string fieldName)
        {
            var entries = new List<string>();
            using (var reader = StubDb.Read(openCon, "select EINTRAG from FELDLISTE where FELDNAME = ? order by POS", fieldName))
                while (reader.Read())
                    entries.Add(reader["EINTRAG"].ToString());
            return entries.ToArray();
        }

        /// <summary>The custom input mask of the file, or null when it is missing or unreadable.</summary>
        public static FieldInputMaskConfig GetFieldInputMaskConfigData(string filePath)
        {
            try
            {
                using (var stream = File.OpenRead(filePath))
                    return (FieldInputMaskConfig)new XmlSerializer(typeof(FieldInputMaskConfig)).Deserialize(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The fields in mask order: top to bottom, then left to right.</summary>
        public static FeldInfo[] OrderByMaskPosition(FeldInfo[] felder)
        {
            return felder.OrderBy(f => f.YA).ThenBy(f => f.XA).ToArray();
        }

        /// <summary>The index fields of the folder (none for an unknown one). The two flags do not change what is read.</summary>
        public static FeldInfo[] GetByOrdner(string aro, OdbcConnection con, bool b1, bool b2)
        {
            return ArchivDb.ReadFelder(con, "select * from FELDER where ARO=? order by ID", aro ?? "");
        }
    }

    public class ErfMaskeInfo
    {
        public string ERFASSUNGSNAME { get; set; }
        public FeldInfo[] Felder { get; set; }
    }

    public static class ErfMaske
    {
        /// <summary>The capture mask of that ERFASSUNGSNAME with its fields; mask null when it has none. The last two arguments do not change what is read.</summary>
        public static bool GetByName(string maskName, OdbcConnection con, out ErfMaskeInfo mask, bool b = true, int n = 1)
        {
            FeldInfo[] felder = ArchivDb.ReadFelder(con, "select FIB_ERFASSUNGSMASKEN.*, '' as ARO from FIB_ERFASSUNGSMASKEN where ERFASSUNGSNAME=? order by ID", maskName ?? "");
            mask = felder.Length == 0 ? null : new ErfMaskeInfo { ERFASSUNGSNAME = maskName, Felder = felder };
            return mask != null;
        }
    }

    public class OrdnerInfo
    {
        public string ARO { get; set; }
        public string ANAME { get; set; }
        public string RNAME { get; set; }
        public string BESCHR { get; set; }
    }

    public class OrdnerInfos
    {
        public OrdnerInfo[] Result { get; set; }
    }

    public static class Ordner
    {
        /// <summary>True for the invoice folder of a client company, MANDANTEN:&lt;client number, 8 digits&gt;:RECHNUNGEN.</summary>
        public static bool IsSystemRechnungsordner(string zielAro)
        {
            return Regex.IsMatch(zielAro ?? "", @"^MANDANTEN:\d{8}:RECHNUNGEN$", RegexOptions.IgnoreCase);
        }

        /// <summary>The folders of the user's folder table &lt;KUERZEL&gt;_ORDNER; none for a Kuerzel that is not a plain name.</summary>
        public static OrdnerInfos GetAROByUserWithReadRights(string kuerzel, OdbcConnection openCon, bool b1, bool b2, bool b3)
        {
            var result = new List<OrdnerInfo>();
            if (!string.IsNullOrEmpty(kuerzel) && kuerzel.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                string sql = "select ORDNER.ARO, ORDNER.ANAME, ORDNER.RNAME, ORDNER.BESCHR from " + kuerzel + "_ORDNER join ORDNER on ORDNER.ARO = "
                    + kuerzel + "_ORDNER.ARO order by ORDNER.ARO";
                using (var reader = StubDb.Read(openCon, sql))
                    while (reader.Read())
                        result.Add(new OrdnerInfo { ARO = reader["ARO"].ToString(), ANAME = reader["ANAME"].ToString(), RNAME = reader["RNAME"].ToString(), BESCHR = reader["BESCHR"].ToString() });
            }
            return new OrdnerInfos { Result = result.ToArray() };
        }
    }

    /// <summary>An index field placed on the web input mask.</summary>
    public class FeldInfo
    {
        public int APPENDED_FLAG { get; set; }
        public string ARO { get; set; }
        public int ART { get; set; }
        /// <summary>The key of the field in the archive index, if it differs from the name.</summary>
        public string ArcIdxKey { get; set; }
        public string BESCHREIBUNG { get; set; }
        public string[] DESCRIPTION_LIST_ENTRIES { get; set; }
        public int EXT_ART { get; set; }
        public int Id { get; set; }
        public string INDEX_BEZ { get; set; }
        public string INFO { get; set; }
        /// <summary>The field must be filled in the workflow (WF_PFLICHTFELDER of the template).</summary>
        public bool IsPflichtField { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string TAG { get; set; }
        public int XA { get; set; }
        public int XE { get; set; }
        public int YA { get; set; }
        public int YE { get; set; }
    }

    /// <summary>A workflow data field placed on the web question form (ART 9 list, 100/101 tall, 102 shows VALUE).</summary>
    public class WFFieldInfo : FeldInfo
    {
        public string FeldID { get; set; }
        public string VALUE { get; set; }
        public string DocID { get; set; }
        public string ARCFIELD { get; set; }
        public int DMSFieldTipe { get; set; }
        public int DMSExecutionType { get; set; }
        public string[] PflichtFelder { get; set; }
        public string[] LIST_ENTRIES { get; set; }
    }

    internal static class ArchivDb
    {
        /// <summary>Rows of FELDER or FIB_ERFASSUNGSMASKEN as fields: TAG and Label are the name, ArcIdxKey the INDEX_BEZ.</summary>
        public static FeldInfo[] ReadFelder(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<FeldInfo>();
            using (var r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                {
                    string name = r["NAME"] as string ?? "";
                    list.Add(new FeldInfo
                    {
                        Id = Convert.ToInt32(r["ID"]), ARO = r["ARO"] as string ?? "", Name = name, Label = name, TAG = name,
                        INDEX_BEZ = r["INDEX_BEZ"] as string ?? "", ArcIdxKey = r["INDEX_BEZ"] as string ?? "",
                        ART = Int(r["ART"]), EXT_ART = Int(r["EXT_ART"]),
                        XA = Int(r["XA"]), XE = Int(r["XE"]), YA = Int(r["YA"]), YE = Int(r["YE"]),
                        BESCHREIBUNG = r["BESCHREIBUNG"] as string ?? "", INFO = r["INFO"] as string ?? ""
                    });
                }
            }
            return list.ToArray();
        }

        private static int Int(object value)
        {
            return value is DBNull ? 0 : Convert.ToInt32(value);
        }
    }
}
