/*
 * Request model pairing an integer correction type with the ids held in WK_IDS.
 */
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    public class BuWkResetCorrectionRequestInfo
    {
        public int CORRECTION_TYPE {get;set;}
        public string[] WK_IDS { get; set; }
    }
}
