using System;
using Uniarchiv.Common;

namespace UAWebCommon.Models
{
    /// <summary>An amount left open with its side: S for a positive rest, else H.</summary>
    public class UmsatzValues
    {
        public string SH { get; set; }
        public string Umsatz { get; set; }
    }

    /// <summary>
    /// A split line for the split grid: the stored line plus the unsigned amounts, the descriptions of account and
    /// cost centres, the user's name and the rest left open after it.
    /// </summary>
    public class SplitInfoExt : SplitInfo
    {
        public double NETTOVIEW { get; set; }
        public double BRUTTOVIEW { get; set; }
        public string GKONTO_BEZ_ { get; set; }
        public string KOST_1_BEZ_ { get; set; }
        public string KOST_2_BEZ_ { get; set; }
        public string FULLNAME { get; set; }
        public UmsatzValues umsatzValue { get; set; }
    }

    /// <summary>
    /// The input of a new split line as the client's split mask sends it: amounts as text in the German format,
    /// the VAT rate in percent, gkonto as "account[-sub-account]", and the split lines already entered.
    /// </summary>
    public class CalculateSplitInfo
    {
        public string mainBrutto { get; set; }
        public string umsatz { get; set; }
        public string sh { get; set; }
        public string mwst { get; set; }
        public string bu { get; set; }
        public string gkonto { get; set; }
        public string gkonto_bez { get; set; }
        public string kost1 { get; set; }
        public string kost1_bez { get; set; }
        public string kost2 { get; set; }
        public string kost2_bez { get; set; }
        public string kostmenge { get; set; }
        public string text { get; set; }
        public string beleg2 { get; set; }
        public string sys_string_01 { get; set; }
        public string sys_string_02 { get; set; }
        public string sys_string_03 { get; set; }
        public string sys_string_04 { get; set; }
        public string sys_string_05 { get; set; }
        public string sys_string_06 { get; set; }
        public string sys_string_07 { get; set; }
        public string sys_string_08 { get; set; }
        public string sys_string_09 { get; set; }
        public string sys_string_10 { get; set; }
        public DateTime? sys_datum_01 { get; set; }
        public DateTime? sys_datum_02 { get; set; }
        public DateTime? sys_datum_03 { get; set; }
        public DateTime? sys_datum_04 { get; set; }
        public DateTime? sys_datum_05 { get; set; }
        public SplitInfo[] splitInfos { get; set; }
    }
}
