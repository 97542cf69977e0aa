// Stand-in for the result and error types of the UAManagement library.
using System;

namespace UAManagement
{
    public class CManageError
    {
        public CManageError()
        {
        }

        public CManageError(string errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public string ErrorMsg { get; set; }

        public override string ToString()
        {
            return ErrorMsg;
        }
    }

    public class BoolResult
    {
        public BoolResult()
        {
        }

        /// <summary>A null or empty message leaves Error null.</summary>
        public BoolResult(bool result, string errorMsg = null)
        {
            Result = result;
            if (!string.IsNullOrEmpty(errorMsg))
                Error = new CManageError(errorMsg);
        }

        public bool Result { get; set; }
        public CManageError Error { get; set; }
    }

    public class StringResult
    {
        public string Result { get; set; }
        public CManageError Error { get; set; }
    }

    public class StringArrayResult
    {
        public string[] Result { get; set; }
        public CManageError Error { get; set; }
    }
}

namespace UAManagement.Helpers
{
    public class StringKeyValuePaarInfo
    {
        public string DicKey { get; set; }
        public string DicValue { get; set; }
    }

    public static class CDbFunctions
    {
        /// <summary>The database value as T; null or DBNull gives the default.</summary>
        public static T ConvertDBValueSafe<T>(object value, T defaultValue = default(T))
        {
            if (value == null || value is DBNull)
                return defaultValue;
            if (value is T)
                return (T)value;
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type);
        }

        /// <summary>The database server's current time, or null when it cannot be read.</summary>
        public static DateTime? GetDBTime(Uniarchiv.Context.DBType dbType, System.Data.Odbc.OdbcConnection con)
        {
            return StubDb.Scalar(con, "select CURRENT_TIMESTAMP") as DateTime?;
        }
    }
}
