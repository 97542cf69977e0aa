/*
 * Gives page-level access to stored documents through two accessors that both derive from
 * DocPageUnionAccessor. The ARC accessor maps a document to its file set through a search table.
 * It then has a native routine write the page files into caller-given directories, and builds page
 * unions from SYS_DOKUMENTE rows or from an Index.dat listing. The CAP accessor reads pages from
 * SYS_DMS_PAGES through CPage. Both expect AuthorizeDocAccess to run first, because it stores the
 * document ID and user short name that the later page, count, index and printer calls read;
 * SetDocPageAccess then picks the page. CustomStampInfo lists the user's stamp files as key-label
 * pairs.
 */
using common_cs;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Threading;
using UAManagement;
using UAManagement.Context;
using Uniarchiv;
using Uniarchiv.Common;
using Uniarchiv.UACommonUD;
using UAManagement.Helpers;
using System.Runtime.InteropServices;
using Uniarchiv.UACommonUD.UADocPrinter;
using Uniarchiv.Context;
using System.Net.Http;
using System.IO.Compression;
using System.Web;
using UAWebCommon.Helpers;

namespace UAWebCommon.DocAccess
{
    /// <summary>
    /// Result of GetAnnoAccessRights; the accessors here fill only Mode, leaving CanEditFrom at
    /// DateTime's default and OwnerKuerzel null.
    /// </summary>
    public class AnnoAccessRights
    {
        public AccessMode Mode { get; set; }

        public DateTime CanEditFrom { get; set; }

        public string OwnerKuerzel;
    }

    public class CustomStampInfo
    {
        public string key;
        public string label;

        /// <summary>
        /// Builds one entry per stamp file returned by the stamp provider of the global base system
        /// context. The label is the file name without extension, and the key puts CUSTOM_STAMP_ in
        /// front of it, so a file seal.png gives key CUSTOM_STAMP_seal and label seal. Any
        /// exception while getting or reading the stamp list yields an empty array instead.
        /// </summary>
        public static CustomStampInfo[] GetCustomStampInfos()
        {
            try
            {
                var stamps = common_cs.CHelpers.CreateStampFileProvider(Helpers.GlobalSettings.GetGlobalSettings().BaseSystemContext).GetUserStamps();
                var collection = new List<CustomStampInfo>();
                foreach (var stamp in stamps.Result)
                {
                    var label = System.IO.Path.GetFileNameWithoutExtension(stamp);
                    var info = new CustomStampInfo();
                    info.key = "CUSTOM_STAMP_" + label;
                    info.label = label;
                    collection.Add(info);
                }
                return collection.ToArray();
            }
            catch
            {
                return new CustomStampInfo[0];
            }
        }
    }


    /// <summary>
    /// Zugriff auf die Dokumentenseiten eines ARC-Dokuments
    /// </summary>
    public class ArcPageUnionAccessor : DocPageUnionAccessor
    {
        /// <summary>
        /// Static lock shared by every ArcPageUnionAccessor instance, so only one native page fetch
        /// runs at a time in the process.
        /// </summary>
        private static object SEG_ACCESS = new object();

        /// <summary>
        /// File-set ID set by AuthorizeDocAccess; while it is null or empty, GetPageUnions returns
        /// DOC_NOT_EXIST.
        /// </summary>
        private string _DocHeftUID;
        /// <summary>
        /// Requested page number; 0 asks GetPageUnions for all pages, and -1 is the value until
        /// SetDocPageAccess is called.
        /// </summary>
        private int _PageIndex = -1;
        private string _Kuerzel;
        /// <summary>
        /// Connection string used by every ODBC connection this accessor opens.
        /// </summary>
        private string _sConn;

        /// <summary>
        /// Native entry point called with the file-set ID, the page index and the five target
        /// directories; GetPageUnions treats a return value of 0 as success and afterwards reads
        /// files from those directories.
        /// </summary>
        [DllImport("commonKNE.dll")]
        static extern int v0HoleDokSilent(string szUID, int nSeite, string szDokPath, string szTxtPath, string szThmbPath, string szAnnoPath, string szIdxPath, int bSilence);

        /// <summary>
        /// Without a connection string, the ConnStrUD of a freshly initialised CConnectionContext
        /// is used.
        /// </summary>
        public ArcPageUnionAccessor(string sConn = null)
        {
            if (sConn == null)
            {
                CConnectionContext con = new CConnectionContext();
                con.Init(null, null);
                _sConn = con.ConnStrUD;
            }
            else
                _sConn = sConn;
        }

