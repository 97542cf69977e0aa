using System.Data.Odbc;
using UAManagement;
using UAManagement.Context;
using UAManagement.Fibu;
using UAWebCommon.Helpers;

namespace UAWebCommon.IndexAccess
{
    /// <summary>
    /// Access to the accounts of a client company (Mandant): the caller must present the shared secret and the
    /// user must have a right on the Mandant.
    /// </summary>
    public class WebMandantAccess
    {
        CBaseSystemContext _BaseSystemContext;

        private WebMandantAccess(CBaseSystemContext baseSystemContext)
        {
            _BaseSystemContext = baseSystemContext;
        }

        public static WebMandantAccess GetKontoAccess(CBaseSystemContext baseSystemContext)
        {
            return new WebMandantAccess(baseSystemContext);
        }

        /// <summary>Result false with the reason in Error when access is refused.</summary>
        public BoolResult Authorize(string sKuerzel, int nMandNr, int nKanzlei, int nBetriebNr, string sRessourceServiceSecretKey)
        {
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
                return new BoolResult(false, "NOT_AUTHORIZED");

            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();
                MandantInfo mandant = Mandant.GetMandById2User(nMandNr, nKanzlei, (int)_BaseSystemContext.ConContext.Fibu, sKuerzel, con);
                if (mandant == null)
                    return new BoolResult(false, "Der Mandant existiert nicht oder die Zugriffsrechte sind unzureichend.");
                if (mandant.Error != null)
                    return new BoolResult(false, mandant.Error.ErrorMsg);
            }

            return new BoolResult(true);
        }
    }
}
