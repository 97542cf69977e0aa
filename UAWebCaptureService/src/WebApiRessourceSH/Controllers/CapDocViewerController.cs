/*
 * Serves page images, thumbnails, whole documents, annotations, OCR text and ZIP downloads for
 * captured documents. Most actions first get a WebDocAccess for the signed-in user through
 * GetCapWebDocAccess (by document UID) or GetCapWebDocAccessByPageUID (by page UID), passing the
 * OAuth secret, and treat null as no access. What a caller then receives differs by action: an
 * empty DTO, -1, an empty string, null, 401, or a thrown 500. ExtractDataImage and
 * DownloadPagesAsZipBase64 instead build WebDocAccess directly over a CapPageUnionAccessor on the
 * global BaseSystemContext.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Web;
using System.Web.Http;
using UAWebCommon.Helpers;
using UAWebCommon.DocAccess;
using UAWebCommon.Models.RequestInfos;
using UAWebCommon;
using System.Net.Http.Headers;

namespace WebApiRessourceSH.Controllers

{
    [RoutePrefix("api/cap/CapDocViewer")]
    [Authorize(Roles = "members")]
    public class CapDocViewerController : ApiController
    {
        [HttpGet]
        [Route("GetDocumentImage")]
        public FILE_ITEM_BASE64 GetDocumentImage(string docUID, string pageUID)
        {
            // With no access the caller gets an empty FILE_ITEM_BASE64 rather than an error
            // status; otherwise only the DOC part of the page items is returned.
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID,  OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
                return (new FILE_ITEM_BASE64());
            else
                 return (webDocAccess.GetDocumentPageItems(pageUID, true, false, false, false).DOC);
            
        }

        [HttpGet]
        [Route("GetThumb")]
        public FILE_ITEM_BASE64 GetThumb(string docUID, int pageUID)
        {
            // Unlike GetDocumentImage, the page is selected here by an int, and only the THUMB
            // part of the page items is returned.
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID, OAuthSettings.GetSecretIDBase64());
            if (webDocAccess == null)
                return (new FILE_ITEM_BASE64());
            else
                return webDocAccess.GetDocumentPageItems(pageUID, false, false, true, false).THUMB;
        }

        [HttpGet]
        [Route("GetDocumentPageCount")]
        public int GetDocumentPageCount(string docUID)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID, OAuthSettings.GetSecretIDBase64());
            // -1 signals no access, so callers must not read it as a page count.
            if (webDocAccess == null)
                return (-1);
            else
                return (webDocAccess.GetAllPageCount());
        }

        

        [HttpGet]
        [Route("StreamDocItem")]
        public HttpResponseMessage StreamDocItem(string docUID, string pageUID)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID, OAuthSettings.GetSecretIDBase64());
            if (webDocAccess == null)
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("An error occurred, please try again or contact the administrator."), ReasonPhrase = "Critical Exception" });

           // The response is created from the request and handed to StreamDocItem, which returns
           // the message that is actually sent.
           HttpResponseMessage result = Request.CreateResponse();
              return(webDocAccess.StreamDocItem(pageUID, result));
        }

        [HttpGet]
        [Route("GetDocument")]
        public DOC_BASE64 GetDocument(string docUID, int docPageFrom, int docPageCount, int thumpPageFrom, int thumpPageCount)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID, OAuthSettings.GetSecretIDBase64());
            if (webDocAccess == null)
                return  new DOC_BASE64();
            else
                return webDocAccess.GetDocument(docPageFrom, docPageCount, thumpPageFrom, thumpPageCount);
        }

        [HttpGet]
        [Route("GetPageByPageUid")]
        public DOC_PAGE_BASE64 GetPage(string pageUid)
        {
            // Access is resolved from the page UID alone, so no document UID is needed.
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccessByPageUID(User, pageUid, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
            {
                return new DOC_PAGE_BASE64();
            }

            return webDocAccess.GetDocumentPageItems(pageUid, true, true, false, true);
        }

        [HttpGet]
        [Route("GetNewAnnotation")]
        public string GetNewAnnotation(string docUID, int selectedPageIndex, string annoType, double posX, double posY, double width, double height)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, docUID, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
            {
                return "";
            }
            else
            {
                // A single descriptor is built from the query values, the page is chosen by index,
                // and CreateAnnotation's string is returned as is.
                AnnotationDescriptor anno = new AnnotationDescriptor();

                anno.annoType = annoType;
                anno.posX = posX;
                anno.posY = posY;
                anno.width = width;
                anno.height = height;

                return webDocAccess.CreateAnnotation(selectedPageIndex, new AnnotationDescriptor[] { anno });
            }
        }

        [HttpGet]
        [Route("GetNewAnnotationByPageUid")]
        public string GetNewAnnotationByPageUID(string pageUID, string annoType, bool percentMetric, double posX, double posY, double width, double height)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccessByPageUID(User, pageUID, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
            {
                return "";
            }
            else
            {
                AnnotationDescriptor anno = new AnnotationDescriptor();

                anno.annoType = annoType;
                anno.posX = posX;
                anno.posY = posY;
                anno.width = width;
                anno.height = height;
                // Only this page-UID variant sets percentMetric; the index-based GetNewAnnotation
                // leaves it at its default.
                anno.percentMetric = percentMetric;

                return webDocAccess.CreateAnnotation(pageUID, new AnnotationDescriptor[] { anno });
            }
        }

        [HttpPut]
        [Route("SaveNewAnnotation")]
        public IHttpActionResult SaveAnnotations(PageAnnotationData annoData)
        {
            bool result = false;
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccess(User, annoData.docUID, OAuthSettings.GetSecretIDBase64());

            // Here no access yields 401, whereas the read endpoints return empty values.
            if (webDocAccess == null)
                return Unauthorized();

            result = webDocAccess.SaveAnnotations(annoData.selectedPageIndex, annoData.jsonAnnotations);

            // The cast gives both branches of the conditional the same type.
            return (result ? (IHttpActionResult)Ok() : InternalServerError());
        }

        [HttpPost]
        [Route("RenderAnnotationByPageUid")]
        public string RenderAnnotationByPageUid(string pageUID, string jsonAnnotation)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccessByPageUID(User, pageUID, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
            {
                return "";
            }

            return webDocAccess.RenderAnnotationByPageUid(pageUID, jsonAnnotation);
        }

        [HttpPut]
        [Route("SaveNewAnnotationByPageUid")]
        public IHttpActionResult SaveAnnotations(CPageAnnotationData annoData)
        {
            // This overload of SaveAnnotations is reached through its own route and identifies the
            // page by pageUid instead of by document UID plus index.
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccessByPageUID(User, annoData.pageUid, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
                return Unauthorized();

            if (webDocAccess.SaveAnnotations(annoData.pageUid, annoData.jsonAnnotations))
            {
                return Ok();
            }
            else
                return InternalServerError();

        }

        [HttpPost]
        [Route("ExtractDataImage")]
        public ExtractDataImageResult ExtractDataImage(ExtractDataImage imgData)
        {
            // No per-user GetCapWebDocAccess lookup is made; the request data goes straight to
            // ExtractDataImage.
            DocPageUnionAccessor docPageUnionAccessor = new CapPageUnionAccessor(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            WebDocAccess webDocAccess = new WebDocAccess(docPageUnionAccessor);

            return webDocAccess.ExtractDataImage(imgData);
        }

        [HttpPost]
        [Route("ExtractOCRTextFromPage")]
        public OcrTextExtractionResult ExtractOCRTextFromPage(ImageZone zone)
        {
            WebDocAccess webDocAccess = WebDocAccess.GetCapWebDocAccessByPageUID(User, zone.PageUID, OAuthSettings.GetSecretIDBase64());

            if (webDocAccess == null)
            {
                // A page without access yields null, so the response carries no OCR result.
                return null;
            }

            return webDocAccess.ExtractOCRTextFromPage(zone);
        }

        

        [HttpPost]
        [Route("DownloadPagesAsZipBase64")]
        public HttpResponseMessage DownloadPagesAsZipBase64(DownloadPagesAsZipRequest downloadAsZipRequest)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            DocPageUnionAccessor docPageUnionAccessor = new CapPageUnionAccessor(GlobalSettings.GetGlobalSettings().BaseSystemContext);
            WebDocAccess webDocAccess = new WebDocAccess(docPageUnionAccessor);

            webDocAccess.Authorize(User, OAuthSettings.GetSecretIDBase64());

            Stream fileStream = null;

            // GetZipFile writes the ZIP to disk and returns its path. The directory holding it is
            // deleted recursively after streaming, so it must hold nothing that has to survive.
            string sZipFilePath = webDocAccess.GetZipFile(downloadAsZipRequest);
            string fileName = Path.GetFileName(sZipFilePath);
            try
            {
                // The file is read only when the response body is written, so this method returns
                // before any bytes are sent.
                result.Content = new PushStreamContent(async (outputStream, content, context) =>
                {
                    try
                    {
                        byte[] buffer = new byte[65536];
                        using (fileStream = new FileStream(sZipFilePath, FileMode.Open, FileAccess.Read))
                        {
                            // The file is read in 64 KB chunks, each capped by the bytes still
                            // remaining; a 150,000-byte file is read as 65,536, 65,536 and 18,928
                            // bytes. A zero-byte read ends the loop early.
                            var totalBytes = (int)fileStream.Length;

                            while (totalBytes > 0)
                            {
                                int bytesRead = fileStream.Read(buffer, 0, Math.Min(totalBytes, buffer.Length));
                                if (bytesRead == 0)
                                    break;
                                await outputStream.WriteAsync(buffer, 0, bytesRead);
                                totalBytes -= bytesRead;
                            }
                        }
                    }
                    finally
                    {
                        // This runs even if reading or writing fails. It closes the output to end
                        // the response and removes the whole directory that contains the ZIP.
                        outputStream.Close();
                        Directory.Delete(Path.GetDirectoryName(sZipFilePath), true);
                    }
                });

                // The file name is sent both in a custom ZipFileName header and in
                // Content-Disposition, so a client can read it from either.
                result.Content.Headers.Add("ZipFileName", fileName);
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileName
                };
                return result;
            }


            catch (Exception e)
            {
                // A NOT_AUTHORIZED exception message maps to 401 and anything else to 500, both
                // without a body.
                if (e.Message == "NOT_AUTHORIZED") result = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                else result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                return result;
            }
        }


    }
}
