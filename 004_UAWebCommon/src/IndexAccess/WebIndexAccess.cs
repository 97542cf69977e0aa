using System.Data.Odbc;
using System.Security.Principal;
using UAManagement;
using UAManagement.Context;
using UAManagement.Helpers;
using UAWebCommon.Helpers;

namespace UAWebCommon.IndexAccess
{
    /// <summary>
    /// Access to the index of one document: after a successful Authorize, DocUID is the document authorized.
    /// </summary>
    public class WebIndexAccess
    {
        private readonly string _sConn;

        private WebIndexAccess(string sConn)
        {
            _sConn = sConn;
        }

        public string DocUID { get; private set; }

        /// <summary>
        /// Access to capture documents: the document lies in a stack of the user (SYS_STAPEL.USER_ID).
        /// </summary>
        public static WebIndexAccess GetCapIndexAccess(CBaseSystemContext baseSystemContext)
        {
            return new WebIndexAccess(baseSystemContext.ConContext.ConnStrUD);
        }

        public bool Authorize(IPrincipal user, string sDocUID, string sRessourceServiceSecretKey)
        {
            DocUID = null;
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
            {
                return false;
            }
            if (IsInUserStack(user.Identity.Name, sDocUID))
            {
                DocUID = sDocUID;
                return true;
            }
            return false;
        }

        private bool IsInUserStack(string sKuerzel, string sDocUID)
        {
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcCommand cmd = new OdbcCommand("select count(*) from SYS_STAPEL inner join SYS_MAPPEN on (SYS_STAPEL.ID=SYS_MAPPEN.STAPEL_ID) inner join SYS_DMS_HEFT on (SYS_MAPPEN.ID=SYS_DMS_HEFT.MAPPEN_ID) where SYS_STAPEL.USER_ID = ? and SYS_DMS_HEFT.ID = ?", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("", sKuerzel ?? "");
                cmd.Parameters.AddWithValue("", sDocUID ?? "");
                return CDbFunctions.ConvertDBValueSafe<int>(cmd.ExecuteScalar(), 0) == 1;
            }
        }
    }
}
