// Shared by the UAManagement stand-ins: commands with ? parameters on the connection the caller hands over,
// opened first if it was handed over closed.
using System;
using System.Data;
using System.Data.Odbc;

namespace UAManagement
{
    internal static class StubDb
    {
        private static OdbcCommand Command(OdbcConnection con, string sql, object[] values)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand(sql, con);
            foreach (object value in values)
                cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value ?? DBNull.Value);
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

        /// <summary>The first column of the first row; null when there is none.</summary>
        public static object Scalar(OdbcConnection con, string sql, params object[] values)
        {
            using (var cmd = Command(con, sql, values))
                return cmd.ExecuteScalar();
        }

        public static bool Exists(OdbcConnection con, string sql, params object[] values)
        {
            using (var r = Read(con, sql, values))
                return r.Read();
        }
    }
}
