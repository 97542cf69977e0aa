/*
 * Base request holding the BuWkStateContext that each WawiRequest<T> inherits.
 */
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    public class WawiRequestBase
    {
        public BuWkStateContext Context { get; set; }
    }
}
