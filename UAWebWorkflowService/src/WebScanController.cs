/*
 * Takes an image that a mobile web-scan client uploads as multipart data and adds it to a document
 * in a workflow. It first connects to the workflow server's approve service. It then saves the
 * upload in a per-request temp folder and reads the workflow and document IDs from a session
 * message on the instance's FileTransfer API. Next it dewarps the image, converts it to TIFF and
 * sends the first resulting file to AddFile2Workflow. Cleanup then deletes the temp folder and
 * posts UPLOAD_COMPLETED to the session, and any exception reaching the outer catch becomes a 500
 * response.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using common_cs;
using UAManagement;
using UAManagement.Server;
using UAWebCommon.DocAccess;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using Uniarchiv;
using Uniarchiv.ApproveService;

namespace UAWebWorkflowService.Controller
{
    /// <summary>
    /// Only authenticated users in the web_scan_app_confirmed role reach this controller, and their
    /// bearer token is reused for the FileTransfer calls.
    /// </summary>
    [RoutePrefix("api/wf/webscan")]
    [Authorize(Roles = "web_scan_app_confirmed")]
    public class WebScanController : ApiController
    {
        [HttpPost]
        [Route("AddFile2WorkflowMobile")]
        public async Task<IHttpActionResult> AddFile2WorkflowMobile(string clientSession, string dewarpRect, int imageColorMode)
        {
            string sWfID = "";
            string sDocID = "";
            // The caller's own token is forwarded, so the FileTransfer API sees the same identity
            // as this request.
            string sBearerToken = Request.Headers.Authorization.Parameter;
            // Encoded once here because it is inserted into three query strings below.
            string sClientSessionParam = HttpUtility.UrlEncode(clientSession);
            // Removing PathAndQuery from the absolute URI leaves scheme, host and port plus a
            // trailing slash, so the FileTransfer routes are called on the same host that received
            // this request.
            string sInstanceServiceUri = Request.RequestUri.AbsoluteUri.Replace(Request.RequestUri.PathAndQuery, "/");

            // Starts as true and is overwritten with the approve service result only after a
            // successful AddFile2Workflow call.
            ObservableResult<bool> obsRes = new ObservableResult<bool>(true);

            try
            {
                var gs = GlobalSettings.GetGlobalSettings();

                string errMsg = "";

                using (var odbcCon = new OdbcConnection(gs.BaseSystemContext.ConContext.ConnStrUD))
                {
                    odbcCon.Open();

                    // The ODBC connection serves only this lookup, but it stays open until the
                    // whole upload has finished.
                    ServerInfo si = Server.GetByType(WCFServerType.WORKFLOW_SERVER, odbcCon);

                    var approveService = WorkflowManager.GetApproveService(si, out errMsg);
                    // errMsg is checked before the null test, so a reported error message takes
                    // precedence over a missing service.
                    if (!string.IsNullOrWhiteSpace(errMsg))
                    {
                        return InternalServerError(new Exception(errMsg));
                    }
                    if (approveService == null)
                    {
                        return InternalServerError(new Exception("Die Verbindung zum Workflow-Server konnte nicht hergestellt werden!"));
                    }

                    // A new GUID subfolder keeps concurrent uploads apart, and the finally block
                    // removes it on every path after this line.
                    string sTempPath = Path.Combine(GlobalSettings.GetValue<string>("FILE_TMP_FOLDER"), Guid.NewGuid().ToString());


                    try
                    {
                        if (Request.Content.IsMimeMultipartContent())
                        {
                            #region validate stream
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

                            // The provider writes each file part into sTempPath, and FileData then
                            // holds the local paths of the saved parts.
                            CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(sTempPath);
                            await Request.Content.ReadAsMultipartAsync(streamProvider);

                            List<FileInfo> listFileNames = new List<FileInfo>();
                            foreach (MultipartFileData fileData in streamProvider.FileData)
                            {
                                listFileNames.Add(new FileInfo(fileData.LocalFileName));
                            }
                            // A multipart body with no file part ends the request with a 500.
                            if (listFileNames.Count <= 0)
                            {
                                return InternalServerError(new Exception("Fehler beim Übertragen der Datei!"));
                            }
                            #endregion

                            #region process stream
                            try
                            {
                                HttpClientHandler handler = new HttpClientHandler();
                                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                                using (HttpClient client = new HttpClient(handler))
                                {

                                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sBearerToken);

                                    // The GetMessage request with ONLY_NEW is issued before
                                    // PutMessage sends UPLOAD_REQUEST, and only the GetMessage
                                    // response is read; the PutMessage response is awaited but not
                                    // checked.
                                    Task<HttpResponseMessage> getMessageTask = client.GetAsync(sInstanceServiceUri + string.Format("api/auth/FileTransfer/GetMessage?clientSession={0}&lastMsgUID=ONLY_NEW", sClientSessionParam));
                                    Task<HttpResponseMessage> putMessageTask = client.GetAsync(sInstanceServiceUri + string.Format("api/auth/FileTransfer/PutMessage?clientSession={0}&message=UPLOAD_REQUEST", sClientSessionParam));

                                    await putMessageTask;
                                    HttpResponseMessage messageResponse = await getMessageTask;

                                    // A failed GetMessage leaves both IDs empty, which the check
                                    // below turns into an exception.
                                    if (messageResponse.IsSuccessStatusCode)
                                    {
                                        var jsonResult = JsonConvert.DeserializeObject<dynamic>(await messageResponse.Content.ReadAsStringAsync());
                                        if (jsonResult == null)
                                        {
                                            throw new Exception("Die Sitzungsnachricht enthält keine Daten!");
                                        }
                                        // The message is a query-style string; for example
                                        // "sWfID=12&sDocID=34" yields sWfID "12" and sDocID "34".
                                        NameValueCollection messageValues = HttpUtility.ParseQueryString((string)jsonResult.message);

                                        sWfID = messageValues["sWfID"];
                                        sDocID = messageValues["sDocID"];
                                    }
                                }

                                // Both IDs are required, and this exception, like any failure of
                                // the HTTP calls, is caught just below and returned as a 500.
                                if (string.IsNullOrEmpty(sWfID) || string.IsNullOrEmpty(sDocID))
                                {
                                    throw new Exception("Die Sitzungsnachricht enthält keine Workflow- oder Dokument-ID!");
                                }
                            }
                            catch (Exception ex)
                            {
                                return InternalServerError(ex);
                            }


                            // Only the first uploaded part is processed, and any other parts are
                            // deleted along with the temp folder.
                            FileInfo fi = listFileNames[0];

                            #region DewarpImage
                            // Any failure in dewarping is swallowed, so the original upload
                            // remains in place and goes through the conversion below unchanged.
                            try
                            {
                                WebDocAccess webDocAccess = new WebDocAccess(new CapPageUnionAccessor(GlobalSettings.GetGlobalSettings().BaseSystemContext));

                                Bitmap bmp = (Bitmap)Bitmap.FromFile(fi.FullName);
                                float[] dewarpRectPoints = JsonConvert.DeserializeObject<float[]>(dewarpRect);
                                ExtractData ed = webDocAccess.ExtractDataImage(bmp, dewarpRectPoints, false, true, (IMAGE_COLOR_MODE)imageColorMode);
                                bmp.Dispose(); // frees the photo file, which the PNG replaces and the temp folder removal deletes
                                if (ed.ResultImage != null)
                                {
                                    // PNG data overwrites the file under its original name and
                                    // extension, so a photo.jpg now holds PNG bytes but is still
                                    // routed by its .jpg extension below.
                                    ed.ResultImage.Save(fi.FullName, ImageFormat.Png);
                                    ed.ResultImage.Dispose();
                                }
                            }
                            catch
                            {
                                // Abpacken des Bildes ist Fehlgeschlagen, es besteht aber noch die Möglichkeit das Ursprungsbild zu verwenden
                            }
                            #endregion

                            #region prepare for Upload

                            List<string> listFiles = new List<string>();

                            //Ist es eine MultiTiff, diese zerteilen
                            if (ImageHelper.IsMultiTIFF(fi.FullName))
                            {
                                // A multi-page TIFF is split into greyscale page files, but only
                                // the first entry in listFiles is uploaded.
                                listFiles.AddRange(ImageHelper.ConvertMultiTiff(sTempPath, fi.FullName, AdjustColorType.Greyscale));
                            }
                            else if (fi.Extension.Replace(".", "").ToUpper().Equals("TIFF") || fi.Extension.Replace(".", "").ToUpper().Equals("TIF"))
                            {
                                listFiles.Add(fi.FullName);
                            }
                            else if (fi.Extension.IsPicture())
                            {
                                // For photo.jpg this gives "(jpg)", and the new file becomes
                                // photo(jpg).tif in the same temp folder.
                                string imageBitsString = string.Format("({0})", Path.GetExtension(fi.FullName).Replace(".", ""));

                                string newFileName = string.Format("{0}{1}{2}",
                                    Path.GetFileNameWithoutExtension(fi.FullName),
                                        imageBitsString,
                                            ".tif");

                                string tiffFilename = Path.Combine(sTempPath, newFileName);
                                // Bitonal mode uses the threshold conversion, while every other
                                // color mode uses the plain TIFF conversion.
                                if ((IMAGE_COLOR_MODE)imageColorMode == IMAGE_COLOR_MODE.BITONAL)
                                {
                                    ImageHelper.Convert2BitonalHThreshTIFF(fi.FullName, tiffFilename);
                                }
                                else
                                {
                                    ImageHelper.Convert2TIFF(fi.FullName, tiffFilename, false);
                                }

                                listFiles.Add(tiffFilename);
                            }







                            // If no branch above matched, listFiles is empty, listFiles[0] throws,
                            // and the request ends as a 500 after cleanup.
                            UploadFileInfo info = new UploadFileInfo();
                            info.DocId = sDocID;
                            info.WorkflowId = sWfID;
                            // The authenticated user's name is sent as Kuerzel.
                            info.Kuerzel = User.Identity.Name;
                            info.FileName = Path.GetFileName(listFiles[0]);
                            // The stream stays open for the whole service call and is closed right
                            // after it, before the finally block deletes the folder.
                            using (FileStream fs = new FileStream(listFiles[0], FileMode.Open, FileAccess.Read))
                            {
                                info.FileByteStream = fs;

                                UploadResult ur = approveService.AddFile2Workflow(info);

                                obsRes.Error = null;
                                obsRes.ResultObject = ur.Result;
                            }
                            #endregion
                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // The rethrow keeps the original stack, the finally block still runs, and
                        // the outer catch turns the exception into a 500.
                        throw;
                    }
                    finally
                    {
                        #region remove stream

                        // The recursive delete also removes the converted TIFF files, and it runs
                        // after early returns inside the try as well.
                        if (Directory.Exists(sTempPath))
                        {
                            Directory.Delete(sTempPath, true);
                        }

                        // UPLOAD_COMPLETED is sent whether the upload succeeded or not, and its
                        // response is not checked; if this call throws, the outer catch returns a
                        // 500 instead.
                        HttpClientHandler handler = new HttpClientHandler();
                        handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                        using (HttpClient client = new HttpClient(handler))
                        {
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sBearerToken);
                            await client.GetAsync(sInstanceServiceUri + string.Format("api/auth/FileTransfer/PutMessage?clientSession={0}&message=UPLOAD_COMPLETED", sClientSessionParam));
                        }
                        #endregion
                    }
                }

            }
            catch (Exception ex)
            {
                // This catch also covers failures of the settings lookup, the ODBC connection and
                // the workflow server lookup.
                return InternalServerError(ex);
            }

            // A successful result carries the approve service's Result in obsRes.ResultObject, and
            // Error is set to null.
            return Ok(obsRes);
        }
    }
}
