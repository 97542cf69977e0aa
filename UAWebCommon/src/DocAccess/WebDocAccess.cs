/*
 * Gives a web caller authorized access to one document's pages through a DocPageUnionAccessor.
 * Authorize fixes the document id, the user id and the read and write rights, and most public
 * members check them through ThrowIfNotAuthorized. Page methods first select a page on the shared
 * accessor, then read its files into a fresh GUID temp folder. They then turn the files into
 * base64 data URLs, a streamed download or a PDF, and delete the folder afterwards. Further
 * members lock and unlock the document row in SYS_DMS_HEFT and create, render and save annotations
 * for the selected page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web;
using common_cs;
using Uniarchiv;
using Uniarchiv.Common;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;
using Uniarchiv.UACommonUD;
using Uniarchiv.UACommonUD.UADocPrinter;
using Uniarchiv.UAAnnotations;
using UAManagement;
using UAManagement.BBS;
using UAManagement.Capture;
using UAManagement.Context;
using UAManagement.Server;
using UAWebCommon.Helpers;
using UAWebCommon.Models.RequestInfos;
using Uniarchiv.ApproveService;
using ANNENUM = UAManagement.Interfaces.ANNENUM;

namespace UAWebCommon.DocAccess
{
    public partial class WebDocAccess
    {
        /// <summary>
        /// Holds the page selection used by the private workers. Public page methods call
        /// SetDocPageAccess on it and then read whatever page it points to, so a select and its
        /// read belong together on one instance.
        /// </summary>
        DocPageUnionAccessor _pageUnionAccessor;

        #region Authorization

        /// <summary>
        /// Set by Authorize; ThrowIfNotAuthorized checks it together with the two right flags.
        /// </summary>
        bool _IsAuthorized;
        /// <summary>
        /// Id of the document this instance was authorized for; it is empty after the key-only
        /// Authorize.
        /// </summary>
        string _DocUID;
        /// <summary>
        /// User id taken from the principal's name. It is used as lock owner, export user, file
        /// item creator and annotation author.
        /// </summary>
        string _Kuerzel;
        bool _DocReadRight;
        bool _DocWriteRight;
        #endregion

        /// <summary>
        /// Leaves the instance unauthorized; the static factory methods call the three-argument
        /// Authorize right after construction.
        /// </summary>
        public WebDocAccess(DocPageUnionAccessor pageUnionAccessor)
        {
            _pageUnionAccessor = pageUnionAccessor;
        }

        /// <summary>
        /// Sets no page accessor, so only members that never touch _pageUnionAccessor, such as
        /// GetZipFile or the image extraction, work on such an instance.
        /// </summary>
        public WebDocAccess(IPrincipal user, string sRessourceServiceSecretKey)
        {
            Authorize(user, sRessourceServiceSecretKey);
        }

        /// <summary>
        /// throws Exception if someone tries to get content without authorization or without right
        /// (for security reasons no return 0 or false if no authorization!)
        /// </summary>
        protected void ThrowIfNotAuthorized(bool bNeedReadRight, bool bNeedWriteRight)
        {
            // Any missing condition throws the same NOT_AUTHORIZED message. With both flags false,
            // only _IsAuthorized counts.
            if (!_IsAuthorized ||
                (bNeedReadRight && !_DocReadRight) ||
                (bNeedWriteRight && !_DocWriteRight))
            {
                throw new Exception("NOT_AUTHORIZED");
            }
        }

        public bool Authorize(IPrincipal user, string sRessourceServiceSecretKey)
        {
            // A wrong secret key returns false and leaves every field as it was. A correct key
            // grants no read or write right, so methods that call ThrowIfNotAuthorized with a
            // right still throw on this instance.
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
            {
                return false;
            }
            _IsAuthorized = true;
            _DocUID = "";
            _Kuerzel = user.Identity.Name;
            return _IsAuthorized;
        }

        public bool Authorize(IPrincipal user, string sDocUID, string sRessourceServiceSecretKey)
        {
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
            {
                return false;
            }
            // _IsAuthorized is reset first, so a failed call ends unauthorized.
            _IsAuthorized = false;
            #region Docright by userclaim
            // Claims take precedence. If the identity carries a doc_read_right or doc_write_right
            // claim, only those claims decide, and the accessor's per-user check is skipped even
            // when the claims name another document. For an identity that is not a ClaimsIdentity
            // the cast yields null, and FindFirst then throws.
            var claimsIdentity = user.Identity as ClaimsIdentity;
            var readDocUID = claimsIdentity.FindFirst("doc_read_right")?.Value;
            var writeDocUID = claimsIdentity.FindFirst("doc_write_right")?.Value;
            if (!string.IsNullOrEmpty(readDocUID) || !string.IsNullOrEmpty(writeDocUID))
            {
                // Each claim grants only its own right. For example, a read claim equal to sDocUID
                // and a write claim for another id grant read only.
                if (sDocUID == readDocUID)
                {
                    _IsAuthorized = true;
                    _DocReadRight = true;
                }
                if (sDocUID == writeDocUID)
                {
                    _IsAuthorized = true;
                    _DocWriteRight = true;
                }

                if(_IsAuthorized)
                {
                    // Once a claim matches, the accessor is also authorized for the document under
                    // the user id SU. Its return value is not checked.
                    _pageUnionAccessor.AuthorizeDocAccess("SU", sDocUID);
                }
            }
            #endregion
            else if (_pageUnionAccessor.AuthorizeDocAccess(user.Identity.Name, sDocUID))
            {
                _IsAuthorized = true;
                _DocWriteRight = true;
                _DocReadRight = true;
            }
            if (_IsAuthorized)
            {
                _DocUID = sDocUID;
                _Kuerzel = user.Identity.Name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Locks or unlocks the document row in SYS_DMS_HEFT, with LOCKED holding the owner text
        /// and LOCK_TIME the time of locking. Both rights are required, and every outcome,
        /// exceptions included, is reported through the BoolResult.
        /// </summary>
        public BoolResult SetDocEditLockedState(bool bLocked, string sLockedString = "")
        {
            CBaseSystemContext bsContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            BoolResult result = new BoolResult();
            try
            {
                ThrowIfNotAuthorized(true, true);

                // An empty owner text falls back to the user id, so the same user's lock is
                // recognised on the next call.
                if (string.IsNullOrWhiteSpace(sLockedString))
                {
                    sLockedString = this._Kuerzel;
                }
                using (OdbcConnection conUD = new OdbcConnection(bsContext.ConContext.ConnStrUD))
                {
                    if (conUD.State != ConnectionState.Open)
                    {
                        conUD.Open();
                    }

                    if (bLocked)
                    {
                        // The UPDATE only takes a row whose LOCKED is empty or NULL, so an
                        // existing lock is never overwritten. Its affected row count is ignored,
                        // and the owner is read back instead.
                        OdbcCommand lockCmd = new OdbcCommand("UPDATE SYS_DMS_HEFT SET LOCKED=?, LOCK_TIME=? WHERE ID=? AND (LOCKED = '' or LOCKED IS NULL)", conUD);
                        lockCmd.Parameters.AddWithValue("", sLockedString);
                        lockCmd.Parameters.AddWithValue("", DateTime.Now);
                        lockCmd.Parameters.AddWithValue("", this._DocUID);
                        lockCmd.ExecuteNonQuery();

                        OdbcCommand getLockedByCmd = new OdbcCommand("select LOCKED, LOCK_TIME, BENUTZER.NAME from SYS_DMS_HEFT left join BENUTZER on SYS_DMS_HEFT.LOCKED=BENUTZER.KUERZEL where ID=?", conUD);
                        getLockedByCmd.Parameters.AddWithValue("", this._DocUID);
                        using (OdbcDataReader reader = getLockedByCmd.ExecuteReader())
                        {
                            // The result of Read is not checked. If no row exists, the column
                            // access throws and the catch turns that into an error result.
                            reader.Read();
                            string sLocked = reader["LOCKED"].ToString();
                            // Reading back makes the call succeed both when this call took the
                            // lock and when the same owner text already held it.
                            if (sLocked == sLockedString)
                            {
                                result.Result = true;
                                result.Error = null;
                            }
                            else if (sLocked == "SU_WF_UPLOAD")
                            {
                                // The lock value SU_WF_UPLOAD gets its own message, which asks the
                                // user to wait until the running load has finished.
                                result.Result = false;
                                result.Error = new CManageError("Die Heftung ist Ziel eines Hinzuladevorgangs!\n" +
                                                "Bitte warten Sie, bis der Vorgang abgeschlossen ist!");
                            }
                            else
                            {
                                // NAME comes from the left join on BENUTZER. When the lock owner
                                // matches no user id, the message shows only the lock time.
                                string sName = reader["NAME"].ToString();
                                if (string.IsNullOrWhiteSpace(sName))
                                {
                                    result.Result = false;
                                    result.Error = new CManageError(String.Format("Die Heftung ist seit {0:dd.MM.yyyy H:mm:ss} in Bearbeitung.",
                                                (DateTime)reader["LOCK_TIME"]));
                                }
                                else
                                {
                                    result.Result = false;
                                    result.Error = new CManageError(String.Format("Die Heftung ist seit {0:dd.MM.yyyy H:mm:ss} von {2} ({1}) in Bearbeitung.",
                                                (DateTime)reader["LOCK_TIME"], sLocked, sName));
                                }
                            }
                        }
                    }
                    else
                    {
                        OdbcCommand getLockedByCmd = new OdbcCommand("select LOCKED, LOCK_TIME, BENUTZER.NAME from SYS_DMS_HEFT left join BENUTZER on SYS_DMS_HEFT.LOCKED=BENUTZER.KUERZEL where ID=?", conUD);
                        getLockedByCmd.Parameters.AddWithValue("", this._DocUID);
                        string sLocked;
                        string sName;
                        DateTime dtLockTime;
                        using (OdbcDataReader reader = getLockedByCmd.ExecuteReader())
                        {

                            reader.Read();
                            // A NULL LOCKED is mapped to empty, so an unlocked row counts as a
                            // successful unlock at once.
                            sLocked = (reader["LOCKED"] == DBNull.Value) ? string.Empty : reader["LOCKED"].ToString();
                            if (string.IsNullOrWhiteSpace(sLocked))
                            {
                                result.Result = true;
                                result.Error = null;
                                return result;
                            }
                            sName = reader["NAME"].ToString();
                            dtLockTime = (DateTime)reader["LOCK_TIME"];

                        }
                        // The reader is closed by its using block before the command is disposed
                        // and the connection is reused for the UPDATE.
                        getLockedByCmd.Dispose();
                        // Only the owner text that set the lock can release it. LOCKED becomes an
                        // empty string and LOCK_TIME NULL, which is the state the lock UPDATE
                        // above accepts.
                        if (sLocked == sLockedString)
                        {
                            getLockedByCmd = new OdbcCommand("UPDATE SYS_DMS_HEFT SET LOCKED=?, LOCK_TIME=? WHERE ID=?", conUD);
                            getLockedByCmd.Parameters.AddWithValue("", "");
                            getLockedByCmd.Parameters.AddWithValue("", DBNull.Value);
                            getLockedByCmd.Parameters.AddWithValue("", this._DocUID);
                            getLockedByCmd.ExecuteNonQuery();
                            result.Result = true;
                            result.Error = null;
                        }
                        else if (sLocked == "SU_WF_UPLOAD")
                        {
                            result.Result = false;
                            result.Error = new CManageError("Die Heftung ist Ziel eines Hinzuladevorgangs!\n" +
                                                "Bitte warten Sie, bis der Vorgang abgeschlossen ist!");
                        }
                        else
                        {
                            // Another owner's lock is reported with its time, plus user name and
                            // id when the join found a name.
                            result.Result = false;
                            result.Error = new CManageError(string.IsNullOrWhiteSpace(sName)
                                                ? String.Format("Die Heftung ist seit {0:dd.MM.yyyy H:mm:ss} in Bearbeitung.", dtLockTime)
                                                : String.Format("Die Heftung ist seit {0:dd.MM.yyyy H:mm:ss} von {2} ({1}) in Bearbeitung.", dtLockTime, sLocked, sName));
                        }

                    }


                }
            }
            catch (Exception ex)
            {
                // Any exception, including NOT_AUTHORIZED, ends as a false result carrying the
                // full exception text.
                result.Result = false;
                result.Error = new CManageError(ex.ToString());
            }
            return result;
        }

        #region Download

        /// <summary>
        /// Exports the listed pages through CExportFileWeb into a fresh temp folder. The request
        /// supplies the branding, structure, export type and client number, and _Kuerzel is passed
        /// as the user. The method returns whatever CloseExport yields.
        /// </summary>
        public string GetZipFile(DownloadPagesAsZipRequest downloadPagesAsZipRequest)
        {
            CBaseSystemContext bsContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            var exportFile = new CExportFileWeb
               (CreateTmpFolder(),
               downloadPagesAsZipRequest.HAS_ANNOBRANDING,
               downloadPagesAsZipRequest.HAS_HOLDSTRUCTURE,
               (EXPORT_TYPE)downloadPagesAsZipRequest.EXPORT_TYPE,
               this._Kuerzel,
               downloadPagesAsZipRequest.MANDNR,
               bsContext);

            // Pages are exported one at a time, in the order of PAGE_IDS.
            foreach (var pageUID in downloadPagesAsZipRequest.PAGE_IDS)
            {
                exportFile.ExpPagesAsFile(pageUID);
            }


            return exportFile.CloseExport();
        }        
        #endregion

        /// <summary>
        /// Needs the read right; otherwise it throws NOT_AUTHORIZED.
        /// </summary>
        public int GetAllPageCount()
        {
            this.ThrowIfNotAuthorized(true, false);
            return _pageUnionAccessor.GetAllDocPageCount();
        }

        /// <summary>
        /// Selects the page by number on the shared accessor, then builds its base64 items. The
        /// flags choose which of the document, full text, thumbnail and annotation files are read.
        /// </summary>
        public DOC_PAGE_BASE64 GetDocumentPageItems(int pageIndex, bool bDocDir, bool bVTDir, bool bThmbDir, bool bAnnoDir)
        {
            _pageUnionAccessor.SetDocPageAccess(pageIndex);
            return GetDocumentPageItems(_pageUnionAccessor, bDocDir, bVTDir, bThmbDir, bAnnoDir);
        }
        public DOC_PAGE_BASE64 GetDocumentPageItems(string pageUID, bool bDocDir, bool bVTDir, bool bThmbDir, bool bAnnoDir)
        {
            _pageUnionAccessor.SetDocPageAccess(pageUID);
            return GetDocumentPageItems(_pageUnionAccessor, bDocDir, bVTDir, bThmbDir, bAnnoDir);
        }
        /// <summary>
        /// Reads the document file only. The temp folder path from the private overload is not
        /// handed on.
        /// </summary>
        public System.IO.FileInfo GetDocumentItem(int pageIndex)
        {
            _pageUnionAccessor.SetDocPageAccess(pageIndex);
            string sTmpFileDir;
            return GetDocumentItem(_pageUnionAccessor, out sTmpFileDir, true, false, false, false);
        }
        public System.IO.FileInfo GetDocumentItem(string pageUID)
        {
            _pageUnionAccessor.SetDocPageAccess(pageUID);
            string sTmpFileDir;
            return GetDocumentItem(_pageUnionAccessor, out sTmpFileDir, true, false, false, false);
        }

        #region get doc files

        /// <summary>
        /// The file lies in the new temp folder sTmpFileDir, which the caller deletes when it no longer needs the file.
        /// </summary>
        private System.IO.FileInfo GetDocumentItem(DocPageUnionAccessor docPageUnionAccessor, out string sTmpFileDir, bool bDocDir = true, bool bVTDir = false, bool bThmbDir = false, bool bAnnoDir = false)
        {
            this.ThrowIfNotAuthorized(true, false);

            // The folder is created before the read, so it exists even when null is returned.
            sTmpFileDir = CreateTmpFolder();

            PAGE_UNION_EXT[] pages;
            ReadDocPageResult readPageUnionResult = this.ReadDocPages(out pages, docPageUnionAccessor, sTmpFileDir, bDocDir, bVTDir, bThmbDir, bAnnoDir);

            // A read that is not OK, or one that yields no page, gives null. Only the first page
            // union is used.
            if (readPageUnionResult != ReadDocPageResult.OK || pages.Length == 0)
                return null;

            // The flags are checked in a fixed order: document, full text, thumbnail, annotation.
            // The first requested file that has a path wins, so with bDocDir and bAnnoDir both
            // true the document file is returned when it has a path.
            if (bDocDir && pages[0].page.fDocFile.strPath != null)
                return new System.IO.FileInfo(pages[0].page.fDocFile.strPath);
            if (bVTDir && pages[0].page.fFullTextFile.strPath != null)
                return new System.IO.FileInfo(pages[0].page.fFullTextFile.strPath);
            if (bThmbDir && pages[0].page.fThumbFile.strPath != null)
                return new System.IO.FileInfo(pages[0].page.fThumbFile.strPath);
            if (bAnnoDir && pages[0].page.fAnnoFile.strPath != null)
                return new System.IO.FileInfo(pages[0].page.fAnnoFile.strPath);
            return null;
        }

        protected static string CreateTmpFolder()
        {
            // Each call creates a new folder named by a fresh GUID below the FILE_TMP_FOLDER
            // setting, so no two calls share a folder.
            string sTmpFileDir = System.IO.Path.Combine(GlobalSettings.GetValue<string>("FILE_TMP_FOLDER"), Guid.NewGuid().ToString());
            System.IO.Directory.CreateDirectory(sTmpFileDir);
            return sTmpFileDir;
        }

        private static void DeleteTmpFolder(string sTmpFileDir)
        {
            try
            {
                // Deletes recursively and swallows every error, such as a null path or a file
                // still open, so cleanup never replaces the caller's result.
                Directory.Delete(sTmpFileDir, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both a failed read and an empty read return an empty DOC_PAGE_BASE64 instead of null, so
        /// callers such as GetDocument can set SEITE on the result.
        /// </summary>
        private DOC_PAGE_BASE64 GetDocumentPageItems(DocPageUnionAccessor pageUnionAccessor, bool bDocDir, bool bVTDir, bool bThmbDir, bool bAnnoDir)
        {
            this.ThrowIfNotAuthorized(true, false);

            DOC_PAGE_BASE64[] pages = null;
            ReadDocPageResult readPageUnionResult = this.ReadDocPages(out pages, pageUnionAccessor, bDocDir, bVTDir, bThmbDir, bAnnoDir);
            if (readPageUnionResult != ReadDocPageResult.OK)
                return new DOC_PAGE_BASE64();

            if (pages != null && pages.Length > 0)
                return pages[0];
            return new DOC_PAGE_BASE64();
        }

        /// <summary>
        /// Creates one subfolder per requested item type below sTmpFileDir and passes null for the
        /// others, which tells GetPageUnions which files to fetch. For example, bDocDir and
        /// bThmbDir give ...\_ocrin and ...\thmb, while the full-text and annotation targets stay
        /// null.
        /// </summary>
        private ReadDocPageResult ReadDocPages(out PAGE_UNION_EXT[] pages, DocPageUnionAccessor pageUnionAccessor, string sTmpFileDir, bool bDocDir = false, bool bVTDir = false, bool bThmbDir = false, bool bAnnoDir = false)
        {
            pages = null;

            string sDocPageFile = null;
            if (bDocDir)
            {
                sDocPageFile = sTmpFileDir + @"\" + "_ocrin";
                System.IO.Directory.CreateDirectory(sDocPageFile);
            }
            string sVTPageFile = null;
            if (bVTDir)
            {
                sVTPageFile = sTmpFileDir + @"\" + "_ocrout";
                System.IO.Directory.CreateDirectory(sVTPageFile);
            }
            string sThmbPageFile = null;
            if (bThmbDir)
            {
                sThmbPageFile = sTmpFileDir + @"\" + "thmb";
                System.IO.Directory.CreateDirectory(sThmbPageFile);
            }
            string sAnnoPageFile = null;
            if (bAnnoDir)
            {
                sAnnoPageFile = sTmpFileDir + @"\" + "rdata";
                System.IO.Directory.CreateDirectory(sAnnoPageFile);
            }
            return pageUnionAccessor.GetPageUnions(out pages, sTmpFileDir, sDocPageFile, sVTPageFile, sThmbPageFile, sAnnoPageFile);
        }

        /// <summary>
        /// Reads the selected page into a private temp folder and converts its files into base64
        /// while they still exist. The folder is deleted in finally on every path, errors included.
        /// </summary>
        private ReadDocPageResult ReadDocPages(out DOC_PAGE_BASE64[] pages, DocPageUnionAccessor pageUnionAccessor, bool bDocDir = false, bool bVTDir = false, bool bThmbDir = false, bool bAnnoDir = false)
        {
            pages = null;
            string sTmpFileDir = null;
            try
            {
                sTmpFileDir = CreateTmpFolder();

                PAGE_UNION_EXT[] docPages;
                ReadDocPageResult readPageUnionResult = this.ReadDocPages(out docPages, pageUnionAccessor, sTmpFileDir, bDocDir, bVTDir, bThmbDir, bAnnoDir);
                bool thmbFallback = false;
                // Database, segment, page-creation and not-found errors return at once, with pages
                // left null.
                switch (readPageUnionResult)
                {
                    case ReadDocPageResult.DB_ERROR:
                    case ReadDocPageResult.SEG_ACCESS_ERROR:
                    case ReadDocPageResult.PAGE_CREATION_ERROR_V1:
                    case ReadDocPageResult.PAGE_CREATION_ERROR_V2:
                    case ReadDocPageResult.DOC_NOT_EXIST:
                    case ReadDocPageResult.PAGE_NOT_EXIST:
                        return readPageUnionResult;
                    case ReadDocPageResult.PAGE_ITEM_NOT_EXIST:
                        // Only a request for the thumbnail without the document file is retried,
                        // this time reading the document file. thmbFallback then makes the
                        // conversion check and repair the page union, and the retry's result code
                        // replaces the first one.
                        if (bThmbDir && !bDocDir)
                        {
                            // Wenn es keine Vorschau gibt wird versucht direkt das Bild zu holen, da scheinbar eine Altlast vorhanden ist bei der das Thumb fehlt.
                            readPageUnionResult = this.ReadDocPages(out docPages, pageUnionAccessor, sTmpFileDir, true, false, false, false);
                            thmbFallback = true;
                        }
                        // Every other code, OK included, goes on to the conversion.
                        break;
                }


                
                // The conversion must run before the finally block removes the folder holding the
                // files.
                if (docPages.Length > 0)
                    pages = ConvertToDOC_PAGE_BASE64(pageUnionAccessor.GetSelectedDocPageUID(), docPages, thmbFallback);
                return readPageUnionResult;
            }
            finally
            {
                // When CreateTmpFolder itself failed, sTmpFileDir is null and Delete throws; that
                // error is swallowed like any other.
                try
                {
                    Directory.Delete(sTmpFileDir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Converts the pages to web formats, then sets the accessor's selected page UID on every
        /// resulting item, so all items split from one page union carry the same UID.
        /// </summary>
        protected DOC_PAGE_BASE64[] ConvertToDOC_PAGE_BASE64(
            string sPageUID,
            PAGE_UNION_EXT[] docPages,
            bool bAutoCheckAndRepairPageUnion = false)
        {
            PAGE_UNION_EXT[] pages = this.ConvertToWebBasedPages(docPages, bAutoCheckAndRepairPageUnion);
            for (int i = 0; i < pages.Length; i++)
            {
                var page = pages[i];
                page.UID = sPageUID;
                pages[i] = page;
            }
            return this.ConvertToDOC_PAGE_BASE64(pages);
        }
        #endregion

        #region document based request

        /// <summary>
        /// Prints every page of the document, with its annotations, into one PDF and returns it as
        /// an application/pdf response. Any failure after the page count returns null, with the
        /// temp folder removed.
        /// </summary>
        public System.Net.Http.HttpResponseMessage ConvertDocToPdf()
        {

            System.Net.Http.HttpResponseMessage result = null;
            // The count is taken before the try, so a NOT_AUTHORIZED exception from it reaches the
            // caller instead of turning into null.
            int iAllConvertedPages = this.GetAllPageCount();
            var l_pPages = new List<PAGE_UNION>();
            string fullPath = null;
            string sTmpFileDir = null;
            try
            {
                sTmpFileDir = CreateTmpFolder();
                for (int iSeite = 0; iSeite < iAllConvertedPages; iSeite++)
                {
                    // Page numbers given to SetDocPageAccess are 1-based here, so iSeite 0 selects
                    // page 1.
                    _pageUnionAccessor.SetDocPageAccess(iSeite + 1);
                    PAGE_UNION_EXT[] page;
                    // Document and annotation files of all pages land in the same temp folder. A
                    // failed read leaves page null, and the indexer then throws into the catch
                    // below.
                    ReadDocPages(out page, this._pageUnionAccessor, sTmpFileDir, true, false, false, true);
                    l_pPages.Add(page[0].page);
                }

                // The PDF gets its own GUID subfolder and is named after the document id, for
                // example <tmp>\<guid>\<DocUID>.pdf.
                fullPath = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(sTmpFileDir, System.Guid.NewGuid().ToString())).FullName + @"\" + _DocUID + ".pdf";

                // Both the printer and the document index come from the accessor, so the output
                // depends on the accessor type the instance was built with.
                CPdfPrinter pdfPrinter = this._pageUnionAccessor.GetPdfPrinter(fullPath);
                Uniarchiv.Common.UADocIndex udIndex = this._pageUnionAccessor.GetDocIndex();

                if (pdfPrinter.ExpDocument(l_pPages.ToArray(), udIndex))
                {
                    // The callback removes the whole temp folder, PDF included, once StreamFile
                    // has read the bytes.
                    result = this.StreamFile(fullPath, () =>
                    {
                        try
                        {
                            Directory.Delete(sTmpFileDir, true);
                        }
                        catch
                        {
                        }
                    });
                }
                else
                    DeleteTmpFolder(sTmpFileDir);
            }
            catch (Exception)
            {
                DeleteTmpFolder(sTmpFileDir);
            }
            return result;
        }

        /// <summary>
        /// The file is read completely into memory before afterComplete runs, so the callback may
        /// delete it. The content type is always application/pdf, and x-filename carries the bare
        /// file name.
        /// </summary>
        private System.Net.Http.HttpResponseMessage StreamFile(string sFilePath, Action afterComplete)
        {
            System.Net.Http.HttpResponseMessage result = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
            var bytes = System.IO.File.ReadAllBytes(sFilePath);
            afterComplete();

            result.Content = new ByteArrayContent(bytes);
            result.Content.Headers.Add("x-filename", System.IO.Path.GetFileName(sFilePath));
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            return result;
        }

        /// <summary>
        /// Fills a PAGES array as long as the document. Pages in the document range get document,
        /// full text and annotation, plus the thumbnail when they also fall in the thumbnail range.
        /// Pages only in the thumbnail range get just the thumbnail, and all other entries stay
        /// null.
        /// </summary>
        public DOC_BASE64 GetDocument(int docPageFrom, int docPageCount, int thumbPageFrom, int thumbPageCount)
        {
            DOC_BASE64 result = new DOC_BASE64();
            result.PAGE_COUNT = this.GetAllPageCount();
            result.UID = this._DocUID;

            if (result.PAGE_COUNT == 0)
                return result;
            result.PAGES = new DOC_PAGE_BASE64[result.PAGE_COUNT];

            // Starts are clamped to the last index and lengths to the pages left. For example,
            // with 10 pages, docPageFrom 8 and docPageCount 5 give docFirst 8 and docLength 2,
            // which are indexes 8 and 9. thumbPageFrom 0 with count 3 gives indexes 0 to 2.
            int docFirst = Math.Min(result.PAGE_COUNT - 1, docPageFrom);
            int docLength = Math.Min(result.PAGE_COUNT - docFirst, docPageCount);
            int thmbFirst = Math.Min(result.PAGE_COUNT - 1, thumbPageFrom);
            int thmbLength = Math.Min(result.PAGE_COUNT - thmbFirst, thumbPageCount);

            for (int i = 0; i < docLength; i++)
            {
                int docPageIndex = docFirst + i;
                // A page inside both ranges is read once with the thumbnail included rather than
                // twice; page numbers passed on are index + 1.
                if (docPageIndex >= thmbFirst && docPageIndex < (thmbFirst + thmbLength))
                    result.PAGES[docPageIndex] = this.GetDocumentPageItems(docPageIndex + 1, true, true, true, true);
                else
                    result.PAGES[docPageIndex] = this.GetDocumentPageItems(docPageIndex + 1, true, true, false, true);
                // SEITE is set to the 1-based page number after the read, replacing what the
                // conversion put there.
                result.PAGES[docPageIndex].SEITE = docPageIndex + 1;
            }
            for (int i = 0; i < thmbLength; i++)
            {
                int thmbPageIndex = thmbFirst + i;
                // Pages already filled by the first loop are skipped.
                if (thmbPageIndex < docFirst || thmbPageIndex >= (docFirst + docLength))
                {
                    result.PAGES[thmbPageIndex] = this.GetDocumentPageItems(thmbPageIndex + 1, false, false, true, false);
                    result.PAGES[thmbPageIndex].SEITE = thmbPageIndex + 1;
                }
            }

            return result;
        }

        public System.Net.Http.HttpResponseMessage StreamDocItem(int pageNumber, System.Net.Http.HttpResponseMessage response)
        {
            // Selects by page number on the shared accessor, then streams the selected page.
            _pageUnionAccessor.SetDocPageAccess(pageNumber);
            return StreamDocItem(_pageUnionAccessor, response);
        }

        public System.Net.Http.HttpResponseMessage StreamDocItem(string pageID, System.Net.Http.HttpResponseMessage response)
        {
            _pageUnionAccessor.SetDocPageAccess(pageID);
            return StreamDocItem(_pageUnionAccessor, response);
        }


        /// <summary>
        /// Sends the selected page's document file as an attachment through a push stream. A
        /// missing file gives 404 with the temp folder deleted at once. Otherwise the folder is
        /// deleted only after the file has been streamed, because the content is read lazily.
        /// </summary>
        private System.Net.Http.HttpResponseMessage StreamDocItem(DocPageUnionAccessor pageUnionAccessor, System.Net.Http.HttpResponseMessage response)
        {

            string sTmpFileDir;
            FileInfo fi = GetDocumentItem(pageUnionAccessor, out sTmpFileDir, true, false, false, false);
            if (fi == null)
            {
                DeleteTmpFolder(sTmpFileDir);
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }
            response.Content = new PushStreamContent(async (outputStream, content, context) =>
            {
                try
                {
                    // The file is copied in 64 KiB blocks, and the loop stops after Length bytes
                    // or when Read returns 0.
                    byte[] buffer = new byte[65536];
                    using (var fileStream = File.Open(fi.FullName, FileMode.Open, FileAccess.Read))
                    {

                        var length = (int)fileStream.Length;
                        var bytesRead = 1;
                        while (length > 0 && bytesRead > 0)
                        {
                            bytesRead = fileStream.Read(buffer, 0, Math.Min(length, buffer.Length));
                            await outputStream.WriteAsync(buffer, 0, bytesRead);
                            length -= bytesRead;
                        }
                    }
                }
                finally
                {
                    // Closing outputStream in finally ends the push-stream response even when the
                    // copy throws, and the folder is removed on the same path.
                    DeleteTmpFolder(sTmpFileDir);
                    outputStream.Close();
                }
            });
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = fi.Name
            };
            return response;
        }
        /// <summary>
        /// Each input page is typed, then converted into PNG-based items by the external converter
        /// named in UAFILECONVERTERExePath, with TIF2PDF_V2_Timeout as timeout. Its annotations are
        /// then turned into JSON under the accessor's annotation rights. A page whose conversion
        /// returns null is dropped, and one page may yield several items, so the output length can
        /// differ from the input.
        /// </summary>
        public PAGE_UNION_EXT[] ConvertToWebBasedPages(PAGE_UNION_EXT[] docPages, bool bAutoCheckAndRepairPageUnion = false)
        {
            List<PAGE_UNION_EXT> result = new List<PAGE_UNION_EXT>();
            for (int i = 0; i < docPages.Length; i++)
            {
                var docPage = docPages[i];
                docPage.TYPE = (int)DocPageConverter.GetPageType(docPage.page);
                if (docPage.TYPE == (int)DocPageConverter.PageType.TIFF_LZW) // TiffLZW ist so nicht Webtauglich
                    docPage.TYPE = (int)DocPageConverter.PageType.TIFF; // deshalb wird LZW durch normales TIFF ersetzt.
                var converted = DocPageConverter.ConvertDocToPNGBasedPageItems(docPage, GlobalSettings.GetValue<string>("UAFILECONVERTERExePath"), GlobalSettings.GetValue<int>("TIF2PDF_V2_Timeout"), bAutoCheckAndRepairPageUnion);
                if (converted != null)
                {
                    converted = DocPageConverter.ConvertAnnoToJSONBasedPageItems(converted, GlobalSettings.GetGlobalSettings().BaseSystemContext, _pageUnionAccessor.GetAnnoAccessRights());
                    if (converted != null)
                    {
                        result.AddRange(converted);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Each file that has a path is read and stored as a data URL whose MIME type comes from
        /// the file's extension. SEITE, TYPE and UID are copied from the page union, and missing
        /// files leave their item null.
        /// </summary>
        protected DOC_PAGE_BASE64[] ConvertToDOC_PAGE_BASE64(PAGE_UNION_EXT[] pages)
        {
            List<DOC_PAGE_BASE64> result = new List<DOC_PAGE_BASE64>();
            for (int i = 0; i < pages.Length; i++)
            {
                PAGE_UNION page = pages[i].page;
                var docPage = new DOC_PAGE_BASE64();

                if (!string.IsNullOrEmpty(page.fAnnoFile.strPath))
                    docPage.ANNOTATION = new FILE_ITEM_BASE64
                    {
                        DATA = ConvertFileToBase64(page.fAnnoFile.strPath),
                        NAME = page.fAnnoFile.strName,
                    };
                if (!string.IsNullOrEmpty(page.fDocFile.strPath))
                    docPage.DOC = new FILE_ITEM_BASE64
                    {
                        DATA = ConvertFileToBase64(page.fDocFile.strPath),
                        NAME = page.fDocFile.strName,
                    };
                if (!string.IsNullOrEmpty(page.fThumbFile.strPath))
                    docPage.THUMB = new FILE_ITEM_BASE64
                    {
                        DATA = ConvertFileToBase64(page.fThumbFile.strPath),
                        NAME = page.fThumbFile.strName,
                    };
                if (!string.IsNullOrEmpty(page.fFullTextFile.strPath))
                {
                    var fullTextItem = new FILE_ITEM_BASE64();
                    // The full text is read with Encoding.Default, cut before the marker
                    // :::::~~~~~S2D~~~~~::::: and written back to the temp file, so the encoded
                    // data lacks the part from the marker on. A marker at position 0 is not cut,
                    // because index must be above 0.
                    var fullText = File.ReadAllText(page.fFullTextFile.strPath, Encoding.Default);
                    var index = fullText.IndexOf(":::::~~~~~S2D~~~~~:::::");
                    if (index > 0)
                        fullText = fullText.Substring(0, index);
                    File.WriteAllText(page.fFullTextFile.strPath, fullText, Encoding.Default);
                    fullTextItem.DATA = ConvertFileToBase64(page.fFullTextFile.strPath);
                    fullTextItem.NAME = page.fFullTextFile.strName;
                    docPage.FULLTEXT = fullTextItem;
                }
                docPage.SEITE = pages[i].POS;
                docPage.TYPE = pages[i].TYPE;
                docPage.UID = pages[i].UID;
                result.Add(docPage);
            }
            return result.ToArray();
        }
        #endregion

        /// <summary>
        /// Needs read and write rights. It renders the page's document file through the operation
        /// stack into PNG bytes and returns them as a PNG data URL under the source file's name.
        /// The temp folder is removed right after rendering, since the bytes are then in memory,
        /// and nothing is stored.
        /// </summary>
        public FILE_ITEM_BASE64 ProcessImage(string pageUID, string[] operationStack)
        {
            this.ThrowIfNotAuthorized(true, true);

            // Get FileInfo
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            string sTmpFileDir;
            System.IO.FileInfo fi = GetDocumentItem(this._pageUnionAccessor, out sTmpFileDir, true, false, false, false);

            //// Read File and render from operation stack
            byte[] imgBytes = ImageHelper.RenderImageOperation(fi, operationStack, GdPicture.DocumentFormat.DocumentPNG);
            DeleteTmpFolder(sTmpFileDir);

            return new FILE_ITEM_BASE64
            {
                DATA = ConvertFileToBase64(imgBytes, true),
                NAME = fi.Name,
                TYPE = (int)DocPageConverter.PageType.PNG
            };
        }

        /// <summary>
        /// Renders the operation stack into TIFF bytes and replaces the page's document file with
        /// them under the current user id. Read and write rights are required.
        /// </summary>
        public void ProcessImageAndPersist(string pageUID, string[] operationStack)
        {
            this.ThrowIfNotAuthorized(true, true);

            // Get FileInfo
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            string sTmpFileDir;
            System.IO.FileInfo fullfi = GetDocumentItem(this._pageUnionAccessor, out sTmpFileDir, true, false, false, false);

            // Only extensions ending in TIF pass, case-insensitively: .tif and .TIF do, while
            // .tiff does not because TIFF ends in F. The temp folder is deleted before the
            // exception is thrown.
            if (!fullfi.Extension.ToUpper().EndsWith("TIF"))
            {
                DeleteTmpFolder(sTmpFileDir);
                throw new Exception(String.Format("Das Dokument hat die Dateiendung '{0}'. Es wurde eine TIF-Datei erwartet.", fullfi.Extension));
            }

            UA_BYTEFILE tifFile = new UA_BYTEFILE();

            //// Read File and render from operation stack
            tifFile.FileBytes = ImageHelper.RenderImageOperation(fullfi, operationStack, GdPicture.DocumentFormat.DocumentTIFF);
            // The folder can go here because the rendered bytes are already in memory.
            DeleteTmpFolder(sTmpFileDir);
            tifFile.Extension = "tif";
            tifFile.Name = fullfi.Name;

            using (OdbcConnection conUD = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                conUD.Open();
                CPage currentPage = CPage.GetFromId(GlobalSettings.GetGlobalSettings().BaseSystemContext, pageUID);
                // The old DOK_FILE item is deleted before the rendered file is added as the new
                // one.
                currentPage.DeleteFileItem(DOK_ART.DOK_FILE, conUD);
                currentPage.AddFileItem(tifFile, DOK_ART.DOK_FILE, this._Kuerzel);
            }
        }

        /// <summary>
        /// Reads the page's full-text file, not the image, and asks CHelpers.GetTextFromRectangle
        /// for the text inside the zone. The text is limited to 255 characters in a 256-capacity
        /// buffer and trimmed. Returns null when the page has no full-text file.
        /// </summary>
        public OcrTextExtractionResult ExtractOCRTextFromPage(ImageZone zone)
        {
            this.ThrowIfNotAuthorized(true, false);

            _pageUnionAccessor.SetDocPageAccess(zone.PageUID);
            OcrTextExtractionResult result = new OcrTextExtractionResult();
            result.PageUID = zone.PageUID;
            string sTmpFileDir;
            System.IO.FileInfo fi = GetDocumentItem(_pageUnionAccessor, out sTmpFileDir, /*bDocDir:*/false, /*bVTDir:*/true, /*bThmbDir:*/false, /*bAnnoDir:*/false);
            if (fi == null)
            {
                DeleteTmpFolder(sTmpFileDir);
                return null;
            }
            var sb = new StringBuilder(256);
            CHelpers.GetTextFromRectangle(fi.FullName, null, zone.X, zone.Y, zone.Width, zone.Height, sb, 255);
            DeleteTmpFolder(sTmpFileDir);
            result.Text = sb.ToString().Trim();
            return result;
        }

        #region Static helper methods
        public static string ConvertFileToBase64(string sFilePath)
        {
            // The extension, including its dot, as in .pdf, picks the data-URL prefix.
            var fileBytes = System.IO.File.ReadAllBytes(sFilePath);
            var extension = System.IO.Path.GetExtension(sFilePath);
            return ConvertFileToBase64(fileBytes, extension);
        }
        public static byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }
        /// <summary>
        /// true passes PNG, and false passes an empty extension, which falls to the text/plain
        /// default.
        /// </summary>
        public static string ConvertFileToBase64(byte[] bytes, bool bIsPng)
        {
            return ConvertFileToBase64(bytes, (bIsPng) ? "PNG" : "");
        }
        /// <summary>
        /// Builds a data URL. Extensions that ImageHelper.IsPNG accepts give image/png. Any other
        /// extension is matched without dots and upper-cased: .pdf gives
        /// data:application/pdf;base64, and TXT or any unknown extension gives text/plain with
        /// utf-8. The base64 part contains no line breaks.
        /// </summary>
        public static string ConvertFileToBase64(byte[] bytes, string sExt)
        {
            var base64String = "";
            if (ImageHelper.IsPNG(sExt))
                base64String += @"data:image/png;base64,";
            else
            {
                switch (sExt.Replace(".", "").ToUpper())
                {
                    case "TXT":
                        base64String += @"data:text/plain;charset=utf-8;base64,";
                        break;
                    case "PDF":
                        base64String += @"data:application/pdf;base64,";
                        break;
                    default:
                        base64String += @"data:text/plain;charset=utf-8;base64,";
                        break;
                }
            }
            base64String += Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            return base64String;
        }

        /// <summary>
        /// Builds an instance on the Cap page accessor and authorizes it for the document. Any
        /// failure, including a refused authorization thrown as an exception, yields null.
        /// </summary>
        public static WebDocAccess GetCapWebDocAccess(IPrincipal user, string sDocUID, string sRessourceServiceSecretKey)
        {
            try
            {
                CBaseSystemContext context = GlobalSettings.GetGlobalSettings().BaseSystemContext;
                WebDocAccess webDocAccess = new WebDocAccess(new CapPageUnionAccessor(context));
                if (!webDocAccess.Authorize(user, sDocUID, sRessourceServiceSecretKey))
                    throw new Exception("Fehler bei der Authentifizierung!");
                return webDocAccess;
            }
            catch { }
            return null;
        }

        public static WebDocAccess GetCapWebDocAccessByPageUID(IPrincipal user, string sPageUID, string sRessourceServiceSecretKey)
        {
            // The document id is resolved from the page id outside any try, so errors there reach
            // the caller, unlike in GetWFWebDocAccessByPageUID.
            string sDocUID = CapPageUnionAccessor.GetDocUidByPageUid(sPageUID, GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD);
            return GetCapWebDocAccess(user, sDocUID, sRessourceServiceSecretKey);
        }

        /// <summary>
        /// Resolves the document id through CapPageUnionAccessor but builds the instance on a WF
        /// accessor. All errors, the lookup included, yield null.
        /// </summary>
        public static WebDocAccess GetWFWebDocAccessByPageUID(IPrincipal user, string sPageUID, string sRessourceServiceSecretKey)
        {
            try
            {
                string sDocUID = CapPageUnionAccessor.GetDocUidByPageUid(sPageUID, GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD);
                CBaseSystemContext context = GlobalSettings.GetGlobalSettings().BaseSystemContext;
                WebDocAccess webDocAccess = new WebDocAccess(new WFPageUnionAccessor(context));
                if (!webDocAccess.Authorize(user, sDocUID, sRessourceServiceSecretKey))
                    throw new Exception("Fehler bei der Authentifizierung!");
                return webDocAccess;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Same as GetCapWebDocAccess but with a WF page accessor.
        /// </summary>
        public static WebDocAccess GetWFWebDocAccess(IPrincipal user, string sDocUID, string sRessourceServiceSecretKey)
        {
            try
            {
                CBaseSystemContext context = GlobalSettings.GetGlobalSettings().BaseSystemContext;
                WebDocAccess webDocAccess = new WebDocAccess(new WFPageUnionAccessor(context));
                if (!webDocAccess.Authorize(user, sDocUID, sRessourceServiceSecretKey))
                    throw new Exception("Fehler bei der Authentifizierung!");
                return webDocAccess;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns an instance that is not authorized. Every method that calls ThrowIfNotAuthorized
        /// throws NOT_AUTHORIZED on it until Authorize succeeds.
        /// </summary>
        public static WebDocAccess GetArcWebDocAccess()
        {
            return new WebDocAccess(new ArcPageUnionAccessor(null));
        }
        #endregion

        #region Annotation

        public string CreateAnnotation(int selectedPageIndex, AnnotationDescriptor[] items)
        {
            // Read and write rights are checked before the page is selected and the work is
            // delegated.
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(selectedPageIndex);
            return this.CreateAnnotation(this._pageUnionAccessor, items);
        }
        public string CreateAnnotation(string pageUID, AnnotationDescriptor[] items)
        {
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            return this.CreateAnnotation(this._pageUnionAccessor, items);
        }
        /// <summary>
        /// Creates the layers, then converts them to client layers and to JSON. Every exception,
        /// including NOT_AUTHORIZED from CreateServerAnnotation, is swallowed and gives an empty
        /// string.
        /// </summary>
        public string CreateAnnotation(DocPageUnionAccessor pageUnionAccessor, AnnotationDescriptor[] items)
        {
            try
            {
                Layer[] layers = this.CreateServerAnnotation(pageUnionAccessor, items);
                ClientLayer[] result = UAAnnoJSONConverter.ConvertToClientLayers(layers);
                return UAAnnoJSONConverter.ConvertToJSON(result);
            }
            catch { }
            return "";
        }
        public string CreateHighlightAnnotations(string pageUID, HighlightItem[] items)
        {
            // Read and write rights are checked before the page is selected.
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            return this.CreateHighlightAnnotations(this._pageUnionAccessor, items);
        }
        /// <summary>
        /// Turns each highlight area into a highlite descriptor with percentMetric set, so its
        /// coordinates count in thousandths of the page image size. Any failure gives an empty
        /// string.
        /// </summary>
        public string CreateHighlightAnnotations(DocPageUnionAccessor pageUnionAccessor, HighlightItem[] items)
        {
            try
            {
                List<AnnotationDescriptor> layers = new List<AnnotationDescriptor>();
                foreach (var item in items)
                {
                    AnnotationDescriptor annoItem = new AnnotationDescriptor();
                    annoItem.posX = (int)item.Area.X;
                    annoItem.posY = (int)item.Area.Y;
                    annoItem.width = (int)item.Area.Width;
                    annoItem.height = (int)item.Area.Height;
                    annoItem.annoType = "highlite";
                    annoItem.percentMetric = true;
                    layers.Add(annoItem);
                }
                Layer[] serverlayers = this.CreateServerAnnotation(pageUnionAccessor, layers.ToArray());
                // CreateServerAnnotation adds one layer per descriptor, in order, so
                // serverlayers[i] belongs to items[i] and takes its colour. If a layer is not a
                // HighlightLayer the cast throws, and the catch returns an empty string.
                for (int i = 0; i < serverlayers.Length; i++)
                {
                    HighlightLayer highLayer = (HighlightLayer)serverlayers[i];
                    highLayer.VisibleLayer = true;
                    highLayer.HighlightColor = items[i].Color.ToColor();
                    highLayer.DesignMode = false;
                    highLayer.VisibleAutor = false;
                }

                ClientLayer[] result = UAAnnoJSONConverter.ConvertToClientLayers(serverlayers, null,null, "WAWI_HIGHLIGHT");
                return UAAnnoJSONConverter.ConvertToJSON(result);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Creates annotation layers in memory without saving them. It loads the user, opens any
        /// existing annotation file of the selected page into a UAAnnoManagement, and builds one
        /// layer per descriptor.
        /// </summary>
        public Layer[] CreateServerAnnotation(DocPageUnionAccessor pageUnionAccessor, AnnotationDescriptor[] items)
        {
            this.ThrowIfNotAuthorized(true, true);
            try
            {
                CBaseSystemContext bsContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;
                UserInfo user = null;
                using (OdbcConnection conUD = new OdbcConnection(bsContext.ConContext.ConnStrUD))
                {
                    conUD.Open();
                    // An unknown user id or a lookup error aborts with an exception.
                    user = User.GetById(this._Kuerzel, conUD);
                    if (user == null || user.Error != null)
                        throw new Exception("Benutzerkürzel '" + this._Kuerzel + "' nicht vorhanden!");
                }

                UAAnnoManagement annoManagement = new UAAnnoManagement(user.CombinedUserString, false, CHelpers.CreateStampFileProvider(bsContext));

                CPage page = pageUnionAccessor.GetPage();
                FileInfo fiAnno = null;
                if (page?.AnnoFile != null)
                    fiAnno = page.AnnoFile.DirectAccess();
                // An existing annotation file that fails to load aborts the call; a page without
                // one starts empty.
                if (fiAnno != null && !annoManagement.Load(fiAnno.FullName))
                    throw new Exception("Fehler beim Laden der Notizdatei!");

                List<Layer> layers = new List<Layer>();
                Size? rasterDimensions = null;
                foreach (var item in items)
                {
                    Layer layer = null;
                    Rectangle r;
                    if (item.percentMetric)
                    {
                        // The image size is read once, on the first percent-based item, from the
                        // page's document file, and reused for the rest.
                        if (!rasterDimensions.HasValue)
                        {
                            rasterDimensions = GetImageDimensions(page.DocFile.DirectAccess().FullName);
                        }
                        r = this.RelToAbsoluteRect(new Rectangle((int)item.posX, (int)item.posY, (int)item.width, (int)item.height), rasterDimensions.Value.Width, rasterDimensions.Value.Height);
                    }
                    else
                    {
                        r = new Rectangle((int)item.posX, (int)item.posY, (int)item.width, (int)item.height);
                    }

                    int annoTypeInt;
                    // A numeric annoType between ANNENUM_RECT and ANNENUM_BOX is used directly as
                    // the enum value, and any other text is matched by name.
                    if (int.TryParse(item.annoType, out annoTypeInt)
                        && annoTypeInt >= (int)ANNENUM.ANNENUM_RECT
                        && annoTypeInt <= (int)ANNENUM.ANNENUM_BOX)
                    {
                        layer = annoManagement.CreateNewStdAnnotation((ANNENUM)annoTypeInt, r);
                    }
                    else
                    {
                        switch (item.annoType)
                        {
                            case "notiz":
                                layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_NOTIZ, r);
                                break;
                            case "highlite":
                                layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_HIGHLITE, r);
                                break;
                            case "textNote":
                                layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_TEXT_NOTE, r);
                                break;
                            case "userstemp":
                                layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_USTAMP, r);
                                break;
                            case "freedraw_pan":
                            case "freedraw":
                                layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_FREE_DRAW, r);
                                break;
                        }
                        // A CUSTOM_STAMP_ prefix makes a user stamp with the rest of the text as
                        // its argument, so CUSTOM_STAMP_X passes X.
                        if (item.annoType.StartsWith("CUSTOM_STAMP_"))
                            layer = annoManagement.CreateNewStdAnnotation(ANNENUM.ANNENUM_USTAMP, r, item.annoType.Substring("CUSTOM_STAMP_".Length));

                    }
                    // A type that matches nothing adds null, which keeps the layers aligned with
                    // the items by index.
                    layers.Add(layer);
                }
                return layers.ToArray();
            }
            catch { throw; }
        }

        private static Size GetImageDimensions(string sFile)
        {
            // The image is opened without validating its data, which is enough to read its width
            // and height.
            using (var stream = File.OpenRead(sFile))
            {
                using (var img = Image.FromStream(stream, false, false))
                {
                    return new Size(img.Width, img.Height);
                }
            }
        }

        /// <summary>
        /// Maps thousandths to pixels with truncation. For example, (250,100,500,200) on a
        /// 2000x3000 image gives x 500, y 300, width 1000, height 600.
        /// </summary>
        private Rectangle RelToAbsoluteRect(Rectangle rect, int width, int height)
        {
            int x = (int)(((double)rect.X / 1000) * width);
            int y = (int)(((double)rect.Y / 1000) * height);
            int w = (int)(((double)rect.Width / 1000) * width);
            int h = (int)(((double)rect.Height / 1000) * height);
            return new Rectangle(x, y, w, h);
        }

        public bool SaveAnnotations(int selectedPageIndex, string jsonAnnotations)
        {
            // Read and write rights are checked before the page is selected.
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(selectedPageIndex);
            return SaveAnnotations(_pageUnionAccessor, jsonAnnotations);
        }

        public string RenderAnnotationByPageUid(string pageUID, string jsonAnnotation)
        {
            // Needs read and write rights even though nothing is stored.
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            return RenderAnnotation(_pageUnionAccessor, jsonAnnotation);
        }

        /// <summary>
        /// Merges the client JSON into a fresh, empty annotation manager created for the user id
        /// and expects exactly one resulting layer, whose RASTER_LAYER item's Source is returned.
        /// Any other count, or any error, gives an empty string.
        /// </summary>
        private string RenderAnnotation(DocPageUnionAccessor pageUnionAccessor, string jsonAnnotation)
        {
            try
            {
                CBaseSystemContext bsContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

                using (OdbcConnection conUD = new OdbcConnection(bsContext.ConContext.ConnStrUD))
                {
                    conUD.Open();
                    UAAnnoManagement annoManagement = new UAAnnoManagement(this._Kuerzel, false, CHelpers.CreateStampFileProvider(bsContext));
                    UAAnnoJSONConverter.MergeClientAnnotations(UAAnnoJSONConverter.ConvertToClientLayers(jsonAnnotation), annoManagement);
                    ClientLayer[] result = UAAnnoJSONConverter.ConvertToClientLayers(annoManagement.Manager.Notes.ToArray());
                    if (result.Length == 1)
                    {
                        ClientRaster raster = (ClientRaster)result[0].Items["RASTER_LAYER"];
                        return raster.Source;
                    }
                    else
                        throw new Exception("Fehler beim Konvertieren der Annotation!");
                }
            }
            catch { }
            return "";

        }


        public bool SaveAnnotations(string pageUID, string jsonAnnotations)
        {
            // Read and write rights are checked before the page is selected.
            this.ThrowIfNotAuthorized(true, true);
            this._pageUnionAccessor.SetDocPageAccess(pageUID);
            return SaveAnnotations(_pageUnionAccessor, jsonAnnotations);
        }

        /// <summary>
        /// Writes client annotations back into the page's annotation file. The stored annotations
        /// are loaded, the client layers merged in, and the result saved to a temp file. Errors are
        /// not caught here and reach the caller.
        /// </summary>
        private bool SaveAnnotations(DocPageUnionAccessor pageUnionAccessor, string jsonAnnotations)
        {
            CBaseSystemContext bsContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            UserInfo user = null;
            using (OdbcConnection conUD = new OdbcConnection(bsContext.ConContext.ConnStrUD))
            {
                conUD.Open();
                user = User.GetById(this._Kuerzel, conUD);
                if (user == null || user.Error != null)
                    throw new Exception("Benutzerkürzel '" + this._Kuerzel + "' nicht vorhanden!");


                CPage page = pageUnionAccessor.GetPage();
                // A page the accessor cannot return yields false, with no file touched.
                if (page == null)
                    return false;
                UAAnnoManagement annoManagement = new UAAnnoManagement(user.CombinedUserString, false, CHelpers.CreateStampFileProvider(bsContext));

                // The stored annotations are loaded only when the annotation file record has a
                // SYS_ID.
                if (!string.IsNullOrEmpty(page?.AnnoFile?.Data?.SYS_ID))
                {
                    annoManagement.Load(page.AnnoFile.DirectAccess().FullName);
                }
                UAAnnoJSONConverter.MergeClientAnnotations(UAAnnoJSONConverter.ConvertToClientLayers(jsonAnnotations), annoManagement);
                string sTmpFileDir = CreateTmpFolder();
                try
                {
                    var annoFilePath = Path.Combine(sTmpFileDir, Guid.NewGuid().ToString("N") + ".ann");
                    FileInfo annoFile = annoManagement.Save(annoFilePath);

                    // With no notes left, the stored annotation file item is removed. Otherwise
                    // the item is added, or its binary updated when it exists.
                    if (annoManagement.Manager.Notes.Count == 0)
                    {
                        if (page.AnnoFile != null)
                            page.DeleteFileItem(DOK_ART.DOK_ANNO, conUD);
                    }
                    else
                    {
                        if (page.AnnoFile == null)
                            page.AddFileItem(annoFile, DOK_ART.DOK_ANNO, this._Kuerzel);
                        else
                            page.UpdateFileItemBinary(annoFile, DOK_ART.DOK_ANNO, this._Kuerzel, conUD);
                    }
                    return true;
                }
                finally
                {
                    // The temp .ann file is removed after it has been stored; errors from this
                    // delete are not swallowed.
                    Directory.Delete(sTmpFileDir, true);
                }
            }
        }
        #endregion
    }
}
