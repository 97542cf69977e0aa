// Stand-in for UAManagement.Helpers: kinds of input-mask elements (FELDER.EXT_ART, FIB_ERFASSUNGSMASKEN.EXT_ART);
// the FeldNNNN kinds are the booking fields of that number.
// Stand-in for helpers of the UAManagement library (UAManagement.Helpers): the VAT rate file and system parameters.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Text;
using System;

namespace UAManagement.Helpers
{
    public enum ErfassungsMaskType
    {
        StaticsTextField = 1,
        DocumentId = 10, DocumentType = 11, DocumentCreatedDate = 12, DocumentExtImportDate = 13, DocState = 14, InstanceID = 15,
        Kost1 = 20, Kost2 = 21,
        Feld2404 = 2404, Feld2504 = 2504, Feld2604 = 2604, Feld3105 = 3105, Feld3204 = 3204, Feld3304 = 3304, Feld3404 = 3404,
        Feld3504 = 3504, Feld3604 = 3604, Feld3704 = 3704, Feld3804 = 3804, Feld3904 = 3904, Feld4014 = 4014, Feld4114 = 4114,
        Feld4204 = 4204, Feld4304 = 4304, Feld4404 = 4404, Feld4514 = 4514, Feld4605 = 4605, Feld4704 = 4704, Feld4804 = 4804,
        Feld4905 = 4905, Feld5004 = 5004, Feld5104 = 5104, Feld5204 = 5204
    }

    public static class CHelpFunctions
    {
        public enum SysParaValueType { intvalue }

        /// <summary>The VAT rates of the file MwSt-AT.txt in the folder, one rate a line ("20", "5,5").</summary>
        public static double[] GetMwstList(string defSyncDir)
        {
            var list = new List<double>();
            foreach (string line in File.ReadAllLines(Path.Combine(defSyncDir, "MwSt-AT.txt")))
                if (line.Trim().Length > 0)
                    list.Add(double.Parse(line.Trim().Replace(',', '.'), CultureInfo.InvariantCulture));
            return list.ToArray();
        }

        /// <summary>The system parameter's value as text, empty when it is not set.</summary>
        public static string GetValueFromSysPara(string name, SysParaValueType type, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select INT_WERT from SYSPARA_ where NAME=?", name))
                return r.Read() && !(r["INT_WERT"] is DBNull) ? Convert.ToString(r["INT_WERT"]) : "";
        }
    }
}
