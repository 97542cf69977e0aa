// Stand-in for the licence gate of the Uniarchiv library (CUserContext.Build with a licence code): it always
// refuses, so whatever needs a licensed user context (the PDF printer) stops there.
// Stand-in for the user-defined fields of Uniarchiv.Context: the settings of a client company are the rows of
// MANDANTEN_PARA(MANDNR, KANZLEI, NAME, WERT); a user-defined field is enabled when a row <prefix><field> has a
// label in WERT.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data;
using UAManagement.Context;
using UAManagement;

namespace Uniarchiv.Context
{
    public enum LicenseModel { TRUST }

    public class CSystemContext
    {
        public CSystemContext(bool bInit = true)
        {
        }
    }

    public class CUserContext
    {
        /// <summary>True only after a licence was granted, which this stand-in never does.</summary>
        public bool IsLicensed { get; private set; }

        public BoolResult Build(CSystemContext sysContext, string sCode, string sKuerzel, string sPassword, LicenseModel model)
        {
            IsLicensed = false;
            return new BoolResult(false, "Keine gültige Lizenz.");
        }
    }

    public class CUDFeldContext
    {
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        /// <summary>Reads the client's fields of the prefix at once, so the connection may be closed afterwards.</summary>
        public CUDFeldContext(string prefix, int mandNr, int kanzlei, CBaseSystemContext ctx, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            using (var cmd = new OdbcCommand("select NAME, WERT from MANDANTEN_PARA where MANDNR=? and KANZLEI=? order by NAME", con))
            {
                cmd.Parameters.AddWithValue("@p0", mandNr);
                cmd.Parameters.AddWithValue("@p1", kanzlei);
                using (var r = cmd.ExecuteReader())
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
        }

        /// <summary>Field name (without the prefix) and label of each enabled field.</summary>
        public IEnumerable<KeyValuePair<string, string>> GetPublicDicEnabledItems()
        {
            return _items;
        }
    }
}
