/*
 * Web API endpoints under api/man/SV let a signed-in member create, change, delete and list their
 * own Stellvertreter entries. Each action takes the connection string from the global settings,
 * opens its own ODBC connection for the request and passes the data work to CStellvertreter. Add
 * and edit share the same date checks and both end in
 * CStellvertreter.CreateOrUpdateStellvertreterEntry. Edit and delete first load the caller's
 * entries with GetStellvertreterForUser and act only on IDs found among them. Validation and
 * storage errors return HTTP 200 with the message in the ObservableResult's Error, while
 * exceptions become HTTP 500.
 */
using System;
using System.Linq;
using System.Web.Http;
using UAManagement;
using UAManagement.BBS;
using UAWebCommon.Models;
using UAWebCommon.Models.RequestInfos;
using System.Data.Odbc;
using UAWebCommon.Helpers;

namespace UAWebManagementService.Controller
{
    /// <summary>
    /// Every action needs the members role, and the owner is taken from User.Identity.Name rather
    /// than from the request body.
    /// </summary>
    [RoutePrefix("api/man/SV")]
    [Authorize(Roles = "members")]
    public class StellvertreterController : ApiController
    {
        /// <summary>
        /// Methode um Stellvertreter hinzuzufügen 
        /// </summary>
        [HttpPost]
        [Route("addstellvertreter")]
        public IHttpActionResult AddStellvertreter(StellvertreterRequestInfo newStellvertreterInfo)
        {
            var obsRes = new ObservableResult<CStellvertreterInfo>(true);
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                // The ID is a new GUID in "N" format, upper-cased, which gives 32 hex characters
                // without hyphens, so CreateOrUpdateStellvertreterEntry gets a new ID on every
                // add.
                var sNewStellvertreterInfo = new CStellvertreterInfo()
                {
                    ID = Guid.NewGuid().ToString("N").ToUpper(),
                    Description = newStellvertreterInfo.Description,
                    KUERZEL = User.Identity.Name,
                    KuerzelFullname = newStellvertreterInfo.KuerzelFullname,
                    StellvertreterFullname = newStellvertreterInfo.StellvertreterFullname,
                    StellvertreterIdentifier = newStellvertreterInfo.StellvertreterIdentifier,
                    StellvertreterTyp = newStellvertreterInfo.StellvertreterTyp
                };

                // TryParse overwrites this initial value; a failed parse yields DateTime.MinValue
                // and is caught by the false return, while the extra comparison also rejects input
                // that parses to exactly 1 January 1900 at midnight.
                var beginDateTime = new DateTime(1900, 1, 1);
                if (!DateTime.TryParse(newStellvertreterInfo.BeginDateTime, out beginDateTime) || beginDateTime == new DateTime(1900, 1, 1))
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Fehler beim Konvertieren des Startdatums!");
                    return Ok(obsRes);
                }

                var endDateTime = new DateTime(1900, 1, 1);
                if (!DateTime.TryParse(newStellvertreterInfo.EndDateTime, out endDateTime) || endDateTime == new DateTime(1900, 1, 1))
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Fehler beim Konvertieren des Enddatums!");
                    return Ok(obsRes);
                }

