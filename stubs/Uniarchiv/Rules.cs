// Stand-in for the rule engine of the capture library (Uniarchiv.UACommonUD): input masks with their recognition
// rules, rule matching on OCR text, barcodes. A plain stand-in: masks hold no rules and nothing is matched. Also
// the ledger account names (Uniarchiv.UACommonUD.Konten) from KONTEN.
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;

namespace Uniarchiv.UACommonUD
{
    public class RuleData
    {
        public int RuleID { get; set; }
    }

    public enum BetragTyp { B, N, U, Unknown }

    public class RuleDataSplit : RuleData
    {
        public BetragTyp BetragTyp { get; set; }
        public double MW { get; set; }
        public long GKonto { get; set; }
        public int UKNR { get; set; }
        public int BU { get; set; }
        public string Kost1 { get; set; }
        public string Kost2 { get; set; }
    }

    public class Barcode
    {
        public string sValue { get; set; }
    }

    public class Mask
    {
        public enum OperationResult { OK, NOT_FOUND }

        private readonly List<RuleData> _Rules = new List<RuleData>();

        public static Mask LoadOrCreateMandGlbMask(string connStr, string kuerzel, int mandNr, int kanzlei, bool bCreate)
        {
            return new Mask();
        }

        public static Mask LoadOrCreateGlbMask(string connStr, string kuerzel, bool bCreate)
        {
            return new Mask();
        }

        public static OperationResult LoadMaskOutgoingInvoiceRechnungen(string connStr, int mandNr, int kanzlei, string kuerzel, int rechnungsArt, bool bCreate, out Mask mask)
        {
            mask = new Mask();
            return OperationResult.OK;
        }

        public static OperationResult LoadKreditorMaskRechnungen(string connStr, string kuerzel, int mandNr, int kanzlei, long krediNr, bool bCreate, out Mask mask)
        {
            mask = new Mask();
            return OperationResult.OK;
        }

        public void LoadRulesFromDB(string connStr)
        {
        }

        public bool LoadRulesFromDB(string connStr, int ruleType)
        {
            return true;
        }

        public List<RuleData> GetRules(int ruleType)
        {
            return new List<RuleData>(_Rules);
        }

        public RuleData GetRule(int ruleId)
        {
            return _Rules.Find(r => r.RuleID == ruleId);
        }
    }

    public class OCRPageRuleInfo
    {
        public OCRPageRuleInfo(string ocrTextFile)
        {
            OcrTextFile = ocrTextFile;
        }

        public string OcrTextFile { get; private set; }
    }

    public class RuleMatchResult
    {
        public string Text { get; set; }
        public int RuleID { get; set; }
    }

    public class RuleProcessingOCR
    {
        public RuleProcessingOCR(string rootDir)
        {
        }

        public List<RuleMatchResult> MatchRuleTypeToPage(int ruleType, Mask mask, bool bAll, OCRPageRuleInfo page)
        {
            return new List<RuleMatchResult>();
        }
    }
}

namespace Uniarchiv.UACommonUD.Konten
{
    public static class CKonten
    {
        /// <summary>The name of the ledger account, empty when unknown.</summary>
        public static string GetSachkontoDescription(CBaseSystemContext ctx, long gkonto, int uknr, int mandNr, int kanzlei, int betriebNr)
        {
            using (var con = new OdbcConnection(ctx.ConContext.ConnStrUD))
                return UAManagement.StubDb.Scalar(con, "select BESCHREIBUNG from KONTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and NR=?",
                    mandNr, kanzlei, (int)ctx.ConContext.Fibu, betriebNr, gkonto) as string ?? "";
        }
    }
}