        /// <summary>
        /// Works in three steps: it reads the lowest VERSION and highest SEITE of the file set,
        /// runs the native fetch, and then lists the fetched files. Version-1 file sets are listed
        /// from SYS_DOKUMENTE rows, one union per page. Other versions are listed from the lines of
        /// Index.dat in the thumbnail directory, probing each directory for files named after each
        /// line. A null or empty directory argument leaves that file type out of the row query.
        /// </summary>
        public ReadDocPageResult GetPageUnions(out PAGE_UNION_EXT[] pages, string sTmp, string sDocDir = null, string sVTDir = null, string sThmbDir = null, string sAnnoDir = null, string sIdxDir = null)
        {
            // Every early return leaves pages as this empty array, not null.
            pages = new PAGE_UNION_EXT[] { };

            if (string.IsNullOrEmpty(_DocHeftUID))
            {
                return ReadDocPageResult.DOC_NOT_EXIST;
            }

            using (OdbcConnection con = new OdbcConnection(_sConn))
            {
                con.Open();
                string sel = "select min(VERSION) as VERSION, max(SEITE) as P_COUNT from SYS_DOKUMENTE where HEFT_ID = ?";
                OdbcCommand odbccmd = new OdbcCommand(sel, con);
                odbccmd.Parameters.AddWithValue("", _DocHeftUID);
                int nVersion = -1;
                int nPcount = 0;

                using (OdbcDataReader versionReader = odbccmd.ExecuteReader())
                {
                    if (!versionReader.Read())
                        return ReadDocPageResult.DB_ERROR;
                    nVersion = CDbFunctions.ConvertDBValueSafe<int>(versionReader["VERSION"], -1);
                    nPcount = CDbFunctions.ConvertDBValueSafe<int>(versionReader["P_COUNT"], -1);
                }

                // min over no rows is NULL, which the conversion above turns into -1, so a file
                // set without rows ends here.
                if (nVersion == -1)
                    return ReadDocPageResult.DOC_NOT_EXIST;

                // For versions other than 1, the native call gets the temporary directory as its
                // index directory, and type 2 is then left out of the row query.
                if (nVersion != 1)
                    sIdxDir = sTmp;

                // Only a page beyond the highest SEITE is rejected here; 0 and negative indexes
                // pass and add no SEITE filter below.
                if (_PageIndex > nPcount)
                    return ReadDocPageResult.PAGE_NOT_EXIST;

                try
                {
                    // The native fetch runs on its own thread with a 4 MB stack (1024 * 4096 =
                    // 4,194,304 bytes). Join keeps the lock until the files have been written, so
                    // the reads below see them. A fetch that throws, or returns a code other than 0,
                    // gives SEG_ACCESS_ERROR.
                    lock (SEG_ACCESS)
                    {
                        Exception fetchException = null;
                        int nFetchResult = 0;
                        var fetchThread = new Thread(() =>
                        {
                            try
                            {
                                nFetchResult = v0HoleDokSilent(_DocHeftUID, _PageIndex, sDocDir, sVTDir, sThmbDir, sAnnoDir, sIdxDir, 1);
                            }
                            catch (Exception ex)
                            {
                                fetchException = ex;
                            }
                        }, 1024 * 4096);
                        fetchThread.Start();
                        fetchThread.Join();
                        if (fetchException != null || nFetchResult != 0)
                            return ReadDocPageResult.SEG_ACCESS_ERROR;
                    }
                }
                catch (Exception)
                {
                    return ReadDocPageResult.SEG_ACCESS_ERROR;
                }

                sel = "SELECT SEITE,ART, MD5, DATEINAME, VERSION FROM SYS_DOKUMENTE WHERE HEFT_ID = ?";
                // A positive page index narrows the rows to that page; otherwise the rows of all
                // pages of the file set are read.
                if (_PageIndex > 0)
                    sel += $" AND SEITE = {_PageIndex}";

                // Collects the ART codes of the requested file types as a comma-separated list: 0
                // document, 1 full text, 2 index data (version 1 only), 3 thumbnail, 4 annotation.
                // With only the document and thumbnail directories given, the filter becomes ART
                // in (0,3).
                string genTypes = "";
                if (!string.IsNullOrEmpty(sDocDir))
                    genTypes += "0";
                if (!string.IsNullOrEmpty(sVTDir))
                    genTypes += $"{(genTypes != "" ? "," : "")}1";
                if (nVersion == 1 && !string.IsNullOrEmpty(sIdxDir))
                    genTypes += $"{(genTypes != "" ? "," : "")}2";
                if (!string.IsNullOrEmpty(sThmbDir))
                    genTypes += $"{(genTypes != "" ? "," : "")}3";
                if (!string.IsNullOrEmpty(sAnnoDir))
                    genTypes += $"{(genTypes != "" ? "," : "")}4";
                sel += $" AND ART in ({genTypes}) ORDER BY SEITE ASC";

                odbccmd = new OdbcCommand(sel, con);
                odbccmd.Parameters.AddWithValue("", _DocHeftUID);
                var reader = odbccmd.ExecuteReader();
                var pageList = new List<PAGE_UNION_EXT>();
                // Without a matching row the result is PAGE_ITEM_NOT_EXIST, with pages left empty,
                // for either version.
                if (reader.Read())
                {
                    if (nVersion == 1)
                    {
                        // Page number of the union being filled. Rows arrive sorted by SEITE, so
                        // each row lands in the union of its page; when a single page is
                        // requested, every row goes into this one union.
                        int nPageAdd = 1;
                        PAGE_UNION_EXT page_union = new PAGE_UNION_EXT();
                        do
                        {
                            var nSeite = Convert.ToInt16(reader["SEITE"].ToString());
                            // When all pages are requested, a row whose SEITE is past the current
                            // page closes the current union and starts the next one, with an empty
                            // union for each page between that has no rows. Rows 1,1,2,2 therefore
                            // give two unions, rows 1,3 three.
                            while (_PageIndex == 0 && nPageAdd < nSeite && nPageAdd >= 0)
                            {
                                nPageAdd++;
                                pageList.Add(page_union);
                                page_union = new PAGE_UNION_EXT();
                            }

                            string strHash = reader["MD5"].ToString();
                            string strName = reader["DATEINAME"].ToString();
                            int nArt = Convert.ToInt16(reader["ART"].ToString());

                            // ART picks which of the five file slots gets the row's hash and name.
                            // The path joins the matching directory and the name with a backslash,
                            // so directory C:\t and name p1.xml give C:\t\p1.xml. Rows with any
                            // other ART value are ignored.
                            switch (nArt)
                            {
                                case 0: //P_XML
                                    page_union.page.fDocFile.strHash = strHash;
                                    page_union.page.fDocFile.strName = strName;
                                    page_union.page.fDocFile.strPath = sDocDir + "\\" + strName;
                                    break;
                                case 1: //P_VT
                                    page_union.page.fFullTextFile.strHash = strHash;
                                    page_union.page.fFullTextFile.strName = strName;
                                    page_union.page.fFullTextFile.strPath = sVTDir + "\\" + strName;
                                    break;
                                case 2: //P_RDATA
                                    page_union.page.fRDataFile.strHash = strHash;
                                    page_union.page.fRDataFile.strName = strName;
                                    page_union.page.fRDataFile.strPath = sIdxDir + "\\" + strName;
                                    break;
                                case 3: //P_THUMB
                                    page_union.page.fThumbFile.strHash = strHash;
                                    page_union.page.fThumbFile.strName = strName;
                                    page_union.page.fThumbFile.strPath = sThmbDir + "\\" + strName;
                                    break;
                                case 4: //P_ANNO
                                    page_union.page.fAnnoFile.strHash = strHash;
                                    page_union.page.fAnnoFile.strName = strName;
                                    page_union.page.fAnnoFile.strPath = sAnnoDir + "\\" + strName;
                                    break;
                            }
                        } while (reader.Read());
                        reader.Close();

                        con.Close();

                        // The union still being filled when the rows run out is appended here;
                        // without this the last page would be missing.
                        pageList.Add(page_union);
                    }
                    else
                    {
                        // In this branch the rows only confirm that matching entries exist; the
                        // page list itself is built from Index.dat.
                        reader.Close();
                        con.Close();

                        // Index.dat is read with Encoding.Default, one page file name per line;
                        // the order of the lines gives the page numbers.
                        using (System.IO.StreamReader idxFile = new System.IO.StreamReader(System.IO.File.OpenRead(sThmbDir + @"\Index.dat"), Encoding.Default))
                        {
                            string strFileName;
                            string strFile;
                            string strPng;

                            int nPageCount = 0;
                            while ((strPng = idxFile.ReadLine()) != null)
                            {
                                if (_PageIndex == 0 || _PageIndex == ++nPageCount)
                                {
                                    var page = new PAGE_UNION_EXT();

                                    strFileName = strPng;

                                    strFile = sDocDir + @"\" + strFileName;

                                    // Each slot is filled only when its file exists. The document
                                    // file keeps the listed name, while full text, thumbnail and
                                    // annotation use the same base name with .txt, .bmp and .ann.
                                    // This branch sets no hashes.
                                    if (System.IO.File.Exists(strFile))
                                    {
                                        page.page.fDocFile.strName = strFileName;
                                        page.page.fDocFile.strPath = strFile;
                                    }

                                    strFileName = System.IO.Path.GetFileNameWithoutExtension(strPng) + ".txt";
                                    strFile = sVTDir + @"\" + strFileName;

                                    if (System.IO.File.Exists(strFile))
                                    {
                                        page.page.fFullTextFile.strName = strFileName;
                                        page.page.fFullTextFile.strPath = strFile;
                                    }

                                    // This branch has no index-data file, so that slot is set to
                                    // null.
                                    page.page.fRDataFile.strName = null;
                                    page.page.fRDataFile.strPath = null;

                                    strFileName = System.IO.Path.GetFileNameWithoutExtension(strPng) + ".bmp";
                                    strFile = sThmbDir + @"\" + strFileName;

                                    if (System.IO.File.Exists(strFile))
                                    {
                                        page.page.fThumbFile.strName = strFileName;
                                        page.page.fThumbFile.strPath = strFile;
                                    }

                                    strFileName = System.IO.Path.GetFileNameWithoutExtension(strPng) + ".ann";
                                    strFile = sAnnoDir + @"\" + strFileName;

                                    if (System.IO.File.Exists(strFile))
                                    {
                                        page.page.fAnnoFile.strName = strFileName;
                                        page.page.fAnnoFile.strPath = strFile;
                                    }

                                    pageList.Add(page);
                                }
                            }
                        }

                        reader.Close();
                    }
                }
                else
                    return ReadDocPageResult.PAGE_ITEM_NOT_EXIST;

                pages = pageList.ToArray();
            }
            return ReadDocPageResult.OK;
        }

