// Stand-in for the licence gate of the Uniarchiv library (CUserContext.Build with a licence code): it always
// refuses, so whatever needs a licensed user context (the PDF printer, the stack manager) stops there. The system
// context holds the connection of the appSettings (ODBC_CONNECTION); the client company context what it is given.
// The user-defined fields of a client company are the rows of MANDANTEN_PARA(MANDNR, KANZLEI, NAME, WERT); a
// user-defined field is enabled when a row <prefix><field> has a label in WERT.
using System.Configuration;
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;
using UAManagement;

namespace Uniarchiv.Context
{
    public enum LicenseModel { TRUST, DOCSPLUS }

    public class CDBContext
    {
        public string ConnStrUD { get; set; }
    }

    public class CSystemData
    {
        public CDBContext DBContext { get; set; }
        public bool EnableFieldValidation { get; set; }
    }

    public class CSystemContext
    {
        public CSystemContext(bool bInit = true)
        {
            Data = new CSystemData { DBContext = new CDBContext { ConnStrUD = ConfigurationManager.AppSettings["ODBC_CONNECTION"] } };
        }

        public CSystemData Data { get; private set; }
    }

    public class CUserContext
    {
        /// <summary>True only after a licence was granted, which this stand-in never does.</summary>
        public bool IsLicensed { get; private set; }

        public string Kuerzel { get; private set; }

        public BoolResult Build(CSystemContext sysContext, string sCode, string sKuerzel, string sPassword, LicenseModel model)
        {
            IsLicensed = false;
            return new BoolResult(false, "Keine gültige Lizenz.");
        }
    }

    public class CMandantContext
    {
        public CUserContext UserContext { get; private set; }
        public int MandNr { get; private set; }
        public int Kanzlei { get; private set; }
        public int BetriebNr { get; private set; }
        public OdbcConnection Connection { get; private set; }

        public void BuildDataContext(CSystemContext sysContext, CUserContext userContext, int nMandNr, int nKanzlei, int nBetriebNr, OdbcConnection con)
        {
            UserContext = userContext;
            MandNr = nMandNr;
            Kanzlei = nKanzlei;
            BetriebNr = nBetriebNr;
            Connection = con;
        }
    }

    public class CUDFeldContext
    {
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        /// <summary>Reads the client's fields of the prefix at once, so the connection may be closed afterwards.</summary>
        public CUDFeldContext(string prefix, int mandNr, int kanzlei, CBaseSystemContext ctx, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select NAME, WERT from MANDANTEN_PARA where MANDNR=? and KANZLEI=? order by NAME", mandNr, kanzlei))
            {
                while (r.Read())
                {
                    string name = r["NAME"].ToString();
                    string label = r["WERT"] as string ?? "";
                    if (name.StartsWith(prefix) && label.Trim().Length > 0)
                        _items.Add(new KeyValuePair<string, string>(name.Substring(prefix.Length), label));
                }
            }
        }

        /// <summary>Field name (without the prefix) and label of each enabled field.</summary>
        public IEnumerable<KeyValuePair<string, string>> GetPublicDicEnabledItems()
        {
            return _items;
        }
    }
}
