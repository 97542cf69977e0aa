// Stand-in for the connection and system context of the UAManagement library: the settings come from the
// host's App.config appSettings (ODBC_CONNECTION, DB_TYPE, FIBU, DEF_ROOT, DEF_DATA, DEF_SYNC, DEF_TMP; a relative
// folder lies in the program folder).
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using Uniarchiv.Context;

namespace Uniarchiv.Context
{
    public enum DBType { MSSQL, Firebird }

    public enum FIBU { KEINE, DATEV, DORRINEX, WAC, Bestellung, CLARION = KEINE, WAC_FIBU = WAC }
}

namespace UAManagement
{
    public class CConnectionContext
    {
        public string ConnStrUD { get; private set; }
        public string UnidesConnectionString { get { return ConnStrUD; } }
        public DBType DbType { get; private set; }
        public FIBU Fibu { get; private set; }

        public CConnectionContext Init(string a = null, string b = null)
        {
            ConnStrUD = ConfigurationManager.AppSettings["ODBC_CONNECTION"];
            DBType dbType;
            DbType = Enum.TryParse(ConfigurationManager.AppSettings["DB_TYPE"], out dbType) ? dbType : DBType.Firebird;
            FIBU fibu;
            Fibu = Enum.TryParse(ConfigurationManager.AppSettings["FIBU"], out fibu) ? fibu : FIBU.KEINE;
            return this;
        }
    }
}

namespace UAManagement.Context
{
    public class CDirs
    {
        public string DEF_ROOT { get { return Dir("DEF_ROOT"); } }
        public string DEF_DATA { get { return Dir("DEF_DATA"); } }
        public string DEF_SYNC { get { return Dir("DEF_SYNC"); } }
        public string DEF_TMP { get { return Dir("DEF_TMP"); } }

        /// <summary>The folder of the setting; a relative one lies in the program folder.</summary>
        private static string Dir(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }
    }

    public class CBaseSystemContext
    {
        public CBaseSystemContext()
        {
            ConContext = new CConnectionContext().Init();
            Dirs = new CDirs();
            CurrentCultureInfo = CultureInfo.CurrentCulture;
        }

        public CConnectionContext ConContext { get; private set; }
        public CDirs Dirs { get; private set; }
        public CultureInfo CurrentCultureInfo { get; private set; }
    }

    public class CBaseContext
    {
        /// <summary>INT_WERT of the system parameter, or the default when the row or value is missing.</summary>
        public static int LoadSysPara(string name, int defaultValue, OdbcConnection con)
        {
            object value = StubDb.Scalar(con, "select INT_WERT from SYSPARA_ where NAME = ?", name);
            return value == null || value is DBNull ? defaultValue : Convert.ToInt32(value);
        }
    }
}