                // The start is compared with Today (midnight) and the end with Now, so at 10:00 a
                // start of today 08:00 is accepted but an end of today 09:00 is rejected.
                if (beginDateTime < DateTime.Today || endDateTime <= DateTime.Now)
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Weder Start- noch Enddatum dürfen in der Vergangenheit liegen!");
                    return Ok(obsRes);
                }

                // Equal start and end pass this check, because only an end strictly before the
                // start is refused.
                if (endDateTime < beginDateTime)
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Das Enddatum darf nicht vor dem Startdatum liegen!");
                    return Ok(obsRes);
                }

                // The dates are copied into the entry only after every check has passed, so an
                // early return never sends a half-filled entry to storage.
                sNewStellvertreterInfo.BeginDateTime = beginDateTime;
                sNewStellvertreterInfo.EndDateTime = endDateTime;

                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    // The returned object replaces the local one, and its Error property alone
                    // decides whether the reply carries the stored entry or the error.
                    sNewStellvertreterInfo = CStellvertreter.CreateOrUpdateStellvertreterEntry(sNewStellvertreterInfo, mycon);

                    if (sNewStellvertreterInfo.Error != null)
                    {
                        obsRes.Error = sNewStellvertreterInfo.Error;
                        obsRes.ResultObject = null;
                    }
                    else
                    {
                        obsRes.Error = null;
                        obsRes.ResultObject = sNewStellvertreterInfo;
                    }

                }
            }
            catch (Exception e)
            {
                // Failures in opening the connection or in storage also end up here as HTTP 500
                // instead of an ObservableResult.
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Methode um Stellvertreter anzupassen
        /// </summary>
        [HttpPost]
        [Route("editstellvertreter")]
        public IHttpActionResult EditStellvertreter(StellvertreterRequestInfo stellvertreterInfo)
        {
            var obsRes = new ObservableResult<CStellvertreterInfo>(true);
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                // Unlike the add action, the ID comes from the request, and the ownership check
                // below decides whether it may be used.
                var sStellvertreterInfo = new CStellvertreterInfo()
                {
                    ID = stellvertreterInfo.ID,
                    Description = stellvertreterInfo.Description,
                    KUERZEL = User.Identity.Name,
                    KuerzelFullname = stellvertreterInfo.KuerzelFullname,
                    StellvertreterFullname = stellvertreterInfo.StellvertreterFullname,
                    StellvertreterIdentifier = stellvertreterInfo.StellvertreterIdentifier,
                    StellvertreterTyp = stellvertreterInfo.StellvertreterTyp
                };

                // These are the same date rules as in AddStellvertreter; keep both copies in step
                // when changing either.
                var beginDateTime = new DateTime(1900, 1, 1);
                if (!DateTime.TryParse(stellvertreterInfo.BeginDateTime, out beginDateTime) || beginDateTime == new DateTime(1900, 1, 1))
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Fehler beim Konvertieren des Startdatums!");
                    return Ok(obsRes);
                }

                var endDateTime = new DateTime(1900, 1, 1);
                if (!DateTime.TryParse(stellvertreterInfo.EndDateTime, out endDateTime) || endDateTime == new DateTime(1900, 1, 1))
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Fehler beim Konvertieren des Enddatums!");
                    return Ok(obsRes);
                }

                if (beginDateTime < DateTime.Today || endDateTime <= DateTime.Now)
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Weder Start- noch Enddatum dürfen in der Vergangenheit liegen!");
                    return Ok(obsRes);
                }

                if (endDateTime < beginDateTime)
                {
                    obsRes.ResultObject = null;
                    obsRes.Error = new CManageError("Das Enddatum darf nicht vor dem Startdatum liegen!");
                    return Ok(obsRes);
                }

                sStellvertreterInfo.BeginDateTime = beginDateTime;
                sStellvertreterInfo.EndDateTime = endDateTime;

                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    // The caller's entries are loaded under the upper-cased login name, and the
                    // update runs only if the requested ID is among them.
                    CStellvertreter.GetStellvertreterForUser(User.Identity.Name.ToUpper(), out CStellvertreterInfo[] ownEntries, mycon);
                    if (!ownEntries.Any(sv => sv.ID == sStellvertreterInfo.ID))
                    {
                        obsRes.ResultObject = null;
                        obsRes.Error = new CManageError("Der Stellvertreter existiert nicht oder die Zugriffsrechte sind unzureichend.");
                        return Ok(obsRes);
                    }
                    // The same storage call as for adding is used, so an edit is the ID-matched
                    // case of create-or-update.
                    sStellvertreterInfo = CStellvertreter.CreateOrUpdateStellvertreterEntry(sStellvertreterInfo, mycon);

                    if (sStellvertreterInfo.Error != null)
                    {
                        obsRes.Error = sStellvertreterInfo.Error;
                        obsRes.ResultObject = null;
                    }
                    else
                    {
                        obsRes.Error = null;
                        obsRes.ResultObject = sStellvertreterInfo;
                    }
                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Methode, um Stellvertreter zu löschen
        /// </summary>
        [HttpPost]
        [Route("deletestellvertreter")]
        public IHttpActionResult DeleteStellvertreter(string[] sArrID)
        {
            var obsRes = new ObservableResult<bool>(true);
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    var deleteError = new CManageError();
                    // The caller's entries are loaded once, before the loop, and every requested
                    // ID is checked against this single list.
                    CStellvertreter.GetStellvertreterForUser(User.Identity.Name.ToUpper(), out CStellvertreterInfo[] ownEntries, mycon);

                    // A null array throws here and becomes HTTP 500, while an empty array skips
                    // the loop and returns true.
                    foreach (var id in sArrID)
                    {
                       // Owned IDs are deleted right away; an unknown or foreign ID produces an
                       // error object instead of a delete call.
                       var error = ownEntries.Any(sv => sv.ID == id) ? CStellvertreter.Delete(id, mycon) : new CManageError("Der Stellvertreter '" + id + "' existiert nicht oder die Zugriffsrechte sind unzureichend.");
                       // deleteError takes each item's result until one carries a non-blank
                       // message, and that first message is kept from then on. For example, with
                       // IDs A (owned), B (not owned) and C (owned), B sets the message, C is
                       // still deleted, and the reply is false.
                       if (string.IsNullOrWhiteSpace(deleteError.ErrorMsg))
                           deleteError = error;
                    }

                    // The reply is a plain bool, not an ObservableResult, so a false reply does
                    // not mean nothing was deleted.
                    if (!string.IsNullOrWhiteSpace(deleteError.ErrorMsg))
                    {
                        return Ok(false);
                    }

                    return Ok(true);
                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Methode, um alle Stellvertreter des aktuell eingeloggten Mandanten zu holen
        /// </summary>
        [HttpGet]
        [Route("getallstellvertreter")]
        public IHttpActionResult GetAllStellvertreter()
        {
            // The constructor gets false here and the entries go into ResultObjectCollection,
            // while the single-entry actions pass true and fill ResultObject.
            var obsRes = new ObservableResult<CStellvertreterInfo>(false);
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    // The returned object carries the error, and the entries come back through the
                    // out array.
                    var _result =
                        CStellvertreter.GetStellvertreterForUser(User.Identity.Name.ToUpper(), out CStellvertreterInfo[] mySVArray, mycon);

                    // The array is returned in both branches, so the client gets whatever entries
                    // were loaded even when an error is reported.
                    if (_result.Error != null)
                    {
                        obsRes.Error = _result.Error;
                        obsRes.ResultObjectCollection = mySVArray;
                    }
                    else
                    {
                        obsRes.ResultObjectCollection = mySVArray;
                        obsRes.Error = null;
                    }
                }          
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }
    }
}
