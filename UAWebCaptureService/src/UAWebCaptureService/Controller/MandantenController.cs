/*
 * Exposes two endpoints, each of which first checks the caller with MandAccess.Authorize using the
 * user name and the OAuth secret, and answers 401 with the request's Authorization header if that
 * fails. One endpoint returns the enabled fields for a mandNr/kanzlei pair. The other returns the
 * MandatBasisInfo entries found for the calling user. The two small classes beside the controller
 * only hold data: a column layout, and a document state paired with a BoolResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;
using UAManagement;
using UAManagement.Fibu;
using UAManagement.Helpers;
using Uniarchiv.Context;
using UAWebCommon;
using UAWebCommon.Helpers;
using UAWebCommon.Models;

namespace UAWebCaptureService.Controller
{
    /// <summary>
    /// Column description made of a key, header text, a hidden flag, a width kept as a string and a
    /// data type name; it has public fields only and no logic.
    /// </summary>
    public class DynamicColumnDefinition
    {
        public string key;
        public string header;
        public bool hidden;
        public string width;
        public string dataType;
    }

    public class SaveIndexResult
    {
        public Uniarchiv.UACommonUD.DocState DocumentState { get; set; }

        public BoolResult Result { get; set; }
    }

    [RoutePrefix("api/cap/mandanten")]
    [Authorize(Roles = "members")]
    public class MandantenController : ApiController
    {
        [HttpGet]
        [Route("getactivefields")]
        public IHttpActionResult GetActiveFields(int mandNr, int kanzlei)
        {
            GlobalSettings globalSet = GlobalSettings.GetGlobalSettings();
            CUDFeldContext globCUDFeldCon = null;

            // Authorization runs before any database work, so a rejected caller never opens a
            // connection.
            MandAccess mandAccess = new MandAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            if (!mandAccess.Authorize(User.Identity.Name, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            // The connection is open only while CUDFeldContext is built; it is disposed when the
            // block ends, before GetPublicDicEnabledItems is read below.
            using (OdbcConnection rowCon = new OdbcConnection(globalSet.BaseSystemContext.ConContext.ConnStrUD))
            {
                rowCon.Open();
                globCUDFeldCon = new CUDFeldContext("UDAKTIV_", mandNr, kanzlei, globalSet.BaseSystemContext, rowCon);
            }

            List<StringKeyValuePaarInfo> vectReturn = new List<StringKeyValuePaarInfo>();
            // Each enabled key/value pair becomes one StringKeyValuePaarInfo; with no enabled
            // items the response is an empty array with 200.
            foreach (KeyValuePair<string, string> enabledField in globCUDFeldCon.GetPublicDicEnabledItems())
            {
                vectReturn.Add(new StringKeyValuePaarInfo()
                {
                    DicKey = enabledField.Key,
                    DicValue = enabledField.Value
                });
            }

            return Ok(vectReturn.ToArray());
        }

        [HttpGet]
        [Route("getbyuserfibu")]
        public IHttpActionResult GetMandByUserFibu()
        {
            MandAccess mandAccess = new MandAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);

            if (mandAccess.Authorize(User.Identity.Name, OAuthSettings.GetSecretIDBase64()))
            {
                ObservableResult<MandatBasisInfo> result = new ObservableResult<MandatBasisInfo>(false);
                try
                {
                    MandatBasisInfos mandBasis = mandAccess.GetAllByUserFibu();
                    // Error and ResultObjectCollection are copied straight from MandatBasisInfos,
                    // so an error reported there still goes out with 200.
                    result.Error = mandBasis.Error;
                    result.ResultObjectCollection = mandBasis.Result;
                }
                catch (Exception ex)
                {
                    // An exception whose message is NOT_AUTHORIZED maps to 401; any other
                    // exception becomes 500.
                    if (ex.Message == "NOT_AUTHORIZED")
                        return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                    else
                        return InternalServerError(ex);
                }
                return Ok(result);
            }
            else
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
        }
    }
}
