// Stand-in for the document index part of the Uniarchiv.UACommon library: the index fields of a capture document
// (SYS_INDEX, one row per field), its resubmission dates (SYS_WIEDERVORLAGE) and its booking main index
// (SYS_BU_MAIN). A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using UAManagement.Context;
using UAManagement.Fibu;
using UAManagement.Wiedervorlage;

namespace Uniarchiv.UACommon.ExtendedDocIndex
{
    public interface IExtendedDocIndex
    {
        void Load(OdbcConnection con);
    }
}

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
            if (con.State != ConnectionState.Open)
                con.Open();
            _fields.Clear();
            using (OdbcDataReader r = Command(con, "select FELDNAME, WERT from SYS_INDEX where HEFT_ID=?", _docId).ExecuteReader())
            {
                while (r.Read())
                    _fields[(string)r["FELDNAME"]] = r["WERT"] as string ?? "";
            }
            var list = new List<SysWiedervorlageInfo>();
            using (OdbcDataReader r = Command(con, "select UID, WV_DATUM from SYS_WIEDERVORLAGE where HEFT_ID=? order by WV_DATUM, UID", _docId).ExecuteReader())
            {
                while (r.Read())
                    list.Add(new SysWiedervorlageInfo { UID = (string)r["UID"], WV_DATUM = (DateTime)r["WV_DATUM"] });
            }
            _wiedervorlagen = new SysWiedervorlageInfos { Result = list.ToArray() };
            using (OdbcDataReader r = Command(con, "select ID from SYS_DMS_HEFT where ID=?", _docId).ExecuteReader())
                IsLoaded = r.Read();
        }

        /// <summary>The field's value, empty when the document has no such field.</summary>
        public string GetIndexField(string fieldName)
        {
            string value;
            return _fields.TryGetValue(fieldName, out value) ? value : "";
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
                Command(con, "delete from SYS_WIEDERVORLAGE where HEFT_ID=?", _docId).ExecuteNonQuery();
                if (_wiedervorlagen != null && _wiedervorlagen.Result != null)
                    foreach (SysWiedervorlageInfo wv in _wiedervorlagen.Result)
                        Command(con, "insert into SYS_WIEDERVORLAGE (HEFT_ID, UID, WV_DATUM) values (?,?,?)",
                            _docId, string.IsNullOrEmpty(wv.UID) ? Guid.NewGuid().ToString("N") : wv.UID, wv.WV_DATUM).ExecuteNonQuery();
            }
        }

        internal static OdbcCommand Command(OdbcConnection con, string sql, params object[] values)
        {
            var cmd = new OdbcCommand(sql, con);
            foreach (object value in values)
                cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value);
            return cmd;
        }
    }

    /// <summary>The booking main index of a capture document.</summary>
    public class SysBuMainIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;

        public SysBuMainIndex(CBaseSystemContext ctx, string docId)
        {
            _ctx = ctx;
            _docId = docId;
        }

        /// <summary>Null while the document has no booking data.</summary>
        public SysBuMainInfoBase Data { get; private set; }

        public void Load()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            {
                con.Open();
                using (OdbcDataReader r = SysDocIndex.Command(con, "select * from SYS_BU_MAIN where HEFT_ID=?", _docId).ExecuteReader())
                {
                    Data = !r.Read() ? null : new SysBuMainInfoBase
                    {
                        KONTO = r["KONTO"] is DBNull ? 0 : Convert.ToInt64(r["KONTO"]),
                        KONTO_BEZ_ = r["KONTO_BEZ_"] as string ?? "",
                        BELEGDATUM = r["BELEGDATUM"] is DBNull ? DateTime.MinValue : (DateTime)r["BELEGDATUM"],
                        BUTEXT = r["BUTEXT"] as string ?? "",
                        BELEGFELD1 = r["BELEGFELD1"] as string ?? "",
                        BRUTTO = r["BRUTTO"] is DBNull ? 0 : Convert.ToDouble(r["BRUTTO"])
                    };
                }
            }
        }
    }
}
