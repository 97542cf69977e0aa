// Stand-in for the common_cs library: the temporary table of the folders a user may read (search engine)
// and the display form of turnover amounts.
using System;
using System.Data.Odbc;
using System.Linq;
using Uniarchiv.Context;

namespace common_cs
{
    /// <summary>
    /// A temporary table on an open connection; dropped on Dispose.
    /// </summary>
    public class TempTableHandler : IDisposable
    {
        private readonly OdbcConnection _con;

        private TempTableHandler(string tableName, OdbcConnection openConnection)
        {
            TableName = tableName;
            _con = openConnection;
        }

        public string TableName { get; private set; }

        /// <summary>
        /// TAB_V_KUERZEL_ORDNER_EXT(KUERZEL, ARO): the folders of the user's folder table &lt;KUERZEL&gt;_ORDNER.
        /// A Kuerzel that is not a plain name gives an empty table.
        /// </summary>
        public static TempTableHandler Create_TAB_V_KUERZEL_ORDNER_EXT(DBType dbType, string kuerzel, OdbcConnection openConnection)
        {
            var handler = new TempTableHandler("TAB_V_KUERZEL_ORDNER_EXT", openConnection);
            handler.Execute("DROP TABLE IF EXISTS TAB_V_KUERZEL_ORDNER_EXT");
            handler.Execute("CREATE TEMPORARY TABLE TAB_V_KUERZEL_ORDNER_EXT (KUERZEL varchar(20), ARO varchar(30))");
            if (!string.IsNullOrEmpty(kuerzel) && kuerzel.All(c => char.IsLetterOrDigit(c) || c == '_'))
                handler.Execute("INSERT INTO TAB_V_KUERZEL_ORDNER_EXT (KUERZEL, ARO) SELECT ?, ARO FROM " + kuerzel + "_ORDNER", kuerzel);
            return handler;
        }

        private void Execute(string sql, params object[] values)
        {
            UAManagement.StubDb.Execute(_con, sql, values);
        }

        public void Dispose()
        {
            Execute("DROP TABLE IF EXISTS " + TableName);
        }
    }
}
