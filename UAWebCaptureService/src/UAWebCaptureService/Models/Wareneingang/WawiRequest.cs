/*
 * Adds a typed Value payload to the BuWkStateContext inherited from WawiRequestBase.
 */
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    public class WawiRequest<T> : WawiRequestBase
    {
        public T Value { get; set; }
    }
}
