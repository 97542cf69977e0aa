using System.Security.Claims;
using System.Security.Principal;
using UAManagement.Context;
using UAWebCommon.DocAccess;
using UAWebCommon.Helpers;

namespace UAWebCommon.IndexAccess
{
    /// <summary>
    /// Decides whether a user may see the index of a document, through the page access of its kind (archive,
    /// capture, workflow). After a successful Authorize, DocUID is the authorized document.
    /// </summary>
    public class WebIndexAccess
    {
        private readonly DocPageUnionAccessor _pageUnionAccessor;

        private WebIndexAccess(DocPageUnionAccessor pageUnionAccessor)
        {
            _pageUnionAccessor = pageUnionAccessor;
        }

        public string DocUID { get; private set; }

        /// <summary>
        /// Access to archived documents: the document lies in a folder of the user's folder table.
        /// </summary>
        public static WebIndexAccess GetArcIndexAccess()
        {
            return new WebIndexAccess(new ArcPageUnionAccessor(null));
        }

        /// <summary>
        /// Access to capture documents: the document lies in a stack of the user.
        /// </summary>
        public static WebIndexAccess GetCapIndexAccess(CBaseSystemContext baseSystemContext)
        {
            return new WebIndexAccess(new CapPageUnionAccessor(baseSystemContext));
        }

        /// <summary>
        /// Access to workflow documents: the user takes part in the document's workflow.
        /// </summary>
        public static WebIndexAccess GetWFIndexAccess(CBaseSystemContext baseSystemContext)
        {
            return new WebIndexAccess(new WFPageUnionAccessor(baseSystemContext));
        }

        /// <summary>
        /// A deep-link token (claim doc_read_right or doc_write_right) gives access to its document only; any other
        /// user gets access where the page access of the document's kind grants it.
        /// </summary>
        public bool Authorize(IPrincipal user, string sDocUID, string sRessourceServiceSecretKey)
        {
            DocUID = null;
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
            {
                return false;
            }
            var claimsIdentity = user.Identity as ClaimsIdentity;
            var readDocUID = claimsIdentity?.FindFirst("doc_read_right")?.Value;
            var writeDocUID = claimsIdentity?.FindFirst("doc_write_right")?.Value;
            bool isAuthorized;
            if (!string.IsNullOrEmpty(readDocUID) || !string.IsNullOrEmpty(writeDocUID))
            {
                isAuthorized = sDocUID == readDocUID || sDocUID == writeDocUID;
            }
            else
            {
                isAuthorized = _pageUnionAccessor.AuthorizeDocAccess(user.Identity.Name, sDocUID);
            }
            if (isAuthorized)
            {
                DocUID = sDocUID;
            }
            return isAuthorized;
        }
    }
}
