/*
 * Returns the MandatBasisInfos of one user, but only after Authorize has accepted a key; calling
 * GetAllByUserFibu earlier throws NOT_AUTHORIZED. The ODBC connection is created once in the
 * constructor and reused by each query, together with the user id stored by Authorize.
 */
using System;
using UAWebCommon.Helpers;
using UAManagement;
using System.Data.Odbc;
using UAManagement.Context;
using UAManagement.Fibu;

namespace UAWebCommon
{
    public class MandAccess
    {
        bool _bIsAuthorized;
        string _sKuerzel;
        CBaseSystemContext _BaseSystemContext;
        OdbcConnection _OdbcCon;

        public MandAccess(CBaseSystemContext baseSystemContext)
        {
            _BaseSystemContext = baseSystemContext;
            _OdbcCon = new OdbcConnection(baseSystemContext.ConContext.ConnStrUD);
        }

        protected void ThrowIfNotAuthorized()
        {
            if (_bIsAuthorized == false)
            {
                throw new Exception("NOT_AUTHORIZED");
            }
        }

        /// <summary>
        /// A wrong key returns false and leaves any earlier authorization and user untouched; a
        /// second accepted call replaces the stored user.
        /// </summary>
        public bool Authorize(string sKuerzel, string sRessourceServiceSecretKey)
        {
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
            {
                return false;
            }

            _sKuerzel = sKuerzel;
            _bIsAuthorized = true;

            return true;
        }

        public MandatBasisInfos GetAllByUserFibu()
        {
            ThrowIfNotAuthorized();

            // The context's Fibu value is passed as an int.
            return Mandant.GetByFibuUser(_sKuerzel, (int)_BaseSystemContext.ConContext.Fibu, _OdbcCon);
        }
    }
}
