/*
 * Gives callers holding the web_scan_app_confirmed role the same data-image extraction that
 * CapDocViewerController offers, built the same way over a CapPageUnionAccessor on the global
 * BaseSystemContext.
 */
using System.Data.Common;
using System.Data.Odbc;
using System.Security.Claims;
using System.Web.Http;
using Uniarchiv.UACommonUD;
using Uniarchiv.UACommonUD.ScanFeldAP;
using UAManagement;
using UAManagement.Context;
using UAWebCommon.DocAccess;
using UAWebCommon.Helpers;

namespace WebApiRessourceSH.Controllers

{
    [RoutePrefix("api/cap/WebScan")]
    [Authorize(Roles = "web_scan_app_confirmed")]
    public class WebScanController : ApiController
    {
        [HttpPost]
        [Route("ExtractDataImage")]
        public ExtractDataImageResult ExtractDataImage(ExtractDataImage imgData)
        {
            // The request goes straight to WebDocAccess.ExtractDataImage without any
            // GetCapWebDocAccess lookup.
            DocPageUnionAccessor docPageUnionAccessor = new CapPageUnionAccessor(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            WebDocAccess webDocAccess = new WebDocAccess(docPageUnionAccessor);

            return webDocAccess.ExtractDataImage(imgData);
        }

    }
}
