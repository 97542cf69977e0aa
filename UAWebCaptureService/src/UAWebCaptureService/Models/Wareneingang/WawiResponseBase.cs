/*
 * Base response that returns a BuWkStateContext together with an integer VIEW_STATE. The
 * constructor sets both, and VIEW_STATE is 0 when no value is passed.
 */
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    public class WawiResponseBase
    {
        public WawiResponseBase(BuWkStateContext context, int viewState = 0)
        {
            Context = context;
            VIEW_STATE = viewState;
        }

        public BuWkStateContext Context { get; set; }
        public int VIEW_STATE { get; set; }
    }
}