        /// <summary>
        /// ARC pages are addressed only by number, so this overload throws NotSupportedException
        /// unconditionally.
        /// </summary>
        public bool SetDocPageAccess(string pageUID)
        {
            throw new NotSupportedException("Archivsystem unterstützt keine Adressierung der Dokumentenseiten mittels GUID. " +
                "Verwenden stattdessen die Methode SetDocPageAccess(string sKuerzel, string docUID, int pageNumber)!");
        }

        /// <summary>
        /// Stores the number without checking it; GetPageUnions later compares it with the highest
        /// SEITE.
        /// </summary>
        public bool SetDocPageAccess(int pageNumber)
        {
            _PageIndex = pageNumber;
            return true;
        }

        /// <summary>
        /// The short name must be non-empty and contain only letters, digits or underscores,
        /// because it is built into the table name &lt;kuerzel&gt;_ORDNER; any other name returns
        /// false. The document ID is then looked up in SYS_SUCHTAB joined to that table to find its
        /// file-set ID. If none is found, the workflow manager decides whether the user may
        /// research the document, and on success the document ID itself becomes the file-set ID.
        /// </summary>
        public bool AuthorizeDocAccess(string sKuerzel, string docUID)
        {
            if (string.IsNullOrEmpty(sKuerzel) || !sKuerzel.All(c => char.IsLetterOrDigit(c) || c == '_'))
                return false;

            string uid = null;
            var settings = Helpers.GlobalSettings.GetGlobalSettings();
            using (OdbcConnection con = new OdbcConnection(_sConn))
            {
                con.Open();
                using (OdbcCommand cmd = new OdbcCommand($"select UID_HEFT as SST_HEFT_UID from SYS_SUCHTAB inner join {sKuerzel}_ORDNER on ({sKuerzel}_ORDNER.ARO = SYS_SUCHTAB.ARO) where UID_THIS = ?", con))
                {
                    cmd.Parameters.AddWithValue("", docUID);
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                            uid = reader["SST_HEFT_UID"].ToString();
                    }
                }

                // Cleared before the fallback check, so a failed check leaves no earlier file set
                // selected.
                _DocHeftUID = null;
                if (string.IsNullOrEmpty(uid))
                {
                    // Prüfung auf Arc Unterlage; hat der Benutzer diese Unterlage überhaupt in seiner Rechercheliste
                    bool hasUnterlagenAccess = false;
                    var workflowMgr = new Uniarchiv.WorkflowManagerBase(settings.BaseSystemContext);
                    if (workflowMgr.HasWorkflowArchivRechercheAccess(sKuerzel, docUID, con))
                    {
                        hasUnterlagenAccess = true;
                    }
                    else
                        return false;
                    uid = docUID;
                }
            }

