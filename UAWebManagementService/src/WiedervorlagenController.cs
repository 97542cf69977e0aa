/*
 * Reads and writes the Wiedervorlage entries held in a document's index, addressed by document ID.
 * Both actions load a SysDocIndex through the global system context. Reading returns the index's
 * entries as a collection, and writing hands the posted array to the index and saves it.
 * Exceptions in either action become HTTP 500.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using UAManagement.Wiedervorlage;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using System.Security.Claims;
using Uniarchiv.UACommon;
using UAManagement;

namespace UAWebManagementService.Controller
{
    [RoutePrefix("api/man/wiedervorlagen")]
    [Authorize(Roles = "members")]
    public class WiedervorlagenController : ApiController
    {
        [HttpGet]
        [Route("getwiedervorlagenbydoc")]
        public IHttpActionResult GetWiedervorlagenByUser(string sDocID)
        {
            #region initialisieren
            UAManagement.Context.CBaseSystemContext cbsc = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            ObservableResult<SysWiedervorlageInfo> retVal = new ObservableResult<SysWiedervorlageInfo>(false);
            #endregion

            try
            {
                // An index that fails to load is reported as an error inside the result, not as an
                // HTTP error status.
                SysDocIndex dIndex = new SysDocIndex(cbsc, sDocID);
                dIndex.Load();
                if (dIndex.IsLoaded)
                {
                    SysWiedervorlageInfos wiedervorlagen = dIndex.GetWiedervorlageInfos();
                    if (wiedervorlagen != null && wiedervorlagen.Result != null)
                    {
                        foreach (var item in wiedervorlagen.Result)
                        {
                            // Every entry gets a new random UID on each call, so UIDs differ
                            // between two reads of the same document and cannot be used to match
                            // entries across requests.
                            item.UID = Guid.NewGuid().ToString("N");
                        }
                        retVal.ResultObjectCollection = wiedervorlagen.Result;
                        retVal.Error = wiedervorlagen.Error;
                    }
                    else
                    {
                        // Having no entries is not an error, so the collection and the error are
                        // both null.
                        retVal.ResultObjectCollection = null;
                        retVal.Error = null;
                    }
                }
                else
                {
                    retVal.ResultObjectCollection = null;
                    retVal.Error = new UAManagement.CManageError("Der Index des Dokuments konnte nicht geladen werden!");
                }


            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }


            return Ok(retVal);
        }

        [HttpPost]
        [Route("savewiedervorlagenbydoc")]
        public IHttpActionResult SaveWiederVorlagenByDoc(string sDocID, SysWiedervorlageInfo[] arrWiedervorlagen)
        {
            #region Initialisierung

            ObservableResult<bool> retVal = new ObservableResult<bool>(true);
            UAManagement.Context.CBaseSystemContext cbsc = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            #endregion

            try
            {
                foreach (SysWiedervorlageInfo currWv in arrWiedervorlagen)
                {
                    // ToLocalTime converts UTC values, treats Unspecified kinds as UTC and leaves
                    // Local values unchanged; e.g. 08:00 UTC becomes 10:00 on a server at UTC+2. A
                    // null array throws here and ends in HTTP 500.
                    currWv.WV_DATUM = currWv.WV_DATUM.ToLocalTime();
                }
                SysDocIndex dIndex = new SysDocIndex(cbsc, sDocID);
                dIndex.Load();
                // The posted array becomes the result with no error and is set on the loaded
                // index, which Save then writes. The response is true once Save returns without
                // throwing.
                SysWiedervorlageInfos infos = new SysWiedervorlageInfos();
                infos.Error = null;
                infos.Result = arrWiedervorlagen;
                dIndex.SetWiedervorlageInfos(infos);
                dIndex.Save();
                retVal.ResultObject = true;

            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }


            return Ok(retVal);
        }
    }
}
