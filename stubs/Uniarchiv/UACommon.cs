// Stand-in for the document index part of the Uniarchiv.UACommon library: the index fields of a capture document
// (SYS_INDEX, one row per field). A connection handed over closed is opened.
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using UAManagement.Context;

namespace Uniarchiv.UACommon.ExtendedDocIndex
{
    public interface IExtendedDocIndex
    {
        void Load();
        void Load(OdbcConnection con);
    }

    public static class CapIndexCollection
    {
        /// <summary>Deletes the capture index fields of the document.</summary>
        public static void DeleteAll(string docId, CBaseSystemContext ctx, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand("delete from SYS_INDEX where HEFT_ID=?", con);
            cmd.Parameters.AddWithValue("@HEFT_ID", docId ?? "");
            cmd.ExecuteNonQuery();
        }
    }
}

namespace Uniarchiv.UACommon
{
    public class SysDocIndex : ExtendedDocIndex.IExtendedDocIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;
        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();

        public SysDocIndex(CBaseSystemContext ctx, string docId)
        {
            _ctx = ctx;
            _docId = docId;
        }

        /// <summary>Loads on a connection of its own.</summary>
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
            var cmd = new OdbcCommand("select FELDNAME, WERT from SYS_INDEX where HEFT_ID=?", con);
            cmd.Parameters.AddWithValue("@HEFT_ID", _docId);
            using (OdbcDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    _fields[(string)r["FELDNAME"]] = r["WERT"] as string ?? "";
            }
        }

        /// <summary>The field's value, empty when the document has no such field.</summary>
        public string GetIndexField(string fieldName)
        {
            string value;
            return _fields.TryGetValue(fieldName, out value) ? value : "";
        }
    }
}
