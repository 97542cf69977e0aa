/*
 * Typed response that hands context and view state to WawiResponseBase and adds a Value payload.
 * viewState defaults to 0 when omitted.
 */
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    public class WawiResponse<T> : WawiResponseBase
    {
        public WawiResponse(BuWkStateContext context, T value, int viewState = 0) : base(context, viewState)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
