/*
 * Exposes capture-stack operations as HTTP endpoints under api/cap/stack, each a thin wrapper
 * around a CapStackAccess helper created per request on the shared BaseSystemContext from
 * GlobalSettings. Most actions follow one sequence: create the helper, register it for disposal
 * with the request, check the caller against the stack with the Base64 OAuth secret, call one
 * helper method and wrap its return in an ObservableResult. An exception whose message is
 * NOT_AUTHORIZED becomes a 401, and other exceptions or a non-null Error on a helper result become
 * a 500. The two stack-filter actions bypass the helper and work on a per-user StackFilter.
 */
using System;
using System.IO;
using System.Web.Http;
using UAWebCommon;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using UAWebCommon.Models.TreeNodes;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using UAManagement.Capture;
using common_cs;
using System.Net.Http.Headers;
using Uniarchiv.UACommonUD;

namespace UAWebCaptureService.Controllers
{
    /// <summary>
    /// The role requirement is a first gate that runs before any action body; the per-stack
    /// Authorize call inside most actions is a second, separate check on top of it.
    /// </summary>
    [RoutePrefix("api/cap/stack")]
    [Authorize(Roles = "members")]
    public class StackManagerController : ApiController
    {
        #region REAL Nodes

        /// <summary>
        /// Takes a posted StackNodeRequestInfo and returns the RealTreeNode collection the helper
        /// builds for it; the stack checked for authorization is the one in info.STAPEL_ID, not a
        /// separate query parameter.
        /// </summary>
        [Route("getrealnodedata")]
        [HttpPost]
        public IHttpActionResult PostGetStackInfos(StackNodeRequestInfo info)
        {
            // A fresh helper per request; nothing in this controller shares one instance between
            // actions or requests.
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            // The framework disposes the helper when the request is disposed, which covers every
            // return path below, including the early 401, without a using block around the action
            // body.
            Request.RegisterForDispose(capStackAccess);
            // Authorization has to come before any data access; on false the action ends with 401
            // and sends the caller's own Authorization header value back as the challenge.
            if (!capStackAccess.Authorize(User.Identity.Name, info.STAPEL_ID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<RealTreeNode> obsRes = new ObservableResult<RealTreeNode>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.GetRealTreeNodes(info);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                // The helper can also refuse access by throwing; the test is an exact,
                // case-sensitive comparison with NOT_AUTHORIZED, so a wrapped or differently
                // worded message falls through to a 500 carrying the exception.
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            // Only reached when no exception occurred; the serialized ObservableResult then
            // carries the collection with Error null.
            return Ok(obsRes);
        }
        #endregion

        #region DUMMIES

        /// <summary>
        /// sStackID serves only the authorization check; GetDummyStack is called without arguments,
        /// so the returned strings do not depend on the id passed here.
        /// </summary>
        [Route("getdummystack")]
        [HttpGet]
        public IHttpActionResult GetDummyStack(string sStackID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.GetDummyStack();
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// nNodeType is compared with the integer values of NodeType.Mappe and NodeType.Heftung to
        /// choose the folder or the document variant, and sID is the id of that folder or document.
        /// </summary>
        [Route("getdummystackrange")]
        [HttpGet]
        public IHttpActionResult GetDummyStackRange(string sStackID, string sID, int nNodeType)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                // A value matching neither NodeType member skips both helper calls, and the action
                // still answers 200 with the ObservableResult as it was constructed, its
                // collection never assigned.
                if (nNodeType == (int)NodeType.Mappe)
                {
                    obsRes.ResultObjectCollection = capStackAccess.GetDummyStackRangeFolder(sID);
                    obsRes.Error = null;
                }
                else if (nNodeType == (int)NodeType.Heftung)
                {
                    obsRes.ResultObjectCollection = capStackAccess.GetDummyStackRangeDoc(sID);
                    obsRes.Error = null;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion

        /// <summary>
        /// Lists stacks for the posted request; the Authorize overload used here takes no stack id,
        /// because the call does not address one particular stack.
        /// </summary>
        [Route("getstacks")]
        [HttpPost]
        public IHttpActionResult GetStacks(StackInfoRequest infoRequest)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<StapelInfo> obsRes = new ObservableResult<StapelInfo>(false);
            try
            {
                StapelInfos tResult = capStackAccess.GetStacks(infoRequest);
                // Besides throwing, GetStacks can report failure through the Error field of its
                // result; a non-null Error becomes a 500 whose exception holds only ErrorMsg, and
                // the partial result is dropped.
                if (tResult.Error != null)
                {
                    return InternalServerError(new Exception(tResult.Error.ErrorMsg));
                }
                else
                {
                    obsRes.ResultObjectCollection = tResult.Result;
                    obsRes.Error = null;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// The four description actions share one shape: authorize against sStackID, then fetch one
        /// description object by the id of a page, document, stack or folder and return it in
        /// ResultObject rather than ResultObjectCollection.
        /// </summary>
        [Route("getpagedescriptions")]
        [HttpGet]
        public IHttpActionResult GetPageDescriptions(string sStackID, string sPageID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<CPageDescriptionInfo> obsRes = new ObservableResult<CPageDescriptionInfo>();

            try
            {
                // The helper receives only sPageID; sStackID is consumed by the authorization
                // check above and is not passed on.
                obsRes.ResultObject = capStackAccess.GetPageDescriptionInfo(sPageID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        [Route("getdocdescriptions")]
        [HttpGet]
        public IHttpActionResult GetDocDescriptions(string sStackID, string sDocID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<CDocumentDescriptionInfo> obsRes = new ObservableResult<CDocumentDescriptionInfo>();

            try
            {
                // As with pages, only the document id reaches the helper; the stack id is used for
                // the check alone.
                obsRes.ResultObject = capStackAccess.GetDocDescriptionInfo(sDocID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        [Route("getstackdescriptions")]
        [HttpGet]
        public IHttpActionResult GetStackDescriptions(string sStackID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<CStackDescriptionInfo> obsRes = new ObservableResult<CStackDescriptionInfo>();

            try
            {
                // Here the same id serves both the authorization check and the lookup.
                obsRes.ResultObject = capStackAccess.GetStackDescriptionInfo(sStackID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        [Route("getfolderdescriptions")]
        [HttpGet]
        public IHttpActionResult GetFolderDescriptions(string sStackID, string sFolderID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<CFolderDescriptionInfo> obsRes = new ObservableResult<CFolderDescriptionInfo>();

            try
            {
                // Only sFolderID is passed to the helper; sStackID is used by the check above.
                obsRes.ResultObject = capStackAccess.GetFolderDescriptionInfo(sFolderID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Reads a multipart/form-data body, writes its file parts into a new temporary directory,
        /// hands the saved files to AddNewFiles for the destination sDestID and then deletes the
        /// directory. addFileDestination is cast straight to NodeType and tells AddNewFiles what
        /// kind of node sDestID is; an int outside the enum's members is passed on unchanged.
        /// </summary>
        [Route("uploadfiles")]
        [HttpPost]
        public async Task<IHttpActionResult> UploadFiles(string sStapelID, string sDestID, string sARO, int addFileDestination)
        {
            //Access-Helper für den Stapel
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStapelID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<ITreeNode> obsRes = new ObservableResult<ITreeNode>(false);

            // Checked before anything touches the file system, so a non-multipart body yields a
            // 500 without creating a directory.
            if (!Request.Content.IsMimeMultipartContent())
            {
                return InternalServerError(new Exception("Input-Stream nicht korrekt!"));
            }

            // A new Guid per request keeps concurrent uploads in separate directories under the
            // FILE_TMP_FOLDER root, e.g. root/<guid>.
            string sTempPath = Path.Combine(GlobalSettings.GetValue<string>("FILE_TMP_FOLDER"), Guid.NewGuid().ToString());

            // With a fresh Guid the directory will normally not exist yet; the re-check after
            // CreateDirectory turns a silent failure into a 500, and an exception from creation
            // becomes a 500 too. Both exits happen before the try/finally below, so no delete is
            // attempted for a directory that was never made.
            if (!Directory.Exists(sTempPath))
            {
                try
                {
                    Directory.CreateDirectory(sTempPath);
                    if (!Directory.Exists(sTempPath))
                    {
                        return InternalServerError(new Exception("Der Temp-Pfad konnte nicht erzeugt werden!"));
                    }
                }
                catch (Exception ex)
                {
                    return InternalServerError(ex);
                }
            }

            // The provider is rooted at the temporary directory, so every file part read from the
            // body is written below it and listed in FileData with its LocalFileName.
            CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(sTempPath);

            try
            {
                // The whole body is written to disk before any file reaches the helper; an
                // exception while reading goes to the catch and the finally still removes the
                // directory.
                await Request.Content.ReadAsMultipartAsync(streamProvider);

                List<FileInfo> lstFiles = new List<FileInfo>();

                // The list is built from LocalFileName, the path each part was written to on this
                // server, in the order the provider recorded the parts.
                foreach (MultipartFileData eachFile in streamProvider.FileData)
                {
                    lstFiles.Add(new FileInfo(eachFile.LocalFileName));
                }

                // AddNewFiles has to be done with the files when it returns, because the finally
                // block deletes the directory and all files in it as soon as this try ends.
                obsRes.ResultObjectCollection = capStackAccess.AddNewFiles(sDestID, lstFiles, (NodeType)addFileDestination);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                // Every failure in this action is reported as 500; unlike the other actions, there
                // is no mapping of NOT_AUTHORIZED to 401 here.
                return InternalServerError(exUA);
            }
            finally
            {
                // The recursive delete is attempted on success and on failure alike, and the files
                // written above go with the directory.
                Directory.Delete(sTempPath, true);
            }

            return Ok(obsRes);
        }

        #region EditDocState Multiple
        /// <summary>
        /// Sets up to four state flags on many documents at once. Each nullable bool becomes an
        /// int: null gives -1, false gives 0 and true gives 1, and the four ints plus the document
        /// ids go to the helper in one call.
        /// </summary>
        [Route("setDocStateMulti")]
        [HttpPost]
        public IHttpActionResult SetDocStateMulti(string sStackID, bool? bNewStateArc, bool? bNewStateFibu, bool? bNewStateDms, bool? bNewStateGesp, string[] sArrDocID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);

            try
            {
                // The branches below assign each of these values again; Convert.ToInt32 on a null
                // nullable bool yields 0, which is why the HasValue tests are needed to produce
                // -1.
                int nNewStateArc = Convert.ToInt32(bNewStateArc);
                int nNewStateFibu = Convert.ToInt32(bNewStateFibu);
                int nNewStateDms = Convert.ToInt32(bNewStateDms);
                int nNewStateGesp = Convert.ToInt32(bNewStateGesp);

                // Worked example: bNewStateArc null gives nNewStateArc -1, false gives 0 and true
                // gives 1; Fibu, Dms and Gesp are mapped the same way.
                if (!bNewStateArc.HasValue)
                {
                    nNewStateArc = -1;
                }
                else
                {
                    nNewStateArc = Convert.ToInt32(bNewStateArc);
                }
                if (!bNewStateFibu.HasValue)
                {
                    nNewStateFibu = -1;
                }
                else
                {
                    nNewStateFibu = Convert.ToInt32(bNewStateFibu);
                }
                if (!bNewStateDms.HasValue)
                {
                    nNewStateDms = -1;
                }
                else
                {
                    nNewStateDms = Convert.ToInt32(bNewStateDms);
                }
                if (!bNewStateGesp.HasValue)
                {
                    nNewStateGesp = -1;
                }
                else
                {
                    nNewStateGesp = Convert.ToInt32(bNewStateGesp);
                }
                
                // The helper takes the states in the order Gesp, Fibu, Dms, Arc, which differs
                // from the order of this action's parameters; a change to either signature has to
                // keep this mapping in step.
                obsRes.ResultObjectCollection = capStackAccess.EditDocumentStateMultiple(sArrDocID, nNewStateGesp, nNewStateFibu, nNewStateDms, nNewStateArc);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }
        #endregion

        #region ROTATE

        /// <summary>
        /// nDirection is passed through unchanged together with the page ids and the global
        /// BaseSystemContext, the same context the helper was constructed with.
        /// </summary>
        [Route("rotateandsavepages")]
        [HttpPost]
        public IHttpActionResult RotateAndSavePages(string sStackID, int nDirection, string[] arrPageUIDs)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                UAManagement.StringArrayResult tResult = capStackAccess.RotateAndSavePages(arrPageUIDs, nDirection,
                    GlobalSettings.GetGlobalSettings().BaseSystemContext);
                // The string array in the helper's result is not forwarded; on success the caller
                // gets only ResultObject true.
                if (tResult.Error != null)
                {
                    return InternalServerError(new Exception(tResult.Error.ErrorMsg));
                }
                else
                {
                    obsRes.ResultObject = true;
                    obsRes.Error = null;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion ROTATE

        /// <summary>
        /// sNodeType picks the rename call by exact, case-sensitive match: SEITE calls RenamePage,
        /// HEFTUNG calls RenameDocument and MAPPE calls RenameFolder, and each returns the helper's
        /// bool.
        /// </summary>
        [Route("renamenode")]
        [HttpGet]
        public IHttpActionResult RenameNode(string sStackID, string sUID, string sNewName, string sNodeType)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                switch (sNodeType)
                {
                    case "SEITE":
                        obsRes.ResultObject = capStackAccess.RenamePage(sUID, sNewName);
                        obsRes.Error = null;
                        break;

                    case "HEFTUNG":
                        obsRes.ResultObject = capStackAccess.RenameDocument(sUID, sNewName);
                        obsRes.Error = null;
                        break;

                    case "MAPPE":
                        obsRes.ResultObject = capStackAccess.RenameFolder(sUID, sNewName);
                        obsRes.Error = null;
                        break;

                    // For STAPEL, and for any value matching no case, no helper is called and
                    // ResultObject is not assigned, yet the response is still 200.
                    case "STAPEL":
                        break;

                    default:
                        break;
                }

                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #region PAGE

        /// <summary>
        /// Deletes pages one at a time and returns only the ids for which DeletePage returned true,
        /// in input order; for [a, b, c] with b returning false the collection is [a, c].
        /// </summary>
        [Route("deletemultiplepagenodes")]
        [HttpPost]
        public IHttpActionResult DeleteMultiplePageNodes(string sStackID, string[] sArrPageUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            List<string> lstDeleted = new List<string>();

            try
            {
                // Each id gets its own call, so when a later id throws, the deletions already done
                // stay done while the response turns into 401 or 500 with no list of what was
                // removed.
                foreach (string pageID in sArrPageUID)
                {
                    bool delResult = capStackAccess.DeletePage(pageID);
                    if (delResult)
                    {
                        lstDeleted.Add(pageID);
                    }
                }
                obsRes.ResultObjectCollection = lstDeleted.ToArray();
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// The DOUBLETTE entries the helper returns for sDocID become the response collection;
        /// sStackID serves only the check.
        /// </summary>
        [Route("checkfordoublettes")]
        [HttpGet]
        public IHttpActionResult CheckForDoublettes(string sStackID, string sDocID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<Uniarchiv.UACommonUD.DOUBLETTE> obsRes = new ObservableResult<Uniarchiv.UACommonUD.DOUBLETTE>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.CheckForDoublettes(sDocID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// The helper's bool for sDocID goes into ResultObject, and false still answers 200, so
        /// callers must read the payload rather than the status code.
        /// </summary>
        [Route("checkinvoicenumber")]
        [HttpGet]
        public IHttpActionResult CheckInvoiceNumber(string sStackID, string sDocID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                obsRes.ResultObject = capStackAccess.CheckInvoiceNumber(sDocID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Single-page form of the multi delete: the bool from DeletePage is returned as it is, and
        /// a false result is still a 200 response.
        /// </summary>
        [Route("deletepagenode")]
        [HttpGet]
        public IHttpActionResult DeletePageNode(string sStackID, string sPageUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                obsRes.ResultObject = capStackAccess.DeletePage(sPageUID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion PAGE

        #region DOCUMENT

        /// <summary>
        /// Same per-id loop as the page variant, calling DeleteDocument; the array lists only ids
        /// whose call returned true, and earlier deletions are kept if a later id throws.
        /// </summary>
        [Route("deletemultipledocnodes")]
        [HttpPost]
        public IHttpActionResult DeleteMultipleDocNodes(string sStackID, string[] sArrDocUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            List<string> lstDeleted = new List<string>();

            try
            {
                foreach (string docID in sArrDocUID)
                {
                    bool delResult = capStackAccess.DeleteDocument(docID);
                    if (delResult)
                    {
                        lstDeleted.Add(docID);
                    }
                }
                obsRes.ResultObjectCollection = lstDeleted.ToArray();
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Returns the DeleteDocument bool for one id; a false result is reported in the payload
        /// under a 200 status.
        /// </summary>
        [Route("deletedocnode")]
        [HttpGet]
        public IHttpActionResult DeleteDocNode(string sStackID, string sDocUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                obsRes.ResultObject = capStackAccess.DeleteDocument(sDocUID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion DOCUMENT

        #region FOLDER

        /// <summary>
        /// Folder counterpart of the multi delete loops, calling DeleteFolder per id and collecting
        /// the ids that returned true.
        /// </summary>
        [Route("deletemultiplefoldernodes")]
        [HttpPost]
        public IHttpActionResult DeleteMultipleFolderNodes(string sStackID, string[] sArrFolderUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            List<string> lstDeleted = new List<string>();

            try
            {
                foreach (string folderID in sArrFolderUID)
                {
                    bool delResult = capStackAccess.DeleteFolder(folderID);
                    if (delResult)
                    {
                        lstDeleted.Add(folderID);
                    }
                }
                obsRes.ResultObjectCollection = lstDeleted.ToArray();
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Single-folder delete; the DeleteFolder bool is returned in ResultObject.
        /// </summary>
        [Route("deletefoldernode")]
        [HttpGet]
        public IHttpActionResult DeleteFolderNode(string sStackID, string sFolderUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                obsRes.ResultObject = capStackAccess.DeleteFolder(sFolderUID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion FOLDER

        #region OCR

        /// <summary>
        /// Passes all page ids to PageOcr in one call and returns the string collection it yields.
        /// </summary>
        [Route("startocr")]
        [HttpPost]
        public IHttpActionResult StartOcr(string sStackID, string[] sArrPageID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.PageOcr(sArrPageID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Starts archiving of the given tree node ids; nNodeType states the kind of those nodes,
        /// and nMandNr, nKanzlei, nBetriebsNr and nCompleteMessageType are forwarded unchanged. The
        /// caller's bearer token and the hostAuth address from the JSON settings are handed to the
        /// helper with them.
        /// </summary>
        [Route("startarchivedocuments")]
        [HttpPost]
        public IHttpActionResult StartArchiveDocuments(string[] listTreeNodes, int nNodeType, string sStackID, int nMandNr,
            int nKanzlei, int nBetriebsNr, int nCompleteMessageType)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            // The payload stays empty on success: the helper's results are not copied into it, and
            // success is signalled by the 200 status alone.
            obsRes.ResultObjectCollection = null;
            obsRes.Error = null;
            // Parameter is the credential after the scheme name, e.g. for "Bearer abc" it is abc.
            string sBearerToken = Request.Headers.Authorization.Parameter;

            try
            {
                UAManagement.StringResult[] tResult;

                string hostAuthUri = EnvClassHelper.GetJsonSettings().hostAuth;
                // The third argument to DoArchiveDocuments is fixed at 0 by this action.
                tResult = capStackAccess.DoArchiveDocuments(listTreeNodes, nNodeType, 0, nMandNr, nKanzlei,
                    nBetriebsNr, sBearerToken, hostAuthUri, nCompleteMessageType);

                // Only the first result entry is examined: a null array gives a generic 500, a
                // first entry with an Error gives a 500 with its ErrorMsg, and errors in later
                // entries leave the 200 answer unchanged.
                if (tResult == null)
                {
                    return InternalServerError(new Exception("Bei der Archivierung trat ein unerwarteter Fehler auf!"));
                }
                else if (tResult[0] != null)
                {
                    if (tResult[0].Error != null)
                    {
                        return InternalServerError(new Exception(tResult[0].Error.ErrorMsg));
                    }
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Counterpart of StartOcr: all page ids go to DeletePageOCR in one call and its string
        /// collection is returned.
        /// </summary>
        [Route("delocr")]
        [HttpPost]
        public IHttpActionResult DeleteOCR(string sStackID, string[] sArrPageID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.DeletePageOCR(sArrPageID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion OCR

        #region ATTACHMENT

        /// <summary>
        /// Served under addattachmenttodoc and calling AddAttachmentToDoc, although the method
        /// shares the name GetAttachments with the overload below; routing is by the attribute, so
        /// the two overloads do not collide. The helper's single string goes into ResultObject.
        /// </summary>
        [Route("addattachmenttodoc")]
        [HttpGet]
        public IHttpActionResult GetAttachments(string sAttachmentName, string sDocID, string sStackID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>();
            try
            {
                obsRes.ResultObject = capStackAccess.AddAttachmentToDoc(sAttachmentName, sDocID);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Returns the helper's attachment strings as a collection; GetAttachments is called
        /// without arguments, and sStackID is used only for the check.
        /// </summary>
        [Route("getattachments")]
        [HttpGet]
        public IHttpActionResult GetAttachments(string sStackID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                obsRes.ResultObjectCollection = capStackAccess.GetAttachments();
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Saves page sPageID as an attachment named sAttachmentName and returns the helper's bool
        /// in ResultObject.
        /// </summary>
        [Route("saveasattachment")]
        [HttpGet]
        public IHttpActionResult SaveAsAttachment(string sStackID, string sPageID, string sAttachmentName)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                obsRes.ResultObject = capStackAccess.SavePageAsAttachment(sPageID, sAttachmentName);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion ATTACHMENT

        #region SPLIT

        /// <summary>
        /// Splits all listed documents through one SplitDocumentMulti call; its string array
        /// becomes the response collection, while a non-null Error turns the whole request into a
        /// 500 carrying ErrorMsg.
        /// </summary>
        [Route("splitdocumentmulti")]
        [HttpPost]
        public IHttpActionResult SplitDocumentMulti(string sStackID, string[] sArrDocUID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>(false);
            try
            {
                UAManagement.StringArrayResult tResults = capStackAccess.SplitDocumentMulti(sArrDocUID);
                if (tResults.Error != null)
                {
                    return InternalServerError(new Exception(tResults.Error.ErrorMsg));
                }
                else
                {
                    obsRes.ResultObjectCollection = tResults.Result;
                    obsRes.Error = null;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion SPLIT

        #region MERGE

        /// <summary>
        /// Creates a folder through a helper call that takes no arguments and returns the whole
        /// string array from its result as one ResultObject of type string[], not as a collection.
        /// </summary>
        [Route("createfolder")]
        [HttpGet]
        public IHttpActionResult CreateFolder(string sStackID)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string[]> obsRes = new ObservableResult<string[]>();
            try
            {
                UAManagement.StringArrayResult tResult = capStackAccess.CreateFolder();
                if (tResult.Error != null)
                {
                    return InternalServerError(new Exception(tResult.Error.ErrorMsg));
                }
                else
                {
                    obsRes.Error = null;
                    obsRes.ResultObject = tResult.Result;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Merges the given pages under sFolderUID and returns the single string from the helper's
        /// result; the helper takes the pages first and the folder second, the reverse of this
        /// action's parameters.
        /// </summary>
        [Route("mergedocument")]
        [HttpPost]
        public IHttpActionResult MergeDocument(string sStackID, string sFolderUID, string[] arrPageUIDs)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<string> obsRes = new ObservableResult<string>();
            try
            {
                UAManagement.StringResult tResult = capStackAccess.MergeDocument(arrPageUIDs, sFolderUID);
                if (tResult.Error != null)
                {
                    return InternalServerError(new Exception(tResult.Error.ErrorMsg));
                }
                else
                {
                    obsRes.Error = null;
                    obsRes.ResultObject = tResult.Result;
                }
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        #endregion MERGE

        /// <summary>
        /// Unlike the other actions, sStackID is also passed into the helper call, not only to the
        /// check.
        /// </summary>
        [Route("removeblankpages")]
        [HttpPost]
        public IHttpActionResult RemoveBlankPages(string sStackID, int nMandNr, string[] docIDs)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                // Nothing is read back from RemoveBlankPages, so success means only that no
                // exception was thrown, and ResultObject is set to true on every 200 answer.
                capStackAccess.RemoveBlankPages(sStackID, docIDs, nMandNr);

                obsRes.ResultObject = true;
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Moves one node as described by the request; NodeType tells the helper what kind of node
        /// moves, and MoveNode's bool is returned.
        /// </summary>
        [Route("movesingle")]
        [HttpPost]
        public IHttpActionResult MoveSingleNode(string sStackID, MovingSingleRequest movingSingleRequest)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                // Here MovingParameters is a single object, whereas the multi-move request below
                // carries an array of them.
                obsRes.ResultObject = capStackAccess.MoveNode(movingSingleRequest.MovingParameters, movingSingleRequest.NodeType);
                obsRes.Error = null;
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Moves several nodes by calling MoveNode once per entry. The client sends each entry's
        /// SourcePos as it was before any move; the first loop rewrites these positions in place so
        /// that each move sees the positions left by the move before it, and the second loop
        /// performs the moves in array order.
        /// </summary>
        [Route("movemulti")]
        [HttpPost]
        public IHttpActionResult MoveMultiNode(string sStackID, MovingMultiRequest movingMultiRequest)
        {
            CapStackAccess capStackAccess = new CapStackAccess(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Request.RegisterForDispose(capStackAccess);
            if (!capStackAccess.Authorize(User.Identity.Name, sStackID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });

            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            try
            {
                //Neuberechnung der MoveParameter, da ja hinter Seitenzahlen neue dazu kommen
                bool first = true;
                // Entry 0 is never adjusted; from entry 1 on, each entry is compared only with the
                // entry immediately before it.
                int prev = 0;
                // Reading element zero throws on an empty MovingParameters array, and the catch
                // below then answers 500.
                string targetID = movingMultiRequest.MovingParameters[0].TargetNodeID;
                for (int i = 0; i < movingMultiRequest.MovingParameters.Length; i++)
                {
                    if (first == false)
                    {
                        // The loop writes back into the array, so prev's SourcePos is already
                        // corrected when it is compared, and corrections carry along a run of
                        // consecutive entries.
                        prev = i - 1;
                        // Adjustments apply only when both entries come from the same parent; an
                        // entry from a different parent keeps its position.
                        if (movingMultiRequest.MovingParameters[prev].SourceNodeParentID == movingMultiRequest.MovingParameters[i].SourceNodeParentID)
                        {
                            // Previous entry leaves the shared parent: if it sat before the
                            // current entry, its removal closes the gap, so the current SourcePos
                            // drops by one. Example: positions 2 and 5 moved from P to Q, and the
                            // second becomes 4.
                            if (movingMultiRequest.MovingParameters[prev].SourceNodeParentID != movingMultiRequest.MovingParameters[prev].TargetNodeID)
                            {
                                if (movingMultiRequest.MovingParameters[prev].SourcePos < movingMultiRequest.MovingParameters[i].SourcePos)
                                {
                                    movingMultiRequest.MovingParameters[i].SourcePos -= 1;
                                }
                            }
                            else
                            {
                                // Previous entry stays in the same parent: if its target lies
                                // after the current source, the current item slides up one place
                                // (prev 1 to 6, current 3 becomes 2); otherwise, if it came from
                                // behind the current item and landed at or before it, the current
                                // item is pushed down (prev 5 to 1, current 3 becomes 4).
                                if (movingMultiRequest.MovingParameters[prev].TargetPos > movingMultiRequest.MovingParameters[i].SourcePos)
                                {
                                    movingMultiRequest.MovingParameters[i].SourcePos -= 1;
                                }
                                else
                                {
                                    if (movingMultiRequest.MovingParameters[prev].SourcePos > movingMultiRequest.MovingParameters[i].SourcePos)
                                    {
                                        movingMultiRequest.MovingParameters[i].SourcePos += 1;
                                    }
                                }
                            }
                        }
                    }
                    else
                        first = false;
                }

                bool bRes = true;
                // The moves must run in the same array order the correction pass assumed, with the
                // corrected positions.
                for (int i = 0; i < movingMultiRequest.MovingParameters.Length; i++)
                {
                    // &= does not short-circuit, so every move is attempted even after one returns
                    // false; the combined result is true only if all calls returned true, and
                    // moves already made are not rolled back.
                    bRes &= capStackAccess.MoveNode(movingMultiRequest.MovingParameters[i], movingMultiRequest.NodeType);
                }
                obsRes.ResultObject = bRes;
                obsRes.Error = null;
                // On success the action returns from inside the try; any other exit goes through
                // the catch.
                return Ok(obsRes);
            }
            catch (Exception exUA)
            {
                if (exUA.Message == "NOT_AUTHORIZED")
                    return Unauthorized(new AuthenticationHeaderValue[] { Request.Headers.Authorization });
                else
                    return InternalServerError(exUA);
            }
        }

        /// <summary>
        /// Reads the current user's stack filter without a CapStackAccess helper, so only the
        /// class-level role check applies; the filter object is built for User.Identity.Name and
        /// the WEBCAPTURE_SERVICE module.
        /// </summary>
        [Route("getstackfilter")]
        [HttpGet]
        public IHttpActionResult GetStackFilter()
        {
            ObservableResult<CStackFilterWebInfo> obsRes = new ObservableResult<CStackFilterWebInfo>();
            UAManagement.Context.CBaseSystemContext rootContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                // The casts of -1 and 0 give the constructor its initial state values; the
                // response is filled from the filter's properties after LoadFromDB has run, not
                // from these arguments directly.
                Uniarchiv.UACommonUD.StackFilter tFilter = new Uniarchiv.UACommonUD.StackFilter((ArchivingState)(-1),
                   (ExportingState)(-1), (StackFilterEditingState)(-1), (StackFilterLightState)(0),
                   User.Identity.Name, common_cs.UniarchModul.WEBCAPTURE_SERVICE, rootContext);

                UAManagement.BoolResult boolResult = tFilter.LoadFromDB();

                // A load failure becomes a 500 with ErrorMsg; with no stack check involved, this
                // action has no 401 mapping for exceptions.
                if (boolResult.Error != null)
                {
                    return InternalServerError(new Exception(boolResult.Error.ErrorMsg));
                }
                else
                {
                    CStackFilterWebInfo info = new CStackFilterWebInfo();
                    // The enums are flattened to ints for the web object, and SetStackFilter casts
                    // the same fields back, so both sides depend on the same numeric enum values.
                    info.ARCHIVING_STATE = (int)tFilter.ArchivingState;
                    info.EDITING_STATE = (int)tFilter.EditingState;
                    info.EXPORTING_STATE = (int)tFilter.ExportingState;
                    info.SIGNALLIGHT_STATE = (int)tFilter.SignalLightState;
                    obsRes.Error = null;
                    obsRes.ResultObject = info;
                }
            }
            catch (Exception exUA)
            {
                return InternalServerError(exUA);
            }
            return Ok(obsRes);
        }

        /// <summary>
        /// Saves the posted filter for the current user and module; C# enum casts accept any int,
        /// so a value outside an enum's defined members reaches the StackFilter constructor and
        /// SaveToDB unchanged.
        /// </summary>
        [Route("setstackfilter")]
        [HttpPost]
        public IHttpActionResult SetStackFilter(CStackFilterWebInfo stackFilterWebInfo)
        {
            ObservableResult<bool> obsRes = new ObservableResult<bool>();
            UAManagement.Context.CBaseSystemContext rootContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                Uniarchiv.UACommonUD.StackFilter tFilter = new Uniarchiv.UACommonUD.StackFilter((ArchivingState)stackFilterWebInfo.ARCHIVING_STATE,
                    (ExportingState)stackFilterWebInfo.EXPORTING_STATE, (StackFilterEditingState)stackFilterWebInfo.EDITING_STATE,
                    (StackFilterLightState)stackFilterWebInfo.SIGNALLIGHT_STATE, User.Identity.Name,
                    common_cs.UniarchModul.WEBCAPTURE_SERVICE, rootContext);

                UAManagement.BoolResult boolResult = tFilter.SaveToDB();

                if (boolResult.Error != null)
                {
                    return InternalServerError(new Exception(boolResult.Error.ErrorMsg));
                }
                else
                {
                    obsRes.Error = null;
                    // True is reported only after SaveToDB came back without an Error.
                    obsRes.ResultObject = true;
                }
            }
            catch (Exception exUA)
            {
                return InternalServerError(exUA);
            }
            return Ok(obsRes);
        }
    }
}
