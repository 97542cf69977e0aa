/*
 * Serves three GET endpoints for one archived document, chosen by its UID: its workflow history,
 * the layout of its index entry mask, and the index values stored for it. Each action first runs a
 * per-document access check and returns 401 if that check fails. GetIndexFieldData builds on
 * GetIndexFieldDefinition: it calls that action in-process for the field definitions, then uses
 * each definition's internal column name to read the document's search-table row. Payloads are
 * wrapped in ObservableResult, and exceptions caught by an action are returned as 500 responses.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using UAManagement.Archiv;
using UAManagement.Archiv.AROFieldFunction;
using UAManagement.Fibu;
using UAManagement.Helpers;
using UAWebCommon.Helpers;
using UAWebCommon.IndexAccess;
using UAWebCommon.Models;
using Uniarchiv;
using Uniarchiv.UACommon.ExtendedDocIndex;

namespace UAWebArchivService.Controller
{
    /// <summary>
    /// Web API grants the route to a caller in either listed role; each action still checks access
    /// to the specific document.
    /// </summary>
    [RoutePrefix("api/arc/ArcIndex")]
    [Authorize(Roles = "members, deep_link_arc_view")]
    public class ArcIndexController : ApiController
    {
        [HttpGet]
        [Route("getDocWFHistorie")]
        public IHttpActionResult GetDocWFHistorie(string docUID)
        {
            if (!WebIndexAccess.GetArcIndexAccess().Authorize(User, docUID, OAuthSettings.GetSecretIDBase64()))
            {
                return Unauthorized();
            }

            ObservableResult<CWFHistoryEntry[]> observableResult = new ObservableResult<CWFHistoryEntry[]>(true);
            GlobalSettings gs = GlobalSettings.GetGlobalSettings();

            using (OdbcConnection connection = new OdbcConnection(gs.BaseSystemContext.ConContext.ConnStrUD))
            {
                connection.Open();

                // History is fetched with the connection string, keyed by the docUID parameter.
                observableResult.ResultObject = Common.Archive.GetDmsHistoryExt(docUID, gs.BaseSystemContext.ConContext.ConnStrUD);
            }

            return Ok(observableResult);
        }

        [HttpGet]
        [Route("GetIndexFieldData")]
        public IHttpActionResult GetIndexFieldData(string docUID)
        {
            // The same access object is used later for its DocUID, so the document id used in the
            // queries comes from the object that ran Authorize rather than directly from the
            // parameter.
            WebIndexAccess webIndexAccess = WebIndexAccess.GetArcIndexAccess();

            if (!webIndexAccess.Authorize(User, docUID, OAuthSettings.GetSecretIDBase64()))
            {
                return Unauthorized();
            }

            CapIndexInfoObjects capIndexInfoObjects = new CapIndexInfoObjects();

            ObservableResult<CapIndexInfoObjects> observableResult = new ObservableResult<CapIndexInfoObjects>(true);

            List<StringKeyValuePaarInfo> keyValuePaarInfos = new List<StringKeyValuePaarInfo>();

            GlobalSettings gs = GlobalSettings.GetGlobalSettings();
            // Only the document id and the system context vary here; the boolean options are fixed
            // for this endpoint.
            CapIndexCollection ind = new CapIndexCollection(gs.BaseSystemContext, webIndexAccess.DocUID, true, false, false, false, false, false, false, false);

            try
            {
                ((IExtendedDocIndex)ind).Load();

                using (OdbcConnection connection = new OdbcConnection(gs.BaseSystemContext.ConContext.ConnStrUD))
                {
                    connection.Open();

                    ObservableResult<FeldInfo[]> observableResultFields = null;

                    try
                    {
                        // Reuses the definition action as a plain method call, so its
                        // authorization check runs a second time. Its IHttpActionResult is
                        // unwrapped: an Ok result yields the field array, and an ExceptionResult
                        // is passed on as a 500.
                        IHttpActionResult httpActionResult = GetIndexFieldDefinition(webIndexAccess.DocUID);

                        if (httpActionResult is OkNegotiatedContentResult<ObservableResult<FeldInfo[]>>)
                        {
                            observableResultFields = (httpActionResult as OkNegotiatedContentResult<ObservableResult<FeldInfo[]>>).Content;
                        }
                        else if (httpActionResult is System.Web.Http.Results.ExceptionResult)
                        {
                            return InternalServerError((httpActionResult as System.Web.Http.Results.ExceptionResult).Exception);
                        }
                    }
                    catch(Exception ex)
                    {
                        return InternalServerError(ex);
                    }

                    // Joins the search row to its folder, shelf and archive so that AROEXT holds
                    // the three descriptions joined by colons, for example
                    // "ArchiveA:Shelf1:Folder7".
                    OdbcCommand indexCommand = new OdbcCommand(
@"SELECT *,  ARCHIVE.BESCHR + ':' + REGALE.BESCHR + ':' + ORDNER.BESCHR as AROEXT
 FROM SYS_SUCHTAB 
join ORDNER ON SYS_SUCHTAB.ARO = ORDNER.ARO
join ARCHIVE on ORDNER.ANAME = ARCHIVE.ANAME
join REGALE on REGALE.RNAME = ORDNER.RNAME
where SYS_SUCHTAB.UID_THIS = ?",connection);
                    // ODBC binds parameters by position to the "?" marker, so the empty parameter
                    // name has no effect.
                    indexCommand.Parameters.AddWithValue("", webIndexAccess.DocUID);

                    using (OdbcDataReader indexReader = indexCommand.ExecuteReader())
                    {
                        // Only the first matching row is used; if there is none, DocIndexInfos
                        // ends up as an empty array while the booking data below is still loaded.
                        if (indexReader.Read())
                        {
                            foreach (var field in observableResultFields.ResultObject)
                            {
                                // Columns are looked up by each field's INDEX_BEZ, which is the
                                // field's InternName. A missing column makes the reader indexer
                                // throw, and the outer catch turns that into a 500; a DBNull value
                                // becomes an empty string.
                                string fieldval = indexReader[field.INDEX_BEZ].ToString();

                                StringKeyValuePaarInfo keyValuePaarInfo = new StringKeyValuePaarInfo()
                                {
                                    DicKey = field.Name,
                                    DicValue = fieldval
                                };

                                keyValuePaarInfos.Add(keyValuePaarInfo);
                            }

                            // The archive path is added after all field entries, under the fixed
                            // key "AROEXT".
                            string arcpath = indexReader["AROEXT"].ToString();

                            StringKeyValuePaarInfo arcpathKeyValuePaarInfo = new StringKeyValuePaarInfo()
                            {
                                DicKey = "AROEXT",
                                DicValue = arcpath
                            };

                            keyValuePaarInfos.Add(arcpathKeyValuePaarInfo);
                        }
                    }

                    // Runs while the connection is still open, because the connection object is
                    // passed in.
                    capIndexInfoObjects.BuMainInfoBase = SysBuMain.GetFromArc(webIndexAccess.DocUID, connection);
                }

                capIndexInfoObjects.DocIndexInfos = keyValuePaarInfos.ToArray();

                observableResult.ResultObject = capIndexInfoObjects;
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(observableResult);
        }

        [HttpGet]
        [Route("GetIndexFieldDefinition")]
        public IHttpActionResult GetIndexFieldDefinition(string docUID)
        {
            if (!WebIndexAccess.GetArcIndexAccess().Authorize(User, docUID, OAuthSettings.GetSecretIDBase64()))
            {
                return Unauthorized();
            }

            List<FeldInfo> feldInfo = new List<FeldInfo>();

            ObservableResult<FeldInfo[]> observableResult = new ObservableResult<FeldInfo[]>(true);

            try
            {
                GlobalSettings gs = GlobalSettings.GetGlobalSettings();

                // Stays string.Empty when no search row matches the UID; the field lookup below is
                // then called with that value.
                string aro = string.Empty;

                bool appendedSectionInMask = false;

                using (OdbcConnection connection = new OdbcConnection(gs.BaseSystemContext.ConContext.ConnStrUD))
                {
                    connection.Open();

                    // Read on the same connection before it is closed, because later code needs
                    // the flag after the using block.
                    appendedSectionInMask = SystemContextVarHelper.GetAppendedFieldsInMaskFlag(connection);

                    OdbcCommand arocmd = new OdbcCommand("", connection);
                    arocmd.CommandText = "select ARO from SYS_SUCHTAB where UID_THIS=?";
                    arocmd.Parameters.AddWithValue("", docUID);

                    using (OdbcDataReader reader = arocmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            aro = reader["ARO"].ToString();
                        }
                    }
                }

                // Takes a connection string and opens its own access, so it can run after the
                // connection above has been disposed.
                List<Feldbeschreibung> fieldbescr = CAROFieldHelpers.GetFildsDescriptionListSorted(aro, gs.BaseSystemContext.ConContext.ConnStrUD, false, CAROFieldHelpers.FieldSelectType.OrderByYA);

                int maxYeMainPart = 0;

                if (appendedSectionInMask)
                {
                    // Uses the largest bottom edge (ye) of the main fields; 0 when there are no
                    // main fields.
                    maxYeMainPart = fieldbescr.Where(y => y.Appended_Flag == 0).Select(x => x.ye).DefaultIfEmpty(0).Max();
                }

                // Vertical scale factor applied to every y coordinate; the x coordinates use the
                // same 1.2 written inline.
                double resY = 1.2;

                foreach (Feldbeschreibung feld in fieldbescr)
                {
                    FeldInfo fs = new FeldInfo();

                    fs.APPENDED_FLAG = feld.Appended_Flag;
                    fs.ARO = aro;
                    fs.ART = feld.art;
                    fs.BESCHREIBUNG = feld.szBeschreibung;
                    fs.DESCRIPTION_LIST_ENTRIES = feld.DescriptionListItems;
                    fs.EXT_ART = feld.ExtArt;
                    fs.Id = feld.ID;
                    fs.INDEX_BEZ = feld.InternName;
                    fs.INFO = feld.szInfo;
                    fs.Name = feld.szName;
                    fs.Label = feld.szName;
                    fs.TAG = feld.szName;
                    // Scales by 1.2 and subtracts about 2 before the cast truncates toward zero;
                    // for example, xa 50 gives 60 - 2, about 58.
                    fs.XA = (int)(feld.xa * 1.2 - (1.2 - 1.0) * 10);
                    fs.XE = (int)(feld.xe * 1.2 - (1.2 - 1.0) * 10);

                    // The shift applies only when the mask flag is set and the field is marked as
                    // appended; every other field keeps its own scaled position.
                    if (appendedSectionInMask && fs.APPENDED_FLAG == 1)
                    {
                        // Offsets the field by the scaled height of the main part. For example, ya
                        // 10 with maxYeMainPart 200 gives 12 + 240 = 252. Each term is truncated
                        // separately.
                        fs.YA = (int)(feld.ya * resY) + ((int)(maxYeMainPart * resY));
                        fs.YE = (int)(feld.ye * resY) + ((int)(maxYeMainPart * resY));
                    }
                    else
                    {
                        // Static text fields have their bottom edge pulled up by 13 after scaling;
                        // for example, ye 50 gives 60 - 13 = 47.
                        if ((ErfassungsMaskType)fs.EXT_ART == ErfassungsMaskType.StaticsTextField)
                        {
                            fs.YE = (int)(feld.ye * resY) - 13;
                        }
                        else
                        {
                            fs.YE = (int)(feld.ye * resY);
                        }
                        // For fields that are not shifted, the top edge is scaled the same way
                        // regardless of field type.
                        fs.YA = (int)(feld.ya * resY);
                    }

                    feldInfo.Add(fs);
                }

                // The array keeps the order returned by the sorted field lookup.
                observableResult.ResultObject = feldInfo.ToArray();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(observableResult);
        }
    }
}
