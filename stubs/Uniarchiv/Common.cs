// Stand-in for the document index of the Uniarchiv.Common library, which goes with a printed document. It
// names the document only: the index fields belong to the capture index (CapIndexCollection) and the archive.
// Stand-in for Uniarchiv.Common: a split booking line of a document (one SYS_BU_SPLIT row) and the ZUGFeRD index.
using System.Data.Odbc;
using System;
using UAManagement.Context;

namespace Uniarchiv.Common
{
    public class UADocIndex
    {
        public string HeftId { get; set; }

        public static void SetUADocIndexByCapIndexCollection(CBaseSystemContext ctx, string sDocUID, UADocIndex idx)
        {
            idx.HeftId = sDocUID;
        }
    }

    public static class Archive
    {
        public static UADocIndex GetIdx(string sHeftUID, string sKuerzel, OdbcConnection con)
        {
            return new UADocIndex { HeftId = sHeftUID };
        }
    }

    /// <summary>One line of a split booking; BRUTTO and NETTO are signed (negative for "H").</summary>
    public class SplitInfo
    {
        public string BU_SLPIT_GUID { get; set; }
        public string HEFT_ID { get; set; }
        public string WF_ID { get; set; }
        public int POS { get; set; }
        public int BUCHFLAG { get; set; }
        public double NETTO { get; set; }
        public double BRUTTO { get; set; }
        public double MWST { get; set; }
        public string SH { get; set; }
        public long GKONTO { get; set; }
        public int? UKNR { get; set; }
        public string SL_BU { get; set; }
        public string KOST1 { get; set; }
        public string KOST2 { get; set; }
        public string KOSTMENGE { get; set; }
        public string BUTEXT { get; set; }
        public string BELEGFELD2 { get; set; }
        public string SYS_STRING_01 { get; set; }
        public string SYS_STRING_02 { get; set; }
        public string SYS_STRING_03 { get; set; }
        public string SYS_STRING_04 { get; set; }
        public string SYS_STRING_05 { get; set; }
        public string SYS_STRING_06 { get; set; }
        public string SYS_STRING_07 { get; set; }
        public string SYS_STRING_08 { get; set; }
        public string SYS_STRING_09 { get; set; }
        public string SYS_STRING_10 { get; set; }
        public DateTime? SYS_DATUM_01 { get; set; }
        public DateTime? SYS_DATUM_02 { get; set; }
        public DateTime? SYS_DATUM_03 { get; set; }
        public DateTime? SYS_DATUM_04 { get; set; }
        public DateTime? SYS_DATUM_05 { get; set; }
        public string KUERZEL { get; set; }
        public DateTime ERSTELLT { get; set; }
    }

    /// <summary>The ZUGFeRD index of a document; this stand-in keeps no such index.</summary>
    public class ZUGPFeRDIndexInfo
    {
    }
}
