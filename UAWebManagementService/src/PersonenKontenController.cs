/*
 * Serves person accounts (Personenkonten) of a Mandant, Kanzlei and Betrieb over HTTP under
 * api/man/personenkonten, open only to the members role: single and list lookups, create, edit,
 * single and bulk delete, free-number queries and a per-document workflow check. Each action reads
 * the global settings and checks the caller's access. Two read actions use
 * Mandant.GetMandById2User; the rest use WebMandantAccess Authorize. Each action opens its own
 * ODBC connection from ConnStrUD and passes the Fibu value from the same connection context to
 * PersonenKonto's static methods. Failures either go into an Error field of a 200 reply or become
 * HTTP 401 or 500, depending on the action.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Web.Http;


using UAManagement;
using UAManagement.Fibu;

using UAWebCommon.Helpers;
using UAWebCommon.Plugins;
using UAWebCommon.Models;
using UAWebCommon.IndexAccess;

using UAWebCommon.Personenkonten;

namespace UAWebManagementService.Controller
{

    /// <summary>
    /// Adds a total record count and an array of accounts to SachKontoInfo, so one object can carry
    /// a page of results with the overall count.
    /// </summary>
    public class SachKontoInfoPaging : SachKontoInfo
    {
        public int TotalRecordsCount;
        public SachKontoInfo[] SachKonten;
    }
    /// <summary>
    /// Same shape for person accounts: the page of PersonenKonten plus the overall
    /// TotalRecordsCount.
    /// </summary>
    public class PersonenKontoInfoPaging : PersonenKontoInfo
    {
        public int TotalRecordsCount;
        public PersonenKontoInfo[] PersonenKonten;
    }

    [RoutePrefix("api/man/personenkonten")]
    [Authorize(Roles = "members")]
    public class PersonenKontenController : ApiController
    {


        /// <summary>
        /// Returns one account as a bare PersonenKontoInfo, not an IHttpActionResult, so every
        /// failure (no access, not found, exception) still comes back as HTTP 200 with only Error
        /// set.
        /// </summary>
        [HttpGet]
        [Route("getpersonenkonto")]
        public PersonenKontoInfo GetPersonenkonten(int mandNr, int kanzlei, int betriebNr, int nr)
        {

            var oGlobSettings = GlobalSettings.GetGlobalSettings();

            PersonenKontoInfo oResult = new PersonenKontoInfo();

            try
            {
                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {

                    con.Open();
                    // The caller's identity name goes into the Mandant lookup, so null or an Error
                    // here covers both a missing Mandant and missing rights.
                    var mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, this.User.Identity.Name, con);

                    if (mandant == null)
                        oResult.Error = new CManageError("Der Mandant existiert nicht oder die Zugriffsrechte sind unzureichend.");
                    else if (mandant.Error != null)
                        oResult.Error = new CManageError(mandant.Error.ErrorMsg);
                    else
                    {
                        try
                        {

                            // Looks the account up with 2 in the sixth argument first and, if that
                            // finds nothing, repeats the lookup with 1, so a number present under
                            // either value is found, with 2 winning.
                            var personenkonto = PersonenKonto.GetById(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, nr, 2, con, false);

                            if (personenkonto == null)
                            {
                                personenkonto = PersonenKonto.GetById(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, nr, 1, con, false);
                            }

                            if (personenkonto == null)
                                oResult.Error = new CManageError("Personenkonto nicht vorhanden!");
                            else if (personenkonto.Error != null)
                                oResult.Error = new CManageError(personenkonto.Error.ErrorMsg);
                            else
                            {
                                // Replaces the empty result object entirely, so the reply is the
                                // loaded account itself.
                                oResult = personenkonto;
                            }
                        }
                        catch (Exception exc)
                        {
                            // Exceptions from the lookup are caught here so the outer Mandant
                            // error handling is skipped; ToString puts type, message and stack
                            // trace into the error text.
                            oResult.Error = new CManageError(exc.ToString());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                oResult.Error = new CManageError(exc.ToString());
            }

            return oResult;


        }


        /// <summary>
        /// Unlike the single lookup, a missing Mandant or a Mandant error here yields HTTP 401
        /// instead of an Error field.
        /// </summary>
        [HttpGet]
        [Route("getpersonenkonten")]
        public IHttpActionResult GetPersonenkonten(int mandNr, int kanzlei, int betriebNr, string filter)
        {
            var oGlobSettings = GlobalSettings.GetGlobalSettings();

            PersonenKontoInfos oInfos = new PersonenKontoInfos();
            ObservableResult<PersonenKontoInfo[]> oResult = new ObservableResult<PersonenKontoInfo[]>(true);

            try
            {
                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {

                    con.Open();
                    // The connection opened above serves only this access check; the helper below
                    // gets no connection argument.
                    var mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, this.User.Identity.Name, con);
                  
                    if (mandant == null)
                        return Unauthorized();
                    else if (mandant.Error != null)
                        return Unauthorized();
                    else
                    {
                        // The filter string is passed through unchanged; the helper decides how it
                        // narrows the list.
                        oInfos = PersonenkontenHelper.GetPersonenkonten(mandNr, kanzlei, betriebNr, filter);
                        
                        oResult.ResultObject = oInfos.Result;
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are reported inside the ObservableResult with status 200, not as HTTP
                // 500.
                oResult.Error = new CManageError(exc.ToString());
            }

            return Ok(oResult);
        }

        /// <summary>
        /// Creates an account number nr with the given SA and a Base64-encoded description, then
        /// stores the number as text in KUNDENNR.
        /// </summary>
        [HttpGet]
        [Route("personenkontoadd")]
        public IHttpActionResult Add(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, Int64 nr, Int32 SA, string beschreibung)
        {

            try
            {
                if (!string.IsNullOrWhiteSpace(beschreibung))
                {
                    // The description arrives Base64-encoded and is decoded with Encoding.Default,
                    // e.g. "QUJD" becomes "ABC"; a malformed string throws FormatException, which
                    // ends in HTTP 500.
                    var bytes = System.Convert.FromBase64String(beschreibung);
                    beschreibung = System.Text.Encoding.Default.GetString(bytes); 
                }
                else
                {
                    beschreibung = "";
                }
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                ObservableResult<PersonenKontoInfo> resultPK = new ObservableResult<PersonenKontoInfo>(true);

                // Access is checked against user, Mandant, Kanzlei and Betrieb together with the
                // OAuth secret; a false Result becomes HTTP 401 carrying the error message.
                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));


                if (string.IsNullOrWhiteSpace(beschreibung)) beschreibung = "";

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();
                    var pkconto = PersonenKonto.Create(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, nr, SA, beschreibung, con);



                    // A null from Create is still returned as a 200 reply with a null
                    // ResultObject.
                    if (pkconto == null)
                        resultPK.ResultObject = pkconto;
                    else
                    {

                        // The created record gets its own number as text, e.g. NR 10001 gives
                        // KUNDENNR "10001", and Update writes that back on the same connection.
                        pkconto.KUNDENNR = pkconto.NR.ToString();
                        PersonenKonto.Update(pkconto, con);
                        resultPK.ResultObject = pkconto;

                    }
                    return Ok(resultPK);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }

        /// <summary>
        /// Deletes every account in the request body by its NR and SA and reports one combined
        /// BoolResult.
        /// </summary>
        [HttpPost]
        [Route("personenkontodeletemulti")]
        public IHttpActionResult DeleteMulti(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, PersonenKontoInfo[] pks)
        {
            try
            {
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                ObservableResult<BoolResult> resultDeleting = new ObservableResult<BoolResult>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                // This single BoolResult is shared across all iterations: once a delete fails,
                // Result stays false even if later deletes succeed.
                BoolResult oResult = new BoolResult(true, null);

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();

                    // A null body makes this loop throw, which ends in HTTP 500; an empty array
                    // skips it and leaves ResultObject as ObservableResult initialised it.
                    foreach (var pk in pks)
                    {
                        // Delete returns null on success and error information otherwise;
                        // deletions that already ran are not undone when a later one fails.
                        var deleteInfo = PersonenKonto.Delete(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, pk.NR, pk.SA, con);



                        if (deleteInfo == null)
                        {
                            resultDeleting.ResultObject = oResult;


                        }
                        else
                        {
                            // Error is overwritten on each failure, so with three accounts where
                            // the second and third fail, the reply carries the third one's error.
                            oResult.Error = deleteInfo;
                            oResult.Result = false;
                            resultDeleting.ResultObject = oResult;
                        }
                    }
                    return Ok(resultDeleting);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }

        /// <summary>
        /// Deletes a single account identified by nr and SA; a failed delete is reported as Result
        /// false with Error set inside a 200 reply.
        /// </summary>
        [HttpGet]
        [Route("personenkontodelete")]
        public IHttpActionResult Delete(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, Int64 nr, Int32 SA)
        {
            try
            {
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                ObservableResult<BoolResult> result = new ObservableResult<BoolResult>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                BoolResult oResult = new BoolResult(true, null);

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();

                    var deleteInfo = PersonenKonto.Delete(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, nr, SA, con);



                    if (deleteInfo == null)
                        result.ResultObject = oResult;
                    else
                    {
                        oResult.Error = deleteInfo;
                        oResult.Result = false;
                        result.ResultObject = oResult;
                    }

                    return Ok(result);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }


        /// <summary>
        /// Changes only the BEZEICHNUNG of an existing account; a blank or missing description
        /// clears it to an empty string.
        /// </summary>
        [HttpGet]
        [Route("personenkontoedit")]
        public IHttpActionResult Edit(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, Int64 nr, Int32 SA, string beschreibung)
        {

            try
            {

                if (!string.IsNullOrWhiteSpace(beschreibung))
                {
                    var bytes = System.Convert.FromBase64String(beschreibung);
                    beschreibung = System.Text.Encoding.Default.GetString(bytes);
                }
                else
                {
                    beschreibung = "";
                }
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                var result = new ObservableResult<PersonenKontoInfo>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();
                    // Unlike GetPersonenkonto, this uses the caller's SA directly with no fallback
                    // and passes true as the last argument.
                    var pkconto = PersonenKonto.GetById(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, nr,SA, con, true);

                    // A missing account is reported as HTTP 500 with a message, not as 404.
                    if (pkconto == null)
                        return InternalServerError(new Exception("Personenkonto nicht vorhanden!"));


                    pkconto.BEZEICHNUNG = beschreibung ;
                    
                    var pkeditresult = PersonenKonto.Update(pkconto, con);



                    // Only a null Error counts as success; any Update error turns into HTTP 500
                    // with the error text appended.
                    if (pkeditresult.Error == null)
                        result.ResultObject = pkconto;
                    else
                    {
                        return InternalServerError(new Exception("Fehler beim Aktualisieren des Personenkontos: " + pkeditresult.Error.ErrorMsg));
                    }


                    return Ok(result);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }

        /// <summary>
        /// Returns a number from GetNextFreeNumber for the given SA with 0 as the start value and
        /// true as the direction flag.
        /// </summary>
        [HttpGet]
        [Route("personenkontogetfirstfree")]
        public IHttpActionResult GetFirstFreeNumber(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, int sa)
        {

            long nr = 0;

            try
            {
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                ObservableResult<long> oResult = new ObservableResult<long>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();

                    // This and GetLastFreeNumber differ only in this boolean, true here and false
                    // there.
                    nr = PersonenKonto.GetNextFreeNumber(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, 0, sa, true, con);

                    oResult.ResultObject = nr;

                    return Ok(oResult);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }

        /// <summary>
        /// Same as GetFirstFreeNumber but passes false as the boolean to GetNextFreeNumber.
        /// </summary>
        [HttpGet]
        [Route("personenkontogetlastfree")]
        public IHttpActionResult GetLastFreeNumber(Int32 mandNr, Int32 kanzlei, Int32 betriebNr, int sa)
        {

            long nr = 0;

            try
            {
                var oGlobSettings = GlobalSettings.GetGlobalSettings();

                ObservableResult<long> oResult = new ObservableResult<long>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oGlobSettings.BaseSystemContext).Authorize(this.User.Identity.Name, mandNr, kanzlei, betriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                using (OdbcConnection con = new OdbcConnection(oGlobSettings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    con.Open();

                    nr = PersonenKonto.GetNextFreeNumber(mandNr, kanzlei, (int)oGlobSettings.BaseSystemContext.ConContext.Fibu, betriebNr, 0, sa, false, con);

                    oResult.ResultObject = nr;

                    return Ok(oResult);
                }
            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }
        }

        /// <summary>
        /// For each document ID, reports which account its Konto index field names and whether that
        /// account has a workflow; one result per ID, in input order.
        /// </summary>
        [HttpPost]
        [Route("personenkontocheckworkflowmulti")]
        public IHttpActionResult GetWorkflowMulti(Int32 nMandNr, Int32 nKanzlei, Int32 nBetriebNr, string[] sArrDocID)
        {
            var result = new ObservableResult<CheckKontoWorkflowResult>(false);
            List<CheckKontoWorkflowResult> lstRes = new List<CheckKontoWorkflowResult>();

            var oBaseSystem = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                // The access check covers the whole batch, so one 401 rejects all document IDs
                // together.
                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(oBaseSystem).Authorize(this.User.Identity.Name, nMandNr, nKanzlei, nBetriebNr, OAuthSettings.GetSecretIDBase64());

                if (mandantAccess.Result == false)
                    return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));

                using (OdbcConnection con = new OdbcConnection(oBaseSystem.ConContext.ConnStrUD))
                {
                    foreach (var docid in sArrDocID)
                    {
                        // Starts each entry at KONTO -1 with both flags false, so an entry that
                        // ends with an error still reports these defaults.
                        CheckKontoWorkflowResult res = new CheckKontoWorkflowResult();
                        res.DOCID = docid;
                        res.Error = null;
                        res.KONTO = -1;
                        res.HAS_ENABLE_WF_NOTES = false;
                        res.HAS_WF = false;

                        // Loads the document's index through the IExtendedDocIndex interface on
                        // the shared connection; an exception here aborts the whole batch with
                        // HTTP 500.
                        var doc = new Uniarchiv.UACommon.SysDocIndex(oBaseSystem, docid);
                        ((Uniarchiv.UACommon.ExtendedDocIndex.IExtendedDocIndex)doc).Load(con);

                        string sKonto = doc.GetIndexField("Konto");

                        Int64 nKonto = 0;
                        // Only a value that parses as Int64 is looked up: "4711" leads to account
                        // 4711, while an empty or non-numeric field gives the no-account error.
                        if (Int64.TryParse(sKonto, out nKonto))
                        {
                            //auf dem Formular wurde ein Konto eingetragen
                            var konto = PersonenKonto.GetByPrimary(nMandNr, nKanzlei, (int)oBaseSystem.ConContext.Fibu, nBetriebNr, nKonto, con);

                            // Per-document errors are stored on the entry and the loop goes on, so
                            // one bad document does not stop the others.
                            if (konto.Error != null)
                                res.Error = konto.Error;
                            else
                            {
                                res.KONTO = konto.NR;
                                // An account without a WORKFLOWNAME keeps HAS_WF false, but its
                                // number is still reported in KONTO.
                                if (string.IsNullOrWhiteSpace(konto.WORKFLOWNAME))
                                    res.Error = new CManageError("Dem Konto '" + konto.NR.ToString() + "' ist kein Workflow hinterlegt!");
                                else
                                {
                                    res.HAS_WF = true;
                                    res.WF_ID = konto.WORKFLOWId;
                                    // ENABLE_WFNOTES goes through Convert.ToBoolean; a value it
                                    // can't convert throws and fails the whole request with HTTP
                                    // 500.
                                    res.HAS_ENABLE_WF_NOTES = Convert.ToBoolean(konto.ENABLE_WFNOTES);
                                }


                            }
                        }
                        else
                        {
                            res.Error = new CManageError("Der Heftung wurde noch kein Konto zugeordnet!");
                        }

                        lstRes.Add(res);
                    }

                }
                result.Error = null;
                // The entries go into ResultObjectCollection, not ResultObject, with Error cleared
                // after the loop.
                result.ResultObjectCollection = lstRes.ToArray();

            }
            catch (Exception exc)
            {
                return InternalServerError(exc);
            }


            return Ok(result);
        }
    }
}