            _DocHeftUID = uid;
            _Kuerzel = sKuerzel;
            return true;
        }

        /// <summary>
        /// Returns true when at least one SYS_DMS_JOBS row with SERVERTYP 4 and WfModul 0, 1 or 2
        /// belongs to a client the user holds rights to in the current FIBU. The user must reach
        /// that row directly, through an invited group, or as a deputy whose deputy period contains
        /// the database time. A query error gives false.
        /// </summary>
        private bool Check4AccessStellvertreterMandantRights(string UserKuerzel, OdbcConnection con)
        {
            var settings = Helpers.GlobalSettings.GetGlobalSettings();
            OdbcCommand command = null;

            DateTime? dbTime = CDbFunctions.GetDBTime(settings.BaseSystemContext.ConContext.DbType, con);

            command = new OdbcCommand("", con);
            command.CommandText = $@"SELECT  distinct  SYS_DMS_JOBS.ID, SYS_DMS_JOBS.MandNr, SYS_DMS_JOBS.Kanzlei, SYS_DMS_JOBS.BetriebNr,
SYS_DMS_JOBS.FolderID, SYS_DMS_JOBS.CompanyId, SYS_DMS_JOBS.WfModul, SYS_DMS_JOBS.ZielARO, SYS_DMS_JOBS.Status,
Info, SYS_DMS_JOBS.UserId, SYS_DMS_JOBS.An, SYS_DMS_JOBS.EmpfaengerArt, SYS_DMS_JOBS.Erstellt, SYS_DMS_JOBS.Betreff, 
SYS_DMS_JOBS.SECURITYTOKEN,SYS_DMS_JOBS.NEXTWORKFLOW, SYS_DMS_JOBS.SERVERTYP, SYS_DMS_JOBS.WFCOMPLETEDSTATUS, SYS_DMS_JOBS.WF_ID, SYS_DMS_JOBS.SOURCEMODUL,
SYS_DMS_JOBS.SERVER_ID


FROM SYS_DMS_JOBS 

INNER JOIN MANDANTENRECHTE 
ON (SYS_DMS_JOBS.MandNr = MANDANTENRECHTE.MANDANT and SYS_DMS_JOBS.KANZLEI=MANDANTENRECHTE.KANZLEI)  and (MANDANTENRECHTE.FIBU=? and MANDANTENRECHTE.KUERZEL =?)

left JOIN SYS_BENUTZER_STELLVERTRETER as STELLVERTRETER_BENUTZER
ON (STELLVERTRETER_BENUTZER.KUERZEL = SYS_DMS_JOBS.An )

left join GRPBEN as STELLVERTRETER_GRUPPE
on (STELLVERTRETER_GRUPPE.GRPNAME=STELLVERTRETER_BENUTZER.NAME)

left join GRPBEN as GRUPPE_DIREKT
on (GRUPPE_DIREKT.GRPNAME=SYS_DMS_JOBS.An) 

left join SYS_BENUTZER_STELLVERTRETER as GRUPPE_DIREKT_STELLVERTRETER
ON (GRUPPE_DIREKT_STELLVERTRETER.KUERZEL = GRUPPE_DIREKT.BENKUERZEL)

left join GRPBEN as GRUPPE_DIREKT_STELLVERTRETER_GRUPPE
on (GRUPPE_DIREKT_STELLVERTRETER_GRUPPE.GRPNAME=GRUPPE_DIREKT_STELLVERTRETER.NAME)




where  MANDANTENRECHTE.KUERZEL =? and (SYS_DMS_JOBS.WfModul=0 or SYS_DMS_JOBS.WfModul=1  or SYS_DMS_JOBS.WfModul=2)  and SYS_DMS_JOBS.SERVERTYP=4
and 
(
-- Fall 1 : Benutzer direkt eingeladen --
SYS_DMS_JOBS.An=?
-- Fall 1 ENDE
or 
-- Fall 2 : Benutzer ist direkt in der eingeladenen Gruppe --
GRUPPE_DIREKT.BENKUERZEL=?
-- Fall 2 ENDE
or  
-- Fall Vertretung von Benutzern
(
(
-- Fall 3 : Eingeladen durch Benutzerstellvertretung 
STELLVERTRETER_BENUTZER.NAME=?
-- Fall 3 ENDE
or
-- Fall 4 : Eingeladen durch Gruppenvertretung 
STELLVERTRETER_GRUPPE.BENKUERZEL=?
-- Fall 4 ENDE
)
-- Fall 3 oder 4 ENDE
and
-- Stellvertreterzeitraum für Fall 3 oder 4
(STELLVERTRETER_BENUTZER.BEGINDATE <= ? and STELLVERTRETER_BENUTZER.ENDDATE >= ?)
-- Stellvertreterzeitraum für Fall 3 oder 4 ENDE
)
or
-- Fall 5 Vertretung von Benutzern der Zielgruppe
(
(
      GRUPPE_DIREKT_STELLVERTRETER.NAME=?
      or
      GRUPPE_DIREKT_STELLVERTRETER_GRUPPE.BENKUERZEL=?
      
    )  
      and 
      -- Stellvertreterzeitraum für Fall 5
      (GRUPPE_DIREKT_STELLVERTRETER.BEGINDATE <= ? and GRUPPE_DIREKT_STELLVERTRETER.ENDDATE >= ?)
)
-- Fall 5 ENDE
)";

            // The thirteen positional parameters follow the ? marks in order: FIBU; the short name
            // for the join, the WHERE clause and cases 1 to 4; two database times for the case 3/4
            // period; the short name twice for case 5; and two times for its period.
            command.Parameters.AddWithValue("", (int)(settings.BaseSystemContext.ConContext.Fibu));
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", dbTime.Value);
            command.Parameters.AddWithValue("", dbTime.Value);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", UserKuerzel);
            command.Parameters.AddWithValue("", dbTime.Value);
            command.Parameters.AddWithValue("", dbTime.Value);
            try
            {
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    // The first row is enough; the loop returns on it.
                    while (reader.Read())
                    {

                        return true;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the highest SEITE of the file set, which is 0 when the set has no rows.
        /// </summary>
        public int GetAllDocPageCount()
        {
            int nPageCount = 0;
            using (OdbcConnection con = new OdbcConnection(_sConn))
            {
                con.Open();

                using (OdbcCommand command = new OdbcCommand("select max(SEITE) from SYS_DOKUMENTE where HEFT_ID=?", con))
                {
                    command.Parameters.AddWithValue("", _DocHeftUID);
                    nPageCount = CDbFunctions.ConvertDBValueSafe<int>(command.ExecuteScalar(), 0);
                }
            }
            return nPageCount;
        }

        public Uniarchiv.UACommonUD.CPage GetPage()
        {
            return null;
        }

        public string GetSelectedDocPageUID()
        {
            return "";
        }

        /// <summary>
        /// Returns the number set by SetDocPageAccess, or -1 before that.
        /// </summary>
        public int GetSelectedDocPageIndex()
        {
            return _PageIndex;
        }

        /// <summary>
        /// Builds a fresh user context for the authorized short name under the TRUST license model
        /// and returns a PDF printer for the ARC module that writes to the given file name.
        /// </summary>
        public CPdfPrinter GetPdfPrinter(string sPdfFileName)
        {
            CSystemContext sysCon = new CSystemContext();
            CUserContext userCon = new CUserContext();

            userCon.Build(sysCon, "TRIAL_CODE_PLACEHOLDER", _Kuerzel, "", LicenseModel.TRUST);
            return new CPdfPrinter(sPdfFileName, userCon, PrintingModus.TRUST, UniarchModul.ARC);
        }

        public UADocIndex GetDocIndex()
        {
            // Opens its own connection and reads the index for the file set and user through
            // Archive.GetIdx.
            using (OdbcConnection odbcCon = new OdbcConnection(_sConn))
            {
                odbcCon.Open();

                return Archive.GetIdx(_DocHeftUID, _Kuerzel, odbcCon);
            }
        }


        /// <summary>
        /// Holt den Lesezugriff auf die Annotationen, aktuell wird immer READ_ONLY zurückgegeben
        /// </summary>
        /// <returns></returns>
        public AnnoAccessRights GetAnnoAccessRights()
        {
            return new AnnoAccessRights()
            {
                Mode = AccessMode.READONLY
            };
        }

    }

    /// <summary>
    /// Zugriff auf die Dokumentenseiten eines CAP-Dokuments
    /// </summary>
    public class CapPageUnionAccessor : DocPageUnionAccessor
    {

        /// <summary>
        /// Document ID stored by a successful AuthorizeDocAccess; the page queries filter
        /// SYS_DMS_PAGES by it.
        /// </summary>
        protected string _sDocUID;
        /// <summary>
        /// SYS_ID of the selected page. While it is empty, GetPageUnions returns no pages and
        /// GetPage returns null.
        /// </summary>
        protected string _sPageUID = "";
        protected string _sKuerzel;
        /// <summary>
        /// Its ConContext.ConnStrUD is the connection string for every instance query in this
        /// class.
        /// </summary>
        protected CBaseSystemContext _BaseSystemContext;


        public CapPageUnionAccessor(CBaseSystemContext baseSystemContext)
        {
            _BaseSystemContext = baseSystemContext;
        }

        /// <summary>
        /// Succeeds only when exactly one row links the document through SYS_DMS_HEFT and
        /// SYS_MAPPEN to a SYS_STAPEL whose USER_ID is the short name. On failure, the previously
        /// stored document and user stay unchanged.
        /// </summary>
        public virtual bool AuthorizeDocAccess(string sKuerzel, string docUID)
        {
            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();

                using (OdbcCommand cmd = new OdbcCommand("select count(*) from SYS_STAPEL inner join SYS_MAPPEN on (SYS_STAPEL.ID=SYS_MAPPEN.STAPEL_ID) inner join SYS_DMS_HEFT on (SYS_MAPPEN.ID=SYS_DMS_HEFT.MAPPEN_ID) where SYS_STAPEL.USER_ID = ? and SYS_DMS_HEFT.ID = ?", con))
                {
                    cmd.Parameters.AddWithValue("", sKuerzel);
                    cmd.Parameters.AddWithValue("", docUID);
                    if (CDbFunctions.ConvertDBValueSafe<int>(cmd.ExecuteScalar(), 0) == 1)
                    {
                        _sDocUID = docUID;
                        _sKuerzel = sKuerzel;

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the HEFT_ID of the page with that SYS_ID, or an empty string when no page
        /// matches or its HEFT_ID is empty; it needs no authorized instance.
        /// </summary>
        public static string GetDocUidByPageUid(string pageUID, string sConn)
        {
            string sDocUID;
            using (OdbcConnection con = new OdbcConnection(sConn))
            {
                con.Open();

                using (OdbcCommand cmd = new OdbcCommand("select  HEFT_ID from SYS_DMS_PAGES where SYS_DMS_PAGES.SYS_ID=?", con))
                {
                    cmd.Parameters.AddWithValue("", pageUID);
                    var result = cmd.ExecuteScalar();
                    if (result == null || string.IsNullOrEmpty(result.ToString()))
                    {
                        return "";
                    }

                    sDocUID = result.ToString();
                }
            }
            return sDocUID;
        }

        /// <summary>
        /// Yields at most one union: the selected page loaded through CPage and converted with the
        /// directories in the order document, thumbnail, annotation, full text, together with its
        /// POS and SYS_ID. With no page selected, the result is OK with an empty array.
        /// </summary>
        public ReadDocPageResult GetPageUnions(out PAGE_UNION_EXT[] pages, string sTmp, string sDocDir = null, string sVTDir = null, string sThmbDir = null, string sAnnoDir = null, string sIdxDir = null)
        {
            // pages stays null only on the DOC_NOT_EXIST return.
            pages = null;

            if (string.IsNullOrEmpty(_sDocUID))
            {
                return ReadDocPageResult.DOC_NOT_EXIST;
            }

            List<PAGE_UNION_EXT> pageList = new List<PAGE_UNION_EXT>();

            if (!string.IsNullOrEmpty(_sPageUID))
            {
                var actPage = Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, _sPageUID);
                var page_union = actPage.GetAsPage_Union(sDocDir, sThmbDir, sAnnoDir, sVTDir);

                PAGE_UNION_EXT page_union_ext = new PAGE_UNION_EXT();
                page_union_ext.page = page_union;
                page_union_ext.POS = actPage.Data.POS;
                page_union_ext.UID = actPage.Data.SYS_ID;

                pageList.Add(page_union_ext);
            }

            pages = pageList.ToArray();

            return ReadDocPageResult.OK;
        }


        /// <summary>
        /// Clears the selection first, then keeps the page only if it belongs to the authorized
        /// document, so a page of another document leaves nothing selected. The return value is
        /// true either way; GetSelectedDocPageUID shows whether a page was found.
        /// </summary>
        public bool SetDocPageAccess(string pageUID)
        {
            _sPageUID = "";
            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();
                OdbcCommand command = new OdbcCommand("SELECT SYS_ID, POS FROM SYS_DMS_PAGES WHERE HEFT_ID = ? AND SYS_ID = ?", con);
                command.Parameters.AddWithValue("", _sDocUID);
                command.Parameters.AddWithValue("", pageUID);
                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    _sPageUID = reader["SYS_ID"].ToString();
                }
            }
            return true;
        }

        /// <summary>
        /// Selects the page whose POS equals pageNumber within the authorized document; with no
        /// match the selection stays empty, yet true is still returned.
        /// </summary>
        public bool SetDocPageAccess(int pageNumber)
        {
            _sPageUID = "";

            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();
                OdbcCommand command = new OdbcCommand("SELECT SYS_ID, POS FROM SYS_DMS_PAGES WHERE HEFT_ID = ?" + $" AND POS = {pageNumber}", con);
                command.Parameters.AddWithValue("", _sDocUID);
                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    _sPageUID = reader["SYS_ID"].ToString();
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the SYS_DMS_PAGES rows of the document, whereas the ARC accessor takes the
        /// highest page number.
        /// </summary>
        public int GetAllDocPageCount()
        {
            int nPageCount = 0;
            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            {
                con.Open();

                using (OdbcCommand command = new OdbcCommand("select count(*) from SYS_DMS_PAGES where HEFT_ID=?", con))
                {
                    command.Parameters.AddWithValue("", _sDocUID);
                    nPageCount = CDbFunctions.ConvertDBValueSafe<int>(command.ExecuteScalar(), 0);
                }
            }
            return nPageCount; 
        }

        public Uniarchiv.UACommonUD.CPage GetPage()
        {
            // Loads a fresh CPage for the selected page; returns null when no document is
            // authorized or no page is selected.
            if (string.IsNullOrEmpty(_sDocUID) || string.IsNullOrEmpty(_sPageUID))
            {
                return null;
            }

            return Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, _sPageUID);
        }

        public string GetSelectedDocPageUID()
        {
            return _sPageUID;
        }

        public int GetSelectedDocPageIndex()
        {
            // nicht unterstützt
            return -1;
        }

        /// <summary>
        /// Same as the ARC version, but with the CAP module and the short name stored by
        /// AuthorizeDocAccess.
        /// </summary>
        public CPdfPrinter GetPdfPrinter(string sPdfFileName)
        {
            CSystemContext sysCon = new CSystemContext();
            CUserContext userCon = new CUserContext();

            userCon.Build(sysCon, "TRIAL_CODE_PLACEHOLDER", _sKuerzel, "", LicenseModel.TRUST);
            return new CPdfPrinter(sPdfFileName, userCon, PrintingModus.TRUST, UniarchModul.CAP);
        }

        public UADocIndex GetDocIndex()
        {
            // Fills a new UADocIndex from the document's CAP index collection.
            UADocIndex idx = new UADocIndex();

            UADocIndex.SetUADocIndexByCapIndexCollection(_BaseSystemContext, _sDocUID, idx);
            return idx;
        }

        /// <summary>
        /// Holt den Lesezugriff auf die Annotationen, kann bei CAP von Archiv-Stand und anderen Parametern abhängig sein.
        /// </summary>
        /// <returns></returns>
        public virtual AnnoAccessRights GetAnnoAccessRights()
        {
            // This base version grants UNRESTRICTED with no checks; the method is virtual, so
            // derived accessors can return narrower rights.
            return new AnnoAccessRights()
            {
                Mode = AccessMode.UNRESTRICTED
            };
        }           
    }
}
