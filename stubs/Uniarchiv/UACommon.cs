// Stand-in for the document index part of the Uniarchiv.UACommon library: the index fields of a capture document
// (SYS_INDEX, one row per field), its resubmission dates (SYS_WIEDERVORLAGE) and its accounting main index
// (SYS_BU_MAIN, one row per document). A connection handed over closed is opened. Also the workflow field value
// the web client reads and sends back (WFIndexInfo).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using UAManagement;
using UAManagement.Context;
using UAManagement.Fibu;
using UAManagement.Helpers;
using UAManagement.Wiedervorlage;

namespace Uniarchiv.UACommon
{
    public class SysDocIndex : ExtendedDocIndex.IExtendedDocIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;
        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();
        private SysWiedervorlageInfos _wiedervorlagen;

        public SysDocIndex(CBaseSystemContext ctx, string docId)
        {
            _ctx = ctx;
            _docId = docId;
        }

        /// <summary>True after a load of a document that exists.</summary>
        public bool IsLoaded { get; private set; }

        public void Load()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
                ((ExtendedDocIndex.IExtendedDocIndex)this).Load(con);
        }

        void ExtendedDocIndex.IExtendedDocIndex.Load(OdbcConnection con)
        {
            _fields.Clear();
            using (OdbcDataReader r = StubDb.Read(con, "select FELDNAME, WERT from SYS_INDEX where HEFT_ID=?", _docId))
            {
                while (r.Read())
                    _fields[(string)r["FELDNAME"]] = r["WERT"] as string ?? "";
            }
            var list = new List<SysWiedervorlageInfo>();
            using (OdbcDataReader r = StubDb.Read(con, "select UID, WV_DATUM from SYS_WIEDERVORLAGE where HEFT_ID=? order by WV_DATUM, UID", _docId))
            {
                while (r.Read())
                    list.Add(new SysWiedervorlageInfo { UID = (string)r["UID"], WV_DATUM = (DateTime)r["WV_DATUM"] });
            }
            _wiedervorlagen = new SysWiedervorlageInfos { Result = list.ToArray() };
            using (OdbcDataReader r = StubDb.Read(con, "select ID from SYS_DMS_HEFT where ID=?", _docId))
                IsLoaded = r.Read();
        }

        /// <summary>The field's value, empty when the document has no such field.</summary>
        public string GetIndexField(string fieldName)
        {
            string value;
            return _fields.TryGetValue(fieldName, out value) ? value : "";
        }

        /// <summary>Sets the value in memory; Save stores it.</summary>
        public void SetIndexField(string fieldName, string value)
        {
            _fields[fieldName] = value ?? "";
        }

        public StringKeyValuePaarInfo[] GetInfoData()
        {
            return _fields.Select(f => new StringKeyValuePaarInfo { DicKey = f.Key, DicValue = f.Value }).ToArray();
        }

        public SysWiedervorlageInfos GetWiedervorlageInfos()
        {
            return _wiedervorlagen;
        }

        /// <summary>Replaces the resubmissions (written by Save).</summary>
        public void SetWiedervorlageInfos(SysWiedervorlageInfos infos)
        {
            _wiedervorlagen = infos;
        }

        /// <summary>Writes the document's resubmissions (the index fields cannot be changed here).</summary>
        public void Save()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            {
                con.Open();
                StubDb.Execute(con, "delete from SYS_WIEDERVORLAGE where HEFT_ID=?", _docId);
                if (_wiedervorlagen != null && _wiedervorlagen.Result != null)
                    foreach (SysWiedervorlageInfo wv in _wiedervorlagen.Result)
                        StubDb.Execute(con, "insert into SYS_WIEDERVORLAGE (HEFT_ID, UID, WV_DATUM) values (?,?,?)",
                            _docId, string.IsNullOrEmpty(wv.UID) ? Guid.NewGuid().ToString("N") : wv.UID, wv.WV_DATUM);
            }
        }

        /// <summary>Replaces the document's SYS_INDEX rows by the fields in memory.</summary>
        public void Save(OdbcConnection con)
        {
            IndexDb.Execute(con, "delete from SYS_INDEX where HEFT_ID=?", _docId);
            foreach (KeyValuePair<string, string> field in _fields)
                IndexDb.Execute(con, "insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values (?,?,?)", _docId, field.Key, field.Value);
        }
    }

    /// <summary>The accounting main index of a document: Data is null when it has none.</summary>
    public class SysBuMainIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;

        public SysBuMainIndex(CBaseSystemContext ctx, string docId)
        {
            _ctx = ctx;
            _docId = docId;
        }

        public SysBuMainInfoBase Data { get; set; }

        public void Load()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
                Load(con);
        }

        public void Load(OdbcConnection con)
        {
            Data = IndexDb.Read<SysBuMainInfoBase>(con, "select * from SYS_BU_MAIN where HEFT_ID=?", _docId).FirstOrDefault();
        }

        public SysBuMainInfoBase GetInfoData()
        {
            return Data;
        }

        /// <summary>
        /// Sets the booking fields from the document index values of fields named like them ("Belegfeld 1", "Kost 1",
        /// …, and Umsatz, Gegenkonto, Buchungstext, Datum, Konto); amounts and dates in the culture of the context.
        /// </summary>
        public void SetFromDocIndex(SysDocIndex docIndex)
        {
            if (Data == null)
                Data = new SysBuMainInfoBase { HEFT_ID = _docId };
            foreach (StringKeyValuePaarInfo field in docIndex.GetInfoData())
            {
                string value = field.DicValue ?? "";
                switch (field.DicKey.Replace(" ", "").ToUpperInvariant())
                {
                    case "UMSATZ":
                    case "BRUTTO":
                        double brutto;
                        Data.BRUTTO = double.TryParse(value, System.Globalization.NumberStyles.Number, _ctx.CurrentCultureInfo, out brutto) ? brutto : 0;
                        break;
                    case "GEGENKONTO":
                    case "GKONTO":
                        long konto;
                        int uknr;
                        common_cs.CHelpers.SplitGKonto(value, out konto, out uknr);
                        Data.GKONTO = konto;
                        break;
                    case "BUCHUNGSTEXT":
                    case "BUTEXT": Data.BUTEXT = value; break;
                    case "DATUM":
                        DateTime datum;
                        Data.BELEGDATUM = DateTime.TryParse(value, _ctx.CurrentCultureInfo, System.Globalization.DateTimeStyles.None, out datum) ? datum : DateTime.MinValue;
                        break;
                    case "KONTO":
                        long nKonto;
                        Data.KONTO = long.TryParse(value, out nKonto) ? nKonto : 0;
                        break;
                    case "KOST1": Data.KOST1 = value; break;
                    case "KOST2": Data.KOST2 = value; break;
                    case "KOSTMENGE": Data.KOSTMENGE = value; break;
                    case "BELEGFELD1": Data.BELEGFELD1 = value; break;
                    case "BELEGFELD2": Data.BELEGFELD2 = value; break;
                    case "SL_BU": Data.SL_BU = value; break;
                }
            }
        }

        /// <summary>
        /// Replaces the document's SYS_BU_MAIN row by Data (none when Data is null), with the name of the personal account
        /// KONTO of the document's stack client (empty when there is none).
        /// </summary>
        public void Save(OdbcConnection con)
        {
            IndexDb.Execute(con, "delete from SYS_BU_MAIN where HEFT_ID=?", _docId);
            if (Data != null)
            {
                Data.HEFT_ID = _docId;
                Data.KONTO_BEZ_ = StubDb.Scalar(con, @"select l.BEZEICHNUNG from SYS_DMS_HEFT h join SYS_MAPPEN m on m.ID = h.MAPPEN_ID join SYS_STAPEL s on s.ID = m.STAPEL_ID
                    join LIEFERANTEN l on l.MANDNR = s.MANDNR and l.KANZLEI = s.KANZLEI and l.BETRIEBNR = s.BETRIEBNR where h.ID = ? and l.FIBU = ? and l.NR = ?", _docId, (int)_ctx.ConContext.Fibu, Data.KONTO) as string ?? "";
                IndexDb.Insert(con, "SYS_BU_MAIN", Data);
            }
        }
    }

    /// <summary>Rows as objects: one column per public property of the same name.</summary>
    internal static class IndexDb
    {
        private static OdbcCommand Command(OdbcConnection con, string sql, IEnumerable<object> values)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand(sql, con);
            foreach (object value in values)
                cmd.Parameters.Add(Parameter(cmd.Parameters.Count, value == null ? typeof(string) : value.GetType(), value));
            return cmd;
        }

        private static OdbcParameter Parameter(int n, Type type, object value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            OdbcType odbcType = type == typeof(DateTime) ? OdbcType.DateTime : type == typeof(double) ? OdbcType.Double
                : type == typeof(long) ? OdbcType.BigInt : type == typeof(int) ? OdbcType.Int : OdbcType.NVarChar;
            return new OdbcParameter("@p" + n, odbcType) { Value = value ?? DBNull.Value };
        }

        public static int Execute(OdbcConnection con, string sql, params object[] values)
        {
            using (var cmd = Command(con, sql, values))
                return cmd.ExecuteNonQuery();
        }

        public static List<T> Read<T>(OdbcConnection con, string sql, params object[] values) where T : new()
        {
            var list = new List<T>();
            using (var cmd = Command(con, sql, values))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var row = new T();
                    foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                    {
                        object value = r[property.Name];
                        if (!(value is DBNull))
                            property.SetValue(row, Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                    }
                    list.Add(row);
                }
            }
            return list;
        }

        /// <summary>The columns are the properties of T, also for a row of a derived type.</summary>
        public static void Insert<T>(OdbcConnection con, string table, T row)
        {
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();
            using (var cmd = Command(con, "insert into " + table + " (" + string.Join(", ", properties.Select(p => p.Name)) + ") values ("
                + string.Join(", ", properties.Select(p => "?")) + ")", new object[0]))
            {
                foreach (var property in properties)
                    cmd.Parameters.Add(Parameter(cmd.Parameters.Count, property.PropertyType, property.GetValue(row)));
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>The value of one workflow data field of a step (sVendorId: the step's user code).</summary>
    public class WFIndexInfo
    {
        public string ARCFIELD { get; set; }
        public int DMSExecutionType { get; set; }
        public int DMSFIELDTYPE { get; set; }
        public string DocID { get; set; }
        public int EXT_ART { get; set; }
        public int FELDART { get; set; }
        public string FeldID { get; set; }
        public string Name { get; set; }
        public string VALUE { get; set; }
        public string sWF_ID { get; set; }
        public string sVendorId { get; set; }
    }
}
