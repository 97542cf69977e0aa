using System.Data.Odbc;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using UAManagement;
using UAManagement.Context;
using UAWebCommon.Helpers;

namespace UAWebCommon.IndexAccess
{
    /// <summary>
    /// Access to the index of one document: after a successful Authorize, DocUID is the document authorized.
    /// </summary>
    public class WebIndexAccess
    {
        private readonly string _sConn;
        private bool _bWorkflow;

        private WebIndexAccess(string sConn)
        {
            _sConn = sConn;
        }

        public string DocUID { get; private set; }

        /// <summary>
        /// Access to archived documents, on the UD connection of a freshly initialised context.
        /// </summary>
        public static WebIndexAccess GetArcIndexAccess()
        {
            return new WebIndexAccess(new CConnectionContext().Init(null, null).ConnStrUD);
        }

        /// <summary>
        /// Access to workflow documents: the user has a step in the document's workflow, or was invited into it as
        /// an alias (WFINVITED_ALIASES.ALIAS_ID).
        /// </summary>
        public static WebIndexAccess GetWFIndexAccess(CBaseSystemContext baseSystemContext)
        {
            return new WebIndexAccess(baseSystemContext.ConContext.ConnStrUD) { _bWorkflow = true };
        }

        /// <summary>
        /// A deep-link token (claim doc_read_right or doc_write_right) gives access to its document only; any other
        /// user to documents in a folder of his folder table &lt;KUERZEL&gt;_ORDNER.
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
                isAuthorized = _bWorkflow ? IsWorkflowParticipant(user.Identity.Name, sDocUID) : IsInUserFolder(user.Identity.Name, sDocUID);
            }
            if (isAuthorized)
            {
                DocUID = sDocUID;
            }
            return isAuthorized;
        }

        private bool IsInUserFolder(string sKuerzel, string sDocUID)
        {
            // The user code becomes part of a table name, so only letters, digits and underscore are accepted.
            if (string.IsNullOrEmpty(sKuerzel) || !sKuerzel.All(c => char.IsLetterOrDigit(c) || c == '_'))
                return false;

            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcCommand cmd = new OdbcCommand($"select UID_THIS from SYS_SUCHTAB inner join {sKuerzel}_ORDNER on ({sKuerzel}_ORDNER.ARO = SYS_SUCHTAB.ARO) where UID_THIS = ?", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("", sDocUID);
                return cmd.ExecuteScalar() != null;
            }
        }

        private bool IsWorkflowParticipant(string sKuerzel, string sDocUID)
        {
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcCommand cmd = new OdbcCommand("select count(*) from WFSTEPS S where S.DOC_ID = ? and (S.KUERZEL = ? or exists"
                + " (select 1 from WFINVITED_ALIASES A where A.WF_INSTANCEID = S.WF_ID and A.ALIAS_ID = ?))", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("", sDocUID ?? "");
                cmd.Parameters.AddWithValue("", sKuerzel ?? "");
                cmd.Parameters.AddWithValue("", sKuerzel ?? "");
                return (int)cmd.ExecuteScalar() > 0;
            }
        }
    }
}
