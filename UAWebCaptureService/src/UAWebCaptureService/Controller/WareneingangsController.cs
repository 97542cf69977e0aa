/*
 * Reads BuWk records over ODBC and returns their BuWkData wrapped in an ObservableResult. One
 * endpoint filters by kanzlei, mandNr, BETRIEBNR, WK_TYPE, a FROM/TO range and creditor; the other
 * looks records up by a Heft ID. Both open a fresh connection from the UD connection string of the
 * global BaseSystemContext on each call and dispose it before answering.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using System.Web.Http;
using UAManagement;
using UAManagement.Context;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using Uniarchiv.UACommonDlg.WaWiOrders;
using Uniarchiv.UACommonDlg.Wawi;
using UAWebCaptureService.Models.Wareneingang;

namespace UAWebCaptureService.Controller
{
    [RoutePrefix("api/cap/wareneingang")]
    [Authorize(Roles = "members")]
    public class WareneingangsController : ApiController
    {
        [HttpPost]
        [Route("getviewallbuwk")]
        public IHttpActionResult GetViewAllBuWk(BuWkGetAllRequestInfo requestInfo)
        {
            // Constructed with false, so the same result object is returned whether or not records
            // are found.
            ObservableResult<UAManagement.Wawi.BuWkInfo> oRes = new ObservableResult<UAManagement.Wawi.BuWkInfo>(false);
            CBaseSystemContext mManageContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (OdbcConnection myCon = new OdbcConnection(mManageContext.ConContext.ConnStrUD))
                {
                    myCon.Open();

                    // The Fibu value comes from the server's connection context, not from the
                    // request, and the integer WK_TYPE from the request is cast directly to
                    // BuWkMng.WK_TYPE.
                    BuWkModel[] buWk = BuWkModel.GetAll(myCon, requestInfo.KANZLEI
                        , requestInfo.MANDNR, requestInfo.BETRIEBNR, (int)mManageContext.ConContext.Fibu
                        , (BuWkMng.WK_TYPE)requestInfo.WK_TYPE, requestInfo.FROM, requestInfo.TO, requestInfo.KREDITOR, requestInfo.FILL_SPLIT_MARK_INFO);

                    // Only a null array counts as not found; an empty array goes out as an empty
                    // collection with no error.
                    if (buWk != null)
                    {
                        oRes.Error = null;
                        oRes.ResultObjectCollection = buWk.Select(e => e.BuWkData).ToArray();
                    }
                    else
                    {
                        // The not-found case is still sent with 200, so clients must inspect Error
                        // rather than the status code.
                        oRes.Error = new CManageError("Es konnten keine Wareneingänge gefunden werden!");
                        oRes.ResultObjectCollection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, becomes 500 carrying the
                // exception.
                return InternalServerError(ex);
            }

            return Ok(oRes);
        }

        [HttpGet]
        [Route("getbyheftid")]
        public IHttpActionResult GetViewDocBuWk(String sHeftID)
        {
            ObservableResult<UAManagement.Wawi.BuWkInfo> oRes = new ObservableResult<UAManagement.Wawi.BuWkInfo>(false);
            CBaseSystemContext mManageContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (OdbcConnection myCon = new OdbcConnection(mManageContext.ConContext.ConnStrUD))
                {
                    myCon.Open();

                    // Shaped the same way as GetViewAllBuWk, but the lookup uses only the Heft ID.
                    BuWkModel[] buWk = BuWkModel.GetByHeftID(myCon, sHeftID);

                    if (buWk != null)
                    {
                        oRes.Error = null;
                        oRes.ResultObjectCollection = buWk.Select(e => e.BuWkData).ToArray();
                    }
                    else
                    {
                        oRes.Error = new CManageError("Es konnten keine Wareneingänge gefunden werden!");
                        oRes.ResultObjectCollection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(oRes);
        }
    }

}
