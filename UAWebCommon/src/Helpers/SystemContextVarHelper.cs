/*
 * Reads single values from the SYSPARA_ table by NAME, either on a connection the caller has
 * already opened or on a new one that is opened and closed for each call. Every public method ends
 * in ReadValue.
 */
using System;
using System.Data.Odbc;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// System variables: INT_WERT and CHAR_WERT of the rows of SYSPARA_ by NAME.
    /// </summary>
    public static class SystemContextVarHelper
    {
        public static int GetINT_WERTFromKey(string key, OdbcConnection openCon)
        {
            object value = ReadValue("INT_WERT", key, openCon);
            // A missing row or a NULL value reads as 0, so an unset variable and one set to 0 look
            // the same.
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public static int GetINT_WERTFromKey(string key, string connStr)
        {
            using (var con = new OdbcConnection(connStr))
            {
                con.Open();
                return GetINT_WERTFromKey(key, con);
            }
        }

        public static string GetCHAR_WERTFromKey(string key, string connStr)
        {
            using (var con = new OdbcConnection(connStr))
            {
                con.Open();
                // A missing row or NULL gives null here, not a default.
                return (string)ReadValue("CHAR_WERT", key, con);
            }
        }

        public static bool GetAppendedFieldsInMaskFlag(OdbcConnection openCon)
        {
            return GetINT_WERTFromKey("ApendedFieldsInMask", openCon) != 0;
        }

        private static object ReadValue(string column, string key, OdbcConnection con)
        {
            using (var cmd = new OdbcCommand("select " + column + " from SYSPARA_ where NAME = ?", con))
            {
                cmd.Parameters.AddWithValue("@NAME", key);
                object value = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches and DBNull for a NULL column;
                // both become null.
                return value is DBNull ? null : value;
            }
        }
    }
}
