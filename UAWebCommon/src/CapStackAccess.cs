/*
 * Gives a web layer access to one capture stack in the document database: its folders
 * (SYS_MAPPEN), documents (SYS_DMS_HEFT) and pages (SYS_DMS_PAGES), together with their index and
 * booking rows. A caller builds an instance from a base system context and calls one of the
 * Authorize overloads. Most other methods then call ThrowIfNotAuthorized and open the instance's
 * own ODBC connection on demand; Dispose releases it. Positions are kept as running numbers per
 * parent: new rows go to MAX(POS)+1, deletes shift later rows down, and MoveNode opens and closes
 * gaps. Archiving, data extraction and analysis rebuild user, mandant and stack contexts, answer
 * at once with the requested ids, and do the work on a background thread. That thread holds a lock
 * shared by all instances and reports each id to an instance service over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UAManagement;
using UAManagement.BBS;
using UAManagement.Capture;
using UAManagement.Context;
using UAManagement.Fibu;
using UAManagement.Server;
using UAManagement.Stamp;
using UAManagement.StructManager;
using UAManagement.Wawi;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using UAWebCommon.Models.TreeNodes;
using Uniarchiv.Context;
using common_cs;
using Uniarchiv.UACommon;
using Uniarchiv.UACommon.ExtendedDocIndex;
using Uniarchiv.UACommonUD;
using Uniarchiv.UACommonUD.Konten;
using Uniarchiv.UAServiceLib;
using UAManagement.Helpers;
using Uniarchiv.UAAnnotations;
using Newtonsoft.Json;

namespace UAWebCommon
{
    /// <summary>
    /// An instance keeps its authorization, user short name and stack id in fields that later calls
    /// overwrite but never clear. Calling the two-argument Authorize after the three-argument one
    /// therefore keeps the earlier stack id.
    /// </summary>
    public class CapStackAccess : IDisposable
    {
        /// <summary>
        /// Starts false, and only the Authorize overloads change it. ThrowIfNotAuthorized reads it,
        /// so every method that calls that guard throws until an Authorize call has succeeded.
        /// </summary>
        private bool _bIsAuthorized;
        /// <summary>
        /// Database ID of the stack found by the three-argument Authorize. It stays null if only
        /// the two-argument overload ran. GetDummyStack and its variants, GetWorkingFolders, the
        /// parameterless CreateFolder, the Stapel branch of AddNewFiles, GetAnalyseJob and the
        /// background processing methods all read it.
        /// </summary>
        private string _sStackUID;
        /// <summary>
        /// User short name accepted by Authorize. It is stored as the creator of new folders and
        /// documents and passed as owner when file items are added to pages. The processing methods
        /// also use it to pick the calling user from the mandant's users.
        /// </summary>
        private string _sKuerzel;
        /// <summary>
        /// Context supplied at construction. Its connection string builds _OdbcCon, and its
        /// directories and culture are used for templates, temp files and amount formatting.
        /// </summary>
        private CBaseSystemContext _BaseSystemContext;
        /// <summary>
        /// Created closed in the constructor. Methods open it on first use and leave it open
        /// between calls, so later calls on the same instance reuse it. Dispose is the only place
        /// that releases it.
        /// </summary>
        private OdbcConnection _OdbcCon;
        /// <summary>
        /// Static, so every instance and every background thread started here share one monitor.
        /// Archiving, extraction and analysis of single items therefore run one at a time across
        /// the process.
        /// </summary>
        private static object _Lock = new object();

        public CapStackAccess(CBaseSystemContext baseSystemContext)
        {
            // Only builds the connection object from ConnStrUD; no database round trip happens
            // until a later method calls Open.
            _BaseSystemContext = baseSystemContext;
            _OdbcCon = new OdbcConnection(baseSystemContext.ConContext.ConnStrUD);
        }

        public void Dispose()
        {
            // Disposing the connection also closes it if a method left it open.
            _OdbcCon.Dispose();
        }

        protected void ThrowIfNotAuthorized()
        {
            // Throws a plain Exception with the message NOT_AUTHORIZED instead of returning a
            // value. Most callers invoke the guard before their try block, so the exception
            // reaches their caller unchanged rather than being turned into false or null.
            if (_bIsAuthorized == false)
                throw new Exception("NOT_AUTHORIZED");
        }

        public bool Authorize(string sKuerzel, string sRessourceServiceSecretKey)
        {
            // Plain string equality against the Base64 value from OAuthSettings. On a mismatch the
            // method returns false and leaves the current flag, short name and stack id as they
            // were.
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
                return false;

            // Grants access without choosing a stack; _sStackUID keeps whatever an earlier
            // three-argument call set, or stays null.
            _sKuerzel = sKuerzel;
            _bIsAuthorized = true;

            return true;
        }

        public bool Authorize(string sKuerzel, string sStackUID, string sRessourceServiceSecretKey)
        {
            // A wrong key returns false without clearing an authorization granted earlier; only a
            // failed stack lookup further down resets the flag.
            if (sRessourceServiceSecretKey != OAuthSettings.GetSecretIDBase64())
                return false;

            // Opened here because the stack lookup needs a live connection; it stays open for the
            // calls that follow.
            if (_OdbcCon.State != ConnectionState.Open)
                _OdbcCon.Open();

            // The stack is looked up from the user short name and the stack id through
            // Stapel.GetBy_User_StackID, and a null result is treated as access denied.
            var stack = UAManagement.Capture.Stapel.GetBy_User_StackID(sKuerzel, sStackUID, _OdbcCon);

            if (stack != null)
            {
                _bIsAuthorized = true;
                _sKuerzel = sKuerzel;
                // The ID comes from the returned stack row, not from the argument, so all later
                // stack-scoped queries use the database's value.
                _sStackUID = stack.ID;
                return _bIsAuthorized;
            }
            else
            {
                // Clears any earlier grant, so after a failed stack check every guarded method
                // throws until Authorize succeeds again.
                _bIsAuthorized = false;
                return false;
            }
        }


        /// <summary>
        /// Returns one string per folder/document pair of the current stack, in position order, in
        /// the form folderPos;docPos;pageCount. Because documents and pages are left-joined, a
        /// folder without documents gives pos;EMPTY;EMPTY and a document without pages gets EMPTY
        /// as its count. Example rows: 1;1;3, 1;2;EMPTY, 2;EMPTY;EMPTY.
        /// </summary>
        public string[] GetDummyStack()
        {
            List<string> listOut = new List<string>();
            ThrowIfNotAuthorized();
            if (_OdbcCon.State != ConnectionState.Open)
                _OdbcCon.Open();
            // COUNT(SDP.SYS_ID) counts only non-null page ids, so a document whose left join found
            // no pages counts 0 rather than 1. Grouping by folder and document position yields one
            // row per pair.
            string sqlQuery = @"SELECT SM.POS AS M_POS, DMH.POS AS H_POS, COUNT(SDP.SYS_ID) AS 'INT_DOCS' FROM SYS_STAPEL AS SP
                                    INNER JOIN SYS_MAPPEN AS SM ON SP.ID = SM.STAPEL_ID
                                    LEFT JOIN SYS_DMS_HEFT AS DMH ON SM.ID = DMH.MAPPEN_ID
                                    LEFT JOIN SYS_DMS_PAGES AS SDP ON DMH.ID = SDP.HEFT_ID
                                    WHERE SP.ID = ?
                                    GROUP BY SM.POS, DMH.POS
                                    ORDER BY SM.POS, DMH.POS";
            OdbcCommand Command = new OdbcCommand(sqlQuery, _OdbcCon);
            // ODBC binds '?' markers by position, so the empty parameter names do not matter and
            // the order of the AddWithValue calls must follow the markers. A null stack id, as
            // after the two-argument Authorize, is sent as an empty string.
            Command.Parameters.AddWithValue("", _sStackUID ?? string.Empty);
            using (OdbcDataReader odbcReader = Command.ExecuteReader())
            {
                while (odbcReader.Read())
                {
                    // A DBNull from the left joins becomes the literal EMPTY. A count of 0 is also
                    // turned into EMPTY, so callers never see a numeric zero in the third field.
                    string mpos = odbcReader["M_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["M_POS"].ToString();
                    string hpos = odbcReader["H_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["H_POS"].ToString();
                    string intdocs = odbcReader["INT_DOCS"] == System.DBNull.Value || Convert.ToInt32(odbcReader["INT_DOCS"]) == 0 ? "EMPTY" : odbcReader["INT_DOCS"].ToString();
                    string result = mpos + ";" + hpos + ";" + intdocs;

                    listOut.Add(result);
                }
            }

            return listOut.ToArray();
        }

        /// <summary>
        /// Same row format as GetDummyStack, limited to the single document sDocID inside the
        /// current stack. The condition on DMH.ID drops rows where the left join found no document,
        /// so the result has one row when the document belongs to the stack and none otherwise.
        /// </summary>
        public string[] GetDummyStackRangeDoc(string sDocID)
        {
            List<string> listOut = new List<string>();
            ThrowIfNotAuthorized();
            if (_OdbcCon.State != ConnectionState.Open)
                _OdbcCon.Open();
            string sqlQuery = @"SELECT SM.POS AS M_POS, DMH.POS AS H_POS, COUNT(SDP.SYS_ID) AS 'INT_DOCS' FROM SYS_STAPEL AS SP
                                    INNER JOIN SYS_MAPPEN AS SM ON SP.ID = SM.STAPEL_ID
                                    LEFT JOIN SYS_DMS_HEFT AS DMH ON SM.ID = DMH.MAPPEN_ID
                                    LEFT JOIN SYS_DMS_PAGES AS SDP ON DMH.ID = SDP.HEFT_ID
                                    WHERE SP.ID = ? AND DMH.ID = ?
                                    GROUP BY SM.POS, DMH.POS
                                    ORDER BY SM.POS, DMH.POS";
            OdbcCommand Command = new OdbcCommand(sqlQuery, _OdbcCon);
            Command.Parameters.AddWithValue("", _sStackUID ?? string.Empty);
            // Second positional marker, DMH.ID. These two calls must stay in the order of 'SP.ID =
            // ? AND DMH.ID = ?'.
            Command.Parameters.AddWithValue("", sDocID ?? string.Empty);
            using (OdbcDataReader odbcReader = Command.ExecuteReader())
            {
                while (odbcReader.Read())
                {
                    string mpos = odbcReader["M_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["M_POS"].ToString();
                    string hpos = odbcReader["H_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["H_POS"].ToString();
                    string intdocs = odbcReader["INT_DOCS"] == System.DBNull.Value || Convert.ToInt32(odbcReader["INT_DOCS"]) == 0 ? "EMPTY" : odbcReader["INT_DOCS"].ToString();
                    string result = mpos + ";" + hpos + ";" + intdocs;

                    listOut.Add(result);
                }
            }

            return listOut.ToArray();
        }

        /// <summary>
        /// Same format, limited to folder sFolderID of the current stack. It returns one row per
        /// document of that folder, or a single pos;EMPTY;EMPTY row when the folder has no
        /// documents.
        /// </summary>
        public string[] GetDummyStackRangeFolder(string sFolderID)
        {
            List<string> listOut = new List<string>();
            ThrowIfNotAuthorized();
            if (_OdbcCon.State != ConnectionState.Open)
                _OdbcCon.Open();
            string sqlQuery = @"SELECT SM.POS AS M_POS, DMH.POS AS H_POS, COUNT(SDP.SYS_ID) AS 'INT_DOCS' FROM SYS_STAPEL AS SP
                                    INNER JOIN SYS_MAPPEN AS SM ON SP.ID = SM.STAPEL_ID
                                    LEFT JOIN SYS_DMS_HEFT AS DMH ON SM.ID = DMH.MAPPEN_ID
                                    LEFT JOIN SYS_DMS_PAGES AS SDP ON DMH.ID = SDP.HEFT_ID
                                    WHERE SP.ID = ? AND SM.ID = ?
                                    GROUP BY SM.POS, DMH.POS
                                    ORDER BY SM.POS, DMH.POS";
            OdbcCommand Command = new OdbcCommand(sqlQuery, _OdbcCon);
            Command.Parameters.AddWithValue("", _sStackUID ?? string.Empty);
            Command.Parameters.AddWithValue("", sFolderID ?? string.Empty);
            using (OdbcDataReader odbcReader = Command.ExecuteReader())
            {
                while (odbcReader.Read())
                {
                    string mpos = odbcReader["M_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["M_POS"].ToString();
                    string hpos = odbcReader["H_POS"] == System.DBNull.Value ? "EMPTY" : odbcReader["H_POS"].ToString();
                    string intdocs = odbcReader["INT_DOCS"] == System.DBNull.Value || Convert.ToInt32(odbcReader["INT_DOCS"]) == 0 ? "EMPTY" : odbcReader["INT_DOCS"].ToString();
                    string result = mpos + ";" + hpos + ";" + intdocs;

                    listOut.Add(result);
                }
            }

            return listOut.ToArray();
        }

        /// <summary>
        /// Loads the flat folder/document/page rows of one stack inside a position window, then
        /// applies the client's collapse list. The window runs from (START_POS_MAPPE,
        /// START_POS_HEFT, START_POS_PAGE) to (END_POS_MAPPE, END_POS_HEFT, END_POS_PAGE). Matching
        /// rows become RealTreeNode objects with position keys, and pages that stay visible get
        /// annotation and full-text flags from GetPageDescriptionInfo. Exceptions propagate to the
        /// caller.
        /// </summary>
        public RealTreeNode[] GetRealTreeNodes(StackNodeRequestInfo infoRequest)
        {
            try
            {
                List<RealTreeNode> treeNodes = new List<RealTreeNode>();
                ThrowIfNotAuthorized();
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();

                // Built by concatenating integer positions. It stays empty when START_POS_MAPPE
                // exceeds END_POS_MAPPE, and the query below then has no position filter at all.
                string wherePosClause = "";
                bool isFirstPos = true;
                // Each folder position in the window adds OR-ed conditions. Example: start (2,3,1)
                // and end (3,2,4), with M, H and P for the ISNULL-wrapped SM.POS, DMH.POS and
                // SDP.POS, give '(M=2 AND H=3 AND P>=1) OR (M=2 AND H>3) OR (M=3 AND H<2) OR (M=3
                // AND H=2 AND P<=4)'.
                for (int i = infoRequest.START_POS_MAPPE; i <= infoRequest.END_POS_MAPPE; i++)
                {
                    // The first folder of the window starts at START_POS_HEFT/START_POS_PAGE;
                    // every later folder starts at its beginning.
                    if (isFirstPos)
                    {
                        // Window inside a single folder: start and end fall in the same folder, so
                        // both the start and end document bounds apply to it.
                        if (i == infoRequest.END_POS_MAPPE)
                        {
                            // An END_POS_HEFT of 0 or less means the window ends with the folder
                            // itself, so the else branch takes the whole folder.
                            if (infoRequest.END_POS_HEFT > 0)
                            {
                                // With an end page, the start document is cut below START_POS_PAGE
                                // and the end document above END_POS_PAGE. Documents strictly
                                // between them are taken whole.
                                if (infoRequest.END_POS_PAGE > 0)
                                {
                                    wherePosClause = wherePosClause + "(ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.START_POS_HEFT + " AND ISNULL(SDP.POS, 0) >= " + infoRequest.START_POS_PAGE + ")" +
                                    " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) > " + infoRequest.START_POS_HEFT + " AND ISNULL(DMH.POS, 0) < " + infoRequest.END_POS_HEFT + ")" +
                                    " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.END_POS_HEFT + " AND ISNULL(SDP.POS, 0) <= " + infoRequest.END_POS_PAGE + ")";
                                }
                                else
                                {
                                    // Without an end page, only the rows of the end document whose
                                    // page position is null or 0 are taken, so none of its real
                                    // pages enter the result.
                                    wherePosClause = wherePosClause + "(ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.START_POS_HEFT + " AND ISNULL(SDP.POS, 0) >= " + infoRequest.START_POS_PAGE + ")" +
                                    " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) > " + infoRequest.START_POS_HEFT + " AND ISNULL(DMH.POS, 0) < " + infoRequest.END_POS_HEFT + ")" +
                                    " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.END_POS_HEFT + " AND ISNULL(SDP.POS, 0) = 0)";
                                }
                            }
                            else
                            {
                                wherePosClause = wherePosClause + "(ISNULL(SM.POS, 0) = " + i + ")";
                            }
                        }
                        else
                        {
                            // First folder of a multi-folder window: it runs from the start page
                            // of the start document to the end of the folder, covering every later
                            // document.
                            wherePosClause = wherePosClause + "(ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.START_POS_HEFT + " AND ISNULL(SDP.POS, 0) >= " + infoRequest.START_POS_PAGE + ")" +
                            " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) > " + infoRequest.START_POS_HEFT + ")";
                        }

                        // Cleared after the first pass so that every later folder is joined with
                        // OR.
                        isFirstPos = false;
                    }
                    else
                    {
                        // Last folder of a multi-folder window: all documents before END_POS_HEFT,
                        // plus the end document up to END_POS_PAGE. Without an end page only the
                        // end document's page-less row is taken.
                        if (i == infoRequest.END_POS_MAPPE)
                        {
                            if (infoRequest.END_POS_HEFT > 0)
                            {
                                if (infoRequest.END_POS_PAGE > 0)
                                {
                                    wherePosClause = wherePosClause + "OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) < " + infoRequest.END_POS_HEFT + ")" +
                                        " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.END_POS_HEFT + " AND ISNULL(SDP.POS, 0) <= " + infoRequest.END_POS_PAGE + ")";
                                }
                                else
                                {
                                    wherePosClause = wherePosClause + " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) < " + infoRequest.END_POS_HEFT + ")" +
                                        " OR (ISNULL(SM.POS, 0) = " + i + " AND ISNULL(DMH.POS, 0) = " + infoRequest.END_POS_HEFT + " AND ISNULL(SDP.POS, 0) = 0)";
                                }
                            }
                            else
                            {
                                // No end document given, so the last folder is included whole.
                                wherePosClause = wherePosClause + " OR (ISNULL(SM.POS, 0) = " + i + ")";
                            }
                        }
                        else
                        {
                            // Folders strictly between the first and the last are included whole.
                            wherePosClause = wherePosClause + "OR (ISNULL(SM.POS, 0) = " + i + ")";
                        }
                    }
                }

                // The ISNULL calls in the position filter map missing document and page positions
                // from the left joins to 0, which the '= 0' clauses rely on. The ART condition
                // keeps only file rows with ART 0, plus rows where no file row was joined.
                string sqlQ = @"SELECT SDD.DATEINAME,DMH.NAME, SM.NAME AS MAPPE, SM.POS AS M_POS, DMH.POS AS H_POS, SDP.POS AS P_POS, SM.ID AS MAPPE_ID, SM.WORKING_JOB_ID AS JOB_ID, SM.FolderType AS FOLDER_TYPE, DMH.ID As HEFTUNG_ID, DMH.WORKING_JOB_ID AS JOB_ID_HEFT, SDP.SYS_ID AS P_ID , DMH.SIGNAL_STATE AS SigState, DMH.STAT_EXP_DMS AS DmsState, DMH.STAT_EXP_FIBU AS FibuState, DMH.STAT_GESP AS SaveState, DMH.STAT_ARC AS ArcState
                              FROM SYS_STAPEL AS SP
                              INNER JOIN SYS_MAPPEN AS SM ON SP.ID = SM.STAPEL_ID
                              LEFT JOIN SYS_DMS_HEFT AS DMH ON SM.ID = DMH.MAPPEN_ID
                              LEFT JOIN SYS_DMS_PAGES AS SDP ON DMH.ID = SDP.HEFT_ID
                              LEFT JOIN SYS_DMS_DOC AS SDD ON SDp.SYS_ID = SDD.PAGE_ID
                              WHERE (SP.BETRIEBNR = ? AND SP.KANZLEI = ? AND SP.MANDNR = ? AND SP.MODUL = ? AND SP.USER_ID=? AND (SDD.ART = 0 OR SDD.ART IS NULL) AND SP.ID = ?)";
                if (!String.IsNullOrWhiteSpace(wherePosClause))
                {
                    // Wrapped in parentheses so its ORs stay inside the AND with the stack filter.
                    sqlQ = sqlQ + " AND(" + wherePosClause + ")";
                }
                // Rows come back ordered by folder, document and page, and the returned array
                // keeps this order.
                sqlQ += " ORDER BY M_POS, H_POS, P_POS";
                OdbcCommand Cmd = new OdbcCommand(sqlQ, _OdbcCon);
                // Six positional values in the order of the WHERE clause: BETRIEBNR, KANZLEI,
                // MANDNR, MODUL, USER_ID and SP.ID. The stack here comes from the request, not
                // from _sStackUID.
                Cmd.Parameters.AddWithValue("", infoRequest.BETRIEBNR);
                Cmd.Parameters.AddWithValue("", infoRequest.KANZLEI);
                Cmd.Parameters.AddWithValue("", infoRequest.MANDNR);
                Cmd.Parameters.AddWithValue("", infoRequest.MODUL);
                Cmd.Parameters.AddWithValue("", infoRequest.USER);
                Cmd.Parameters.AddWithValue("", infoRequest.STAPEL_ID);

                using (OdbcDataReader odbcReader = Cmd.ExecuteReader())
                {
                    while (odbcReader.Read())
                    {
                        // A DBNull value is never equal to null, but its ToString is empty, so
                        // text fields read as "" when a join found nothing. Numeric and enum
                        // fields test for DBNull explicitly. PAGE_POS uses a direct int cast, so
                        // that column must arrive as a 32-bit integer.
                        RealTreeNode retNode = new RealTreeNode()
                        {
                            PAGE = odbcReader["DATEINAME"] == null ? "" : odbcReader["DATEINAME"].ToString(),
                            PAGE_ID = odbcReader["P_ID"] == null ? "" : odbcReader["P_ID"].ToString(),
                            PAGE_POS = odbcReader["P_POS"] == System.DBNull.Value ? 0 : (int)odbcReader["P_POS"],
                            PAGE_POS_ID = BuildPagePosIdFromReader(odbcReader),
                            HEFT = odbcReader["NAME"] == null ? "" : odbcReader["NAME"].ToString(),
                            HEFT_ID = odbcReader["HEFTUNG_ID"] == null ? "" : odbcReader["HEFTUNG_ID"].ToString(),
                            HEFT_POS_ID = BuildHeftPosIdFromReader(odbcReader),
                            JOB_ID_HEFT = odbcReader["JOB_ID_HEFT"] == System.DBNull.Value ? "" : odbcReader["JOB_ID_HEFT"].ToString(),
                            MAPPE = odbcReader["MAPPE"] == null ? "" : odbcReader["MAPPE"].ToString(),
                            MAPPE_ID = odbcReader["MAPPE_ID"] == null ? "" : odbcReader["MAPPE_ID"].ToString(),
                            MAPPE_POS_ID = BuildMappePosIdFromReader(odbcReader),
                            JOB_ID = odbcReader["JOB_ID"] == System.DBNull.Value ? "" : odbcReader["JOB_ID"].ToString(),
                            SIGNAL_STATE = odbcReader["SigState"] == System.DBNull.Value ? default(ThumbSLightState) : (ThumbSLightState)odbcReader["SigState"],
                            STAT_ARC = odbcReader["ArcState"] == System.DBNull.Value ? false : Convert.ToBoolean(odbcReader["ArcState"]),
                            STAT_EXP_DMS = odbcReader["DmsState"] == System.DBNull.Value ? false : Convert.ToBoolean(odbcReader["DmsState"]),
                            STAT_EXP_FIBU = odbcReader["FibuState"] == System.DBNull.Value ? false : Convert.ToBoolean(odbcReader["FibuState"]),
                            STAT_GESP = odbcReader["SaveState"] == System.DBNull.Value ? false : Convert.ToBoolean(odbcReader["SaveState"]),
                            FOLDER_TYPE = odbcReader["FOLDER_TYPE"] == System.DBNull.Value ? FolderTypes.NORMAL : (FolderTypes)odbcReader["FOLDER_TYPE"]
                        };

                        treeNodes.Add(retNode);
                    }

                    // Second pass over the collapse list. Each ExcludedNodesInfo names a folder
                    // (FOLDER_POS) and optionally a document (DOC_POS) and a page (PAGE_POS). A -1
                    // on a lower level collapses that level, so only its first row survives as the
                    // representative.
                    List<RealTreeNode> finalNodeList = new List<RealTreeNode>();
                    foreach (RealTreeNode node in treeNodes)
                    {
                        bool isNodeExclude = false;
                        // For every node all entries are checked. isNodeExclude records whether
                        // some entry took charge of the node; such a node is added only where an
                        // entry decided to keep it.
                        for (int i = 0; i < infoRequest.EXCLUDEARRAY.Length; i++)
                        {
                            ExcludedNodesInfo singleExcludeInfo = infoRequest.EXCLUDEARRAY[i];

                            // An entry with FOLDER_POS -1 ends the whole method at once, returning
                            // only the nodes collected up to this point.
                            if (singleExcludeInfo.FOLDER_POS == -1)
                            {
                                return finalNodeList.ToArray();
                            }

                            // Keys are compared as strings built by the BuildXxxPosIdFromReader
                            // helpers. For example, folder 2, document 3, page 1 gives
                            // MAPPE_POS_ID '2', HEFT_POS_ID '2;3' and PAGE_POS_ID '2;3;1'.
                            if (node.MAPPE_POS_ID == singleExcludeInfo.FOLDER_POS.ToString())
                            {
                                // Folder collapsed: of all rows of folder F only 'F;1;1', the
                                // first page of its first document, is kept and every other row of
                                // F is dropped. Example: the entry (2,-1) keeps '2;1;1' and drops
                                // '2;1;2' and '2;2;1'.
                                if (singleExcludeInfo.DOC_POS == -1)
                                {
                                    if (node.PAGE_POS_ID == singleExcludeInfo.FOLDER_POS.ToString() + ";1;1")
                                    {
                                        finalNodeList.Add(node);
                                    }

                                    isNodeExclude = true;
                                }
                                else
                                {
                                    // The entry names a document, so only rows of that document
                                    // are affected here; other documents of the same folder are
                                    // left to the remaining logic.
                                    if (node.HEFT_POS_ID == singleExcludeInfo.FOLDER_POS.ToString() + ";" + singleExcludeInfo.DOC_POS.ToString())
                                    {
                                        // Document collapsed: its first page row 'F;D;1' is kept
                                        // and its remaining pages are dropped.
                                        if (singleExcludeInfo.PAGE_POS == -1)
                                        {
                                            if (node.PAGE_POS_ID == singleExcludeInfo.FOLDER_POS.ToString() + ";" + singleExcludeInfo.DOC_POS.ToString() + ";1")
                                            {
                                                finalNodeList.Add(node);
                                            }

                                            isNodeExclude = true;
                                        }
                                        else
                                        {
                                            // A specific page: only the matching row is marked and
                                            // kept, with its annotation and full-text flags. Other
                                            // pages of the same document are not marked by this
                                            // entry and fall through to the normal path.
                                            if (node.PAGE_POS_ID == singleExcludeInfo.FOLDER_POS.ToString() + ";" + singleExcludeInfo.DOC_POS.ToString() + ";" + singleExcludeInfo.PAGE_POS.ToString())
                                            {
                                                // PAGE_POS 0 means the row carries no page, so there
                                                // is no page description to look up.
                                                if (node.PAGE_POS > 0)
                                                {
                                                    CPageDescriptionInfo desc = GetPageDescriptionInfo(node.PAGE_ID);
                                                    // GetPageDescriptionInfo writes 'Keine' when a text
                                                    // or annotation file is missing. Comparing the
                                                    // upper-case value with KEINE turns that marker, an
                                                    // empty value or whitespace into false.
                                                    node.HAS_ANNO = (string.IsNullOrWhiteSpace(desc.PANNO_ID)) || desc.PANNO_ID.ToUpper() == "KEINE" ? false : true;
                                                    node.HAS_FULLTEXT = (string.IsNullOrWhiteSpace(desc.PTXT_ID)) || desc.PTXT_ID.ToUpper() == "KEINE" ? false : true;
                                                }
                                                finalNodeList.Add(node);
                                                isNodeExclude = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Nodes that no entry handled take the normal path: the flags are looked
                        // up for real pages, then the node is added.
                        if (!isNodeExclude)
                        {
                            if (node.PAGE_POS > 0)
                            {
                                CPageDescriptionInfo desc = GetPageDescriptionInfo(node.PAGE_ID);
                                node.HAS_ANNO = (string.IsNullOrWhiteSpace(desc.PANNO_ID)) || desc.PANNO_ID.ToUpper() == "KEINE" ? false : true;
                                node.HAS_FULLTEXT = (string.IsNullOrWhiteSpace(desc.PTXT_ID)) || desc.PTXT_ID.ToUpper() == "KEINE" ? false : true;
                            }
                            finalNodeList.Add(node);
                        }
                    }
                    return finalNodeList.ToArray();
                }
            }
            catch
            {
                // Rethrows unchanged, keeping the original stack trace; the catch changes nothing
                // about the outcome.
                throw;
            }
        }

        /// <summary>
        /// Builds the 'folder;document;page' key, with 0 for each level the left joins left empty.
        /// For example, a folder at position 4 without documents gives '4;0;0'. GetRealTreeNodes
        /// compares this key with keys built from ExcludedNodesInfo.
        /// </summary>
        private string BuildPagePosIdFromReader(OdbcDataReader odbcReader)
        {
            string heftPos = odbcReader["H_POS"] == System.DBNull.Value ? "0" : odbcReader["H_POS"].ToString();
            string pagePos = odbcReader["P_POS"] == System.DBNull.Value ? "0" : odbcReader["P_POS"].ToString();
            string mappePos = odbcReader["M_POS"] == System.DBNull.Value ? "0" : odbcReader["M_POS"].ToString();

            return mappePos + ";" + heftPos + ";" + pagePos;
        }

        /// <summary>
        /// Builds the 'folder;document' key, such as '2;3', with 0 for a missing level.
        /// </summary>
        private string BuildHeftPosIdFromReader(OdbcDataReader odbcReader)
        {
            string heftPos = odbcReader["H_POS"] == System.DBNull.Value ? "0" : odbcReader["H_POS"].ToString();
            string mappePos = odbcReader["M_POS"] == System.DBNull.Value ? "0" : odbcReader["M_POS"].ToString();

            return mappePos + ";" + heftPos;
        }

        /// <summary>
        /// Returns the folder position as text, or '0' when it is DBNull.
        /// </summary>
        private string BuildMappePosIdFromReader(OdbcDataReader odbcReader)
        {
            if (odbcReader["M_POS"] != System.DBNull.Value)
            {
                return odbcReader["M_POS"].ToString();
            }

            return "0";
        }

        /// <summary>
        /// Delegates to CStack.GetWorkingFolders with the stack id from the three-argument
        /// Authorize. The instance connection is passed without being opened here.
        /// </summary>
        public string[] GetWorkingFolders()
        {
            return CStack.GetWorkingFolders(_sStackUID, _OdbcCon);
        }

        /// <summary>
        /// Appends one page built from a template to document sDocID. sAttachmentName names a file
        /// in DEF_DATA\Vorlagen, as listed by GetAttachments. The template's text content, with
        /// line breaks removed, gives a file name whose companion files are looked up in a
        /// subfolder named after the template. Returns the new page's SYS_ID, or null when the page
        /// could not be created.
        /// </summary>
        public string AddAttachmentToDoc(string sAttachmentName, string sDocID)
        {
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            // The template path must resolve inside the Vorlagen directory. Names such as
            // '..\x.vlg' or rooted paths resolve elsewhere and are rejected with ArgumentException
            // before any file is read. The trailing separator stops a sibling directory such as
            // 'VorlagenX' from passing the prefix test.
            string vorlagenDir = Path.Combine(_BaseSystemContext.Dirs.DEF_DATA, "Vorlagen");
            string attachPath = Path.Combine(vorlagenDir, sAttachmentName);
            string vorlagenFullDir = Path.GetFullPath(vorlagenDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(attachPath).StartsWith(vorlagenFullDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Ungültiger Vorlagenname.", "sAttachmentName");
            // Only the file-name part of this content is used below; any directory in it is
            // discarded.
            string tifpath = File.ReadAllText(attachPath, Encoding.Default).Replace(Environment.NewLine, "");

            UAManagement.Capture.PageInfo[] arrPageIDs = Page.GetAllByHeftID(sDocID, _OdbcCon);
            List<Uniarchiv.UACommonUD.CPage> finalpages = new List<Uniarchiv.UACommonUD.CPage>();
            foreach (PageInfo singlePageInfo in arrPageIDs)
            {
                finalpages.Add(Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, singlePageInfo.SYS_ID));
            }

            // Example: a template 'Rechnung.vlg' whose content names 'scan01.tif' gives
            // <Vorlagen>\Rechnung\scan01.tif. The .txt, .tif and .ann siblings below are all
            // derived from this path.
            tifpath = Path.Combine(Path.GetDirectoryName(attachPath), Path.GetFileNameWithoutExtension(attachPath), Path.GetFileName(tifpath));

            // Creates the page record in the document; every file item below is attached to this
            // page.
            Uniarchiv.UACommonUD.CPage newPage = Uniarchiv.UACommonUD.CPage.AddNew(this._BaseSystemContext, sDocID, -1, null);
            if (newPage != null)
            {
                // Optional OCR text file with the same base name, attached as OCR when present.
                FileInfo singleInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(tifpath), Path.GetFileNameWithoutExtension(tifpath) + ".txt"));
                if (singleInfo.Exists)
                {
                    newPage.AddFileItem(singleInfo, DOK_ART.OCR, _sKuerzel);
                }

                // The same .tif path is attached twice, first as raw scan and then as formatted
                // file, each only when the file exists.
                singleInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(tifpath), Path.GetFileNameWithoutExtension(tifpath) + ".tif"));
                if (singleInfo.Exists)
                {
                    newPage.AddFileItem(singleInfo, DOK_ART.ROHSCAN, _sKuerzel);
                }

                singleInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(tifpath), Path.GetFileNameWithoutExtension(tifpath) + ".tif"));
                if (singleInfo.Exists)
                {
                    newPage.AddFileItem(singleInfo, DOK_ART.EXFORMATED, _sKuerzel);
                }

                // Annotation file: two listed XML formats are loaded and saved back in place
                // before attaching. Any failure in that step is ignored, and the file is attached
                // either way.
                string anno = Path.Combine(Path.GetDirectoryName(tifpath), Path.GetFileNameWithoutExtension(tifpath) + ".ann");
                if (File.Exists(anno))
                {
                    try
                    {
                        ANNO_XMLFORMAT xmlType = UAAnnoManagement.GetAnnoXMLFormat(anno);

                        if (xmlType == ANNO_XMLFORMAT.UAANNO1_6_1_3 ||
                            xmlType == ANNO_XMLFORMAT.UAANNO1_6_1_2)
                        {
                            // Load receives a window handle. It stays IntPtr.Zero when the process
                            // has no main window, because MainWindowHandle then returns zero.
                            IntPtr hMainWindow = IntPtr.Zero;

                            Process p = Process.GetCurrentProcess();
                            if (p != null)
                            {
                                hMainWindow = p.MainWindowHandle;
                            }

                            UAAnnoManagement UAannoMgmt = new UAAnnoManagement("", false, CHelpers.CreateStampFileProvider(this._BaseSystemContext));
                            bool bRet = UAannoMgmt.Load(anno, hMainWindow);
                            if (bRet)
                            {
                                // The file is saved only after a successful load, so a failed load
                                // leaves it untouched.
                                UAannoMgmt.Save(anno);
                            }
                        }
                    }
                    catch
                    {
                    }

                    FileInfo additionalDocToAttach = new FileInfo(anno);
                    newPage.AddFileItem(additionalDocToAttach, DOK_ART.ANNOTATION, _sKuerzel);
                }
            }

            // Null when AddNew returned null, otherwise the new page's id.
            return newPage?.Data.SYS_ID;
        }

        /// <summary>
        /// Returns the file names, without directory, of all *.vlg entries in DEF_DATA\Vorlagen;
        /// these are the names AddAttachmentToDoc accepts. Directory.GetFileSystemEntries throws
        /// DirectoryNotFoundException when the folder is missing, and that exception reaches the
        /// caller.
        /// </summary>
        public string[] GetAttachments()
        {
            List<string> attachments = new List<string>();
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            string[] filenames = Directory.GetFileSystemEntries(Path.Combine(this._BaseSystemContext.Dirs.DEF_DATA, "Vorlagen"), "*.vlg");

            foreach (string singlefilepath in filenames)
            {
                FileInfo fileinfo = new FileInfo(singlefilepath);
                attachments.Add(fileinfo.Name);
            }

            return attachments.ToArray();
        }

        /// <summary>
        /// Lists the stacks of the authorized user for the requested mandant, office, business
        /// number and module through Stapel.GetBy_User_Mandant_Modul; the stored stack id plays no
        /// part.
        /// </summary>
        public StapelInfos GetStacks(StackInfoRequest requestInfo)
        {
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();
            return UAManagement.Capture.Stapel.GetBy_User_Mandant_Modul(_sKuerzel, requestInfo.MANDNR, requestInfo.KANZLEI, requestInfo.BETRIEBNR, requestInfo.MODUL, _OdbcCon);
        }

        /// <summary>
        /// Renames a folder row. Returns false on any database error and true otherwise. An unknown
        /// ID also gives true, because the affected-row count is not checked.
        /// </summary>
        public bool RenameFolder(string sFolderID, string sNewName)
        {
            ThrowIfNotAuthorized();
            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                OdbcCommand command = new OdbcCommand();
                command.Connection = this._OdbcCon;
                command.CommandText = "UPDATE SYS_MAPPEN SET NAME = ? WHERE ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sNewName);
                command.Parameters.AddWithValue("", sFolderID);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores a page as a template under sAttachmentName through CPage.AlsVorlage. It also
        /// returns true when the page cannot be loaded; exceptions are rethrown unchanged.
        /// </summary>
        public bool SavePageAsAttachment(string sPageID, string sAttachmentName)
        {
            bool bResult = true;

            try
            {
                Uniarchiv.UACommonUD.CPage page = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, sPageID);
                if (page != null)
                {
                    page.AlsVorlage(sAttachmentName);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Sets SIGNAL_STATE on one document over the caller's connection, opening it if needed.
        /// Returns false only on an exception, so an unknown ID still gives true.
        /// </summary>
        public bool SetDocumentSignalState(OdbcConnection con, string DocID, int nSignalState)
        {
            try
            {
                if (con.State != ConnectionState.Open)
                    con.Open();

                OdbcCommand command = new OdbcCommand();
                command.Connection = con;
                command.CommandText = "UPDATE SYS_DMS_HEFT SET SIGNAL_STATE = ? WHERE ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", nSignalState);
                command.Parameters.AddWithValue("", DocID);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames a document row. The rules match RenameFolder: false only on an exception, true
        /// even when no row matched.
        /// </summary>
        public bool RenameDocument(string sDocID, string sNewName)
        {
            ThrowIfNotAuthorized();
            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                OdbcCommand command = new OdbcCommand();
                command.Connection = this._OdbcCon;
                command.CommandText = "UPDATE SYS_DMS_HEFT SET NAME = ? WHERE ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sNewName);
                command.Parameters.AddWithValue("", sDocID);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames the page's main file through DocFile.Rename. A page that cannot be loaded is not
        /// treated as an error and returns true; exceptions give false.
        /// </summary>
        public bool RenamePage(string sPageID, string sNewName)
        {
            ThrowIfNotAuthorized();
            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, sPageID);
                if (Page != null)
                {
                    Page.DocFile.Rename(sNewName, this._OdbcCon);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes a folder with all its documents through DeleteDocument, which removes pages and
        /// index rows, then closes the position gap among the stack's remaining folders. Example:
        /// with folders at 1, 2, 3 and 4, deleting position 2 moves the former 3 and 4 to 2 and 3.
        /// Any exception returns false, and work done before it stays done.
        /// </summary>
        public bool DeleteFolder(string sFolderID)
        {
            ThrowIfNotAuthorized();
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();

                int iPos = 1;

                // The stack and position are read first, since both are needed for renumbering
                // after the row is gone.
                OdbcCommand command = new OdbcCommand("SELECT STAPEL_ID, POS  FROM SYS_MAPPEN WHERE ID = ?", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sFolderID);
                reader = command.ExecuteReader();
                string sStackID = string.Empty;
                if (reader.Read())
                {
                    sStackID = reader["STAPEL_ID"].ToString();
                    if (reader["POS"] == null)
                        iPos = 0;
                    else
                        iPos = (int)reader["POS"];
                }

                // Closed before more commands run on the same connection;
                // GetDocumentIdsFromFolderId and DeleteDocument issue their own commands on it.
                reader.Close();
                string[] arrIDs = GetDocumentIdsFromFolderId(sFolderID);
                // The result of DeleteDocument is not checked, so a document that fails does not
                // stop the folder delete.
                foreach (string sDocId in arrIDs)
                {
                    DeleteDocument(sDocId);
                }

                // The folder row is removed only after its documents have been processed.
                command.CommandText = "DELETE FROM SYS_MAPPEN WHERE ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sFolderID);
                command.ExecuteNonQuery();
                // Shifts every later folder of the same stack down by one. It runs after the
                // delete, so the removed row is no longer counted.
                command.CommandText = "UPDATE SYS_MAPPEN SET POS = POS-1 WHERE STAPEL_ID = ? AND POS > ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sStackID);
                command.Parameters.AddWithValue("", iPos);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the IDs of all documents in a folder, or an empty array on any error. It does
        /// not open the connection itself, so callers must have opened _OdbcCon first.
        /// </summary>
        private string[] GetDocumentIdsFromFolderId(string FolderId)
        {
            List<string> listDocIds = new List<string>();
            try
            {
                OdbcCommand command = new OdbcCommand("SELECT ID FROM SYS_DMS_HEFT WHERE MAPPEN_ID = ?", _OdbcCon);
                command.Parameters.AddWithValue("", FolderId ?? string.Empty);
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        listDocIds.Add(reader["ID"].ToString());
                    }
                }
            }
            catch
            {
            }

            return listDocIds.ToArray();
        }

        /// <summary>
        /// Reads three index fields of the document and passes them to
        /// DoublettenChecker.SucheDoubletten together with the user short name. Missing or
        /// unparsable Datum and Umsatz fall back to DateTime.MinValue and 0, because TryParse
        /// writes default values on failure.
        /// </summary>
        public DOUBLETTE[] CheckForDoublettes(string sDocID)
        {
            ThrowIfNotAuthorized();
            DOUBLETTE[] retVal;
            try
            {
                SysDocIndex sysDocIndex = new SysDocIndex(_BaseSystemContext, sDocID);
                ((IExtendedDocIndex)sysDocIndex).Load();

                string BelegfeldN = sysDocIndex.GetIndexField("Belegfeld 1");
                DateTime Datum = new DateTime();
                // Both parses use the current thread culture, so date order and decimal separators
                // depend on it.
                DateTime.TryParse(sysDocIndex.GetIndexField("Datum"), out Datum);
                double Umsatz = 0;
                double.TryParse(sysDocIndex.GetIndexField("Umsatz"), out Umsatz);

                retVal = DoublettenChecker.SucheDoubletten(BelegfeldN, Datum, Umsatz, _sKuerzel, _OdbcCon);
            }
            catch (Exception)
            {
                throw;

            }
            return retVal;
        }

        /// <summary>
        /// Checks that the invoice number from index field 'Belegfeld 1' appears in the OCR text of
        /// the document's pages, allowing spaces and simple separators between its characters.
        /// Returns false as soon as one page with non-empty text lacks it. Pages without OCR text
        /// are skipped, so a document with no text at all passes.
        /// </summary>
        public bool CheckInvoiceNumber(string sDocID)
        {
            ThrowIfNotAuthorized();
            bool retVal = true;
            try
            {
                SysDocIndex sysDocIndex = new SysDocIndex(_BaseSystemContext, sDocID);
                ((IExtendedDocIndex)sysDocIndex).Load(_OdbcCon);

                string RechnungsNummer = sysDocIndex.GetIndexField("Belegfeld 1");
                string tmpDir = _BaseSystemContext.Dirs.DEF_TMP + "\\" + _sKuerzel + "RNR_CHCK";
                if (!System.IO.Directory.Exists(tmpDir))
                {
                    System.IO.Directory.CreateDirectory(tmpDir);
                }


                PageInfo[] arrPageIDs = Page.GetAllByHeftID(sDocID, _OdbcCon);
                foreach (PageInfo singlePageInfo in arrPageIDs)
                {
                    // Missing OCR text is created on demand. Failures are ignored, and such a page
                    // is then skipped by the check below.
                    Uniarchiv.UACommonUD.CPage fulltextPage = Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, singlePageInfo.SYS_ID);
                    if (fulltextPage.FullTextFile == null)
                    {
                        try
                        {
                            fulltextPage.CreateOCRText(_sKuerzel, _OdbcCon, 0);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (fulltextPage.FullTextFile != null)
                    {
                        UA_BYTEFILE ba = fulltextPage.FullTextFile.GetFile();

                        // The text bytes are decoded with Encoding.Default.
                        string result = Encoding.Default.GetString(ba.FileBytes);
                        if (!string.IsNullOrEmpty(result))
                        {
                            // Text from the first occurrence of the marker string onward is cut
                            // off. IndexOf > 0 means a marker at position 0 leaves the text
                            // unchanged.
                            if (result.IndexOf(":::::~~~~~S2D~~~~~:::::") > 0)
                            {
                                result = result.Substring(0, result.IndexOf(":::::~~~~~S2D~~~~~:::::"));
                            }
                        }

                        if (result.Length > 0)
                        {
                            // The regex may match anywhere in the page text and is case-sensitive.
                            // An empty invoice number yields an empty pattern, which matches every
                            // text, so the check passes.
                            if (!Regex.IsMatch(result, BuildSpaceInsensitivSearchStr(RechnungsNummer)))
                            {
                                
                                return false;
                            }
                        }                        
                    }
                }

                if (Directory.Exists(tmpDir))
                {
                    try
                    {
                        Directory.Delete(tmpDir);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Turns each character c into the template [*][ ]?[ \-\\/.&gt;&lt;:~]?[ ]? with c in place
        /// of the star. After every character this allows an optional space, one optional separator
        /// and another optional space. Example: 'R1' yields a pattern that matches 'R1', 'R 1',
        /// 'R-1' and 'R / 1'.
        /// </summary>
        private string BuildSpaceInsensitivSearchStr(string sSearchText)
        {
            string retVal = string.Empty;
            string SpaceInsensitivChars = @"[*][ ]?[ \-\\/.><:~]?[ ]?";
            char[] chars = sSearchText.ToCharArray();
            foreach (var item in chars)
            {
                // Replace swaps the single star in the template for the current character, and the
                // pieces are chained in input order.
                retVal = retVal + SpaceInsensitivChars.Replace('*', item);
            }
            return retVal;
        }

        /// <summary>
        /// Deletes one document: its index and booking rows, its pages and its row, then closes the
        /// position gap among the remaining documents of its folder. Returns false when the
        /// position is not numeric, the folder is missing or any step throws; steps already done
        /// stay done.
        /// </summary>
        public bool DeleteDocument(string sDocID)
        {
            ThrowIfNotAuthorized();
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();

                // Position and folder are read first; both are needed to renumber after the row
                // has been deleted.
                OdbcCommand command = new OdbcCommand("SELECT POS, MAPPEN_ID FROM SYS_DMS_HEFT WHERE ID = ? ", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sDocID);
                int iPos = 1;

                reader = command.ExecuteReader();
                string sMappenID = string.Empty;
                // A NULL position keeps the default 1. A non-numeric position aborts with false
                // before anything is deleted, and the finally block closes the reader that is
                // still open on this return.
                if (reader.Read())
                {
                    // Wenn der Eintrag nicht konvertiert werden kann
                    if (!reader.IsDBNull(reader.GetOrdinal("POS")) && !int.TryParse(reader["POS"].ToString(), out iPos))
                    {
                        return false;
                    }

                    sMappenID = reader["MAPPEN_ID"].ToString();
                    // A document without a folder aborts as well, since renumbering needs the
                    // folder.
                    if (string.IsNullOrEmpty(sMappenID))
                    {
                        return false;
                    }
                    // Closed only when a row was read; the commands below share the connection.
                    reader.Close();
                }


                // Page IDs are collected before anything is deleted. DeleteIndex then removes the
                // SYS_INDEX, SYS_BU_MAIN and SYS_BU_SPLIT rows, and each page is removed through
                // DeletePage.
                string[] arrPageIDs = GetPageIdsFromDocumentId(sDocID);
                DeleteIndex(sDocID);
                foreach (string sPageId in arrPageIDs)
                {
                    DeletePage(sPageId);
                }

                // If the document row cannot be deleted, the method returns false; the index rows
                // and pages removed above stay removed.
                command = new OdbcCommand("DELETE FROM SYS_DMS_HEFT WHERE ID = ?", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sDocID);
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    return false;
                }
                // Later documents of the same folder move down one position. Example: with
                // documents at 1 to 4, deleting 2 moves 3 and 4 to 2 and 3.
                command.CommandText = "UPDATE SYS_DMS_HEFT SET POS = POS-1 WHERE MAPPEN_ID = ? AND POS > ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sMappenID);
                command.Parameters.AddWithValue("", iPos);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            finally
            {
                // Covers the early returns above, which leave the reader open.
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the index row and the rows of both booking tables for one document, in that
        /// order. The first failing statement stops the rest and gives false. An empty ID gives
        /// false without touching the database.
        /// </summary>
        private bool DeleteIndex(string DocId)
        {
            ThrowIfNotAuthorized();

            if (string.IsNullOrEmpty(DocId)) return false;

            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();

                OdbcCommand command = new OdbcCommand("DELETE FROM SYS_INDEX WHERE HEFT_ID = ?", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", DocId);
                command.ExecuteNonQuery();

                command = new OdbcCommand("DELETE FROM SYS_BU_MAIN WHERE HEFT_ID = ?", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", DocId);
                command.ExecuteNonQuery();

                command = new OdbcCommand("DELETE FROM SYS_BU_SPLIT WHERE HEFT_ID = ?", _OdbcCon);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", DocId);
                command.ExecuteNonQuery();

            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns page IDs ordered by POS. The method does not open the connection; on a closed
        /// connection the exception is swallowed and an empty array returned, as for any other
        /// error.
        /// </summary>
        public string[] GetPageIdsFromDocumentId(string sDocumentId)
        {
            List<string> listPageIds = new List<string>();
            try
            {
                OdbcCommand command = new OdbcCommand("SELECT SYS_ID FROM SYS_DMS_PAGES WHERE HEFT_ID = ? order by POS", _OdbcCon);
                command.Parameters.AddWithValue("", sDocumentId ?? string.Empty);
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        listPageIds.Add(reader["SYS_ID"].ToString());
                    }
                }
            }
            catch
            {
            }

            return listPageIds.ToArray();
        }

        /// <summary>
        /// Returns the page IDs of every document in the folder that is not locked (STAT_GESP 0),
        /// not READ_ONLY and not LOCKED; NULL in the last two counts as not set. Results are
        /// ordered by document position, document ID and page position. A null return means bad
        /// arguments or a database error, while an empty array means no qualifying pages.
        /// </summary>
        public string[] GetDocUnlockedPageIdsFromFolderId(OdbcConnection con, string sFolderId)
        {
            if (con == null || string.IsNullOrEmpty(sFolderId))
            {
                return null;
            }

            List<string> listPageIds = new List<string>();
            OdbcDataReader reader = null;
            try
            {
                if (con.State != ConnectionState.Open)
                    con.Open();

                // The joins are left joins, but the WHERE conditions on sm and sdh require both
                // rows to exist, so pages without a document or folder never appear.
                string sQry = @"
select SYS_ID from SYS_DMS_PAGES sdp left join   SYS_DMS_HEFT sdh on (sdp.HEFT_ID = sdh.ID)
left join SYS_MAPPEN sm on (sdh.MAPPEN_ID = sm.ID)
where sm.ID = ? 
 and sdh.STAT_GESP = 0 and (sdh.READ_ONLY is null or (sdh.READ_ONLY is not null and sdh.READ_ONLY = 0)) and (sdh.LOCKED is null or (sdh.LOCKED is not null and sdh.LOCKED = 0 ))
 order by sdh.POS, HEFT_ID, sdp.POS
";
                OdbcCommand command = new OdbcCommand(sQry, con);
                command.Parameters.AddWithValue("", sFolderId);

                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    listPageIds.Add(reader["SYS_ID"].ToString());
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
            }


            return listPageIds.ToArray();
        }

        /// <summary>
        /// Deletes a page through CPage.Delete on the instance connection. A page that cannot be
        /// loaded counts as success; exceptions give false.
        /// </summary>
        public bool DeletePage(string sPageID)
        {
            ThrowIfNotAuthorized();
            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, sPageID);
                if (Page != null)
                {
                    Page.Delete(this._OdbcCon);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the file item of kind docArt from each page, using the given connection and
        /// context. docArt is mapped through Enum.Parse on its decimal text, which also accepts
        /// numbers that DOK_ART does not define. The first exception stops the loop and returns
        /// false; pages handled before it keep their change.
        /// </summary>
        public bool DeletePageItems(OdbcConnection con, string[] sPageIds, int docArt, CBaseSystemContext baseSystemContext)
        {
            try
            {
                if (baseSystemContext == null)
                {
                    return false;
                }
                if (con.State != ConnectionState.Open)
                    con.Open();

                foreach (string sId in sPageIds)
                {
                    Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(baseSystemContext, sId);
                    if (Page != null)
                    {
                        Page.DeleteFileItem((DOK_ART)Enum.Parse(typeof(DOK_ART), docArt.ToString()), con);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inserts a new folder at the end of a stack and returns its data, or null on any error.
        /// The returned object mirrors the inserted row; its Documents list starts empty.
        /// </summary>
        public CFolderInfo CreateFolder(OdbcConnection con, string sStackId, string sUserKuerzel, FolderTypes typ, string sFolderVorgabeId)
        {
            CFolderInfo retVal = new CFolderInfo();
            try
            {
                if (con.State != ConnectionState.Open)
                    con.Open();

                retVal.Documents = new List<CDocumentInfo>();
                retVal.Ersteller = sUserKuerzel;
                retVal.ErstelltAm = DateTime.Now;
                // A caller-supplied ID is used as is; otherwise a 32-character hexadecimal GUID
                // without hyphens (format N) is generated.
                if (string.IsNullOrWhiteSpace(sFolderVorgabeId))
                {
                    retVal.Id = Guid.NewGuid().ToString("N");
                }
                else
                {
                    retVal.Id = sFolderVorgabeId;
                }
                // 'M' is the month/day pattern of the current culture, so the name is 'Mappe '
                // followed by the day and month.
                retVal.Name = string.Format("Mappe {0}", DateTime.Now.ToString("M"));
                retVal.ProjectNr = "";
                retVal.StapeId = sStackId;
                retVal.Type = (int)typ;

                OdbcCommand command = new OdbcCommand();
                command.Connection = con;
                command.CommandText = "SELECT MAX(POS) FROM SYS_MAPPEN WHERE STAPEL_ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", sStackId);

                // MAX(POS) of an empty stack comes back as DBNull, whose ToString is empty, so
                // TryParse fails and the folder gets position 1. Otherwise it goes after the
                // highest position; for example, a maximum of 3 gives 4.
                int iPos = 1;
                if (int.TryParse(command.ExecuteScalar().ToString(), out iPos))
                {
                    retVal.Pos = iPos + 1;
                }
                else
                {
                    retVal.Pos = 1;
                }

                // The column list and the eight positional values below must stay aligned.
                command.CommandText = "INSERT INTO SYS_MAPPEN (ID, STAPEL_ID, NAME, POS, ERSTELLT, ERSTELLER, FolderType, PROJEKTNR) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", retVal.Id);
                command.Parameters.AddWithValue("", retVal.StapeId);
                command.Parameters.AddWithValue("", retVal.Name);
                command.Parameters.AddWithValue("", retVal.Pos);
                command.Parameters.AddWithValue("", retVal.ErstelltAm);
                command.Parameters.AddWithValue("", retVal.Ersteller);
                command.Parameters.AddWithValue("", retVal.Type);
                command.Parameters.AddWithValue("", retVal.ProjectNr);
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Callers either test for this null, as AddNewFiles does, or dereference the
                // result, as the parameterless CreateFolder does; that method's catch then reports
                // the exception.
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Reads one folder row into CFolderInfo. Returns null when the row is missing, when
        /// FOLDERTYPE is not an integer, or on any error. A non-numeric POS leaves Pos at its
        /// default, and an unparsable ERSTELLT is replaced by the current time.
        /// </summary>
        public CFolderInfo GetFolder(OdbcConnection con, string Id, bool WithDocuments)
        {
            CFolderInfo retVal = new CFolderInfo();
            retVal.Id = Id;

            try
            {
                if (con.State != ConnectionState.Open)
                    con.Open();

                OdbcCommand command = new OdbcCommand();
                OdbcDataReader reader = null;
                try
                {
                    command = new OdbcCommand("SELECT STAPEL_ID, NAME, POS, ERSTELLT, ERSTELLER, FOLDERTYPE, PROJEKTNR FROM SYS_MAPPEN WHERE ID = ?", con);
                    command.Parameters.AddWithValue("", retVal.Id ?? string.Empty);
                    reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        retVal.StapeId = reader["STAPEL_ID"].ToString();
                        retVal.Name = reader["NAME"].ToString();
                        int iPos = 1;
                        if (int.TryParse(reader["POS"].ToString(), out iPos))
                        {
                            retVal.Pos = iPos;
                        }
                        DateTime dt;
                        if (DateTime.TryParse(reader["ERSTELLT"].ToString(), out dt))
                        {
                            retVal.ErstelltAm = dt;
                        }
                        else
                        {
                            retVal.ErstelltAm = DateTime.Now;
                        }
                        retVal.Ersteller = reader["ERSTELLER"].ToString();
                        int iTyp = 0;
                        if (int.TryParse(reader["FOLDERTYPE"].ToString(), out iTyp))
                        {
                            retVal.Type = iTyp;
                        }
                        else
                        {
                            // The reader is closed before this early return, because only the
                            // inner catch closes it otherwise.
                            reader.Close();
                            return null;
                        }
                        retVal.ProjectNr = reader["PROJEKTNR"].ToString();
                    }
                    else
                    {
                        retVal = null;
                    }
                    reader.Close();
                }
                catch (Exception)
                {
                    if (reader != null)
                    {
                        if (!reader.IsClosed)
                        {
                            reader.Close();
                        }
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Adds uploaded files under a tree node and returns tree nodes for everything created.
        /// Files are first normalized to single-page TIFFs. The destination type then decides
        /// whether they become pages of a document, new documents in a folder, or a new folder of
        /// documents in the current stack.
        /// </summary>
        public ITreeNode[] AddNewFiles(string sDestID, List<FileInfo> listFileNames, NodeType addFileDestination)
        {
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();
            List<FileInfo> finalFilenames = new List<FileInfo>();
            foreach (FileInfo singleOriginalFileInfo in listFileNames)
            {
                string filepath = singleOriginalFileInfo.DirectoryName;
                // Multi-page TIFFs are split into single-page files in the same directory, using
                // AdjustColorType.GreyStage.
                if (ImageHelper.IsMultiTIFF(singleOriginalFileInfo.FullName))
                {
                    string[] retvals = ImageHelper.ConvertMultiTiff(filepath, singleOriginalFileInfo.FullName, AdjustColorType.GreyStage);
                    foreach (string p in retvals)
                        finalFilenames.Add(new FileInfo(p));
                }
                else
                {
                    // The extension is compared without its dot and upper-cased, so '.Tif' and
                    // '.TIFF' both count as TIFF and are used unchanged.
                    if (singleOriginalFileInfo.Extension.Replace(".", "").ToUpper().Equals("TIFF") || singleOriginalFileInfo.Extension.Replace(".", "").ToUpper().Equals("TIF"))
                    {
                        finalFilenames.Add(new FileInfo(singleOriginalFileInfo.FullName));
                    }
                    else if (CHelpers.IsPicture(singleOriginalFileInfo.Extension))
                    {
                        // Other picture types are converted to TIFF next to the original, with the
                        // old extension in brackets; for example, 'scan.jpg' becomes
                        // 'scan(jpg).tif'. Files that are neither TIFF nor pictures are dropped
                        // without notice.
                        string zwString = string.Format("({0})", Path.GetExtension(singleOriginalFileInfo.FullName).Replace(".", ""));
                        string tifname = string.Format("{0}{1}{2}", Path.GetFileNameWithoutExtension(singleOriginalFileInfo.FullName), zwString, ".tif");
                        string newpath = Path.Combine(filepath, tifname);

                        ImageHelper.Convert2TIFF(singleOriginalFileInfo.FullName, newpath, false);
                        finalFilenames.Add(new FileInfo(newpath));
                    }
                }
            }
            List<ITreeNode> newTreeNodes = new List<ITreeNode>();
            try
            {
                // The returned nodes are flat and ordered parent first. PARENT links child nodes
                // created in this call, while the topmost nodes get PARENT null.
                switch (addFileDestination)
                {
                    // The destination is an existing document, so each file becomes one more page
                    // of sDestID.
                    case NodeType.Heftung:
                        {
                            foreach (FileInfo finalFile in finalFilenames)
                            {
                                Uniarchiv.UACommonUD.CPage newPage = Uniarchiv.UACommonUD.CPage.AddNew(this._BaseSystemContext, sDestID, -1, null);
                                // AddNew can return null; the file item is then skipped and no
                                // node is produced for that file.
                                newPage?.AddFileItem(finalFile, DOK_ART.ROHSCAN, _sKuerzel);
                                if (newPage != null)
                                {
                                    PageTreeNode newTreeNode = new PageTreeNode()
                                    {
                                        ANNOTATION = false,
                                        EXPANDED = true,
                                        FULLTEXT = false,
                                        ID = newPage.Data.SYS_ID,
                                        ACTIVE = false,
                                        BUSY = false,
                                        LOADED = true,
                                        MENU_VISIBLE = false,
                                        SELECTED = false,
                                        VISIBLE = true,
                                        OFFSET = 0,
                                        POSITION = newPage.Data.POS,
                                        PARENT = null,
                                        TEXT = newPage.DocFile.Data.DATEINAME,
                                        THUMB = new ThumbItem()
                                    };

                                    newTreeNodes.Add(newTreeNode);
                                }
                            }
                            break;
                        }
                    // The destination is a folder, so each file gets its own new document with a
                    // single page.
                    case NodeType.Mappe:
                        {
                            foreach (FileInfo singleFile in finalFilenames)
                            {
                                CDocumentInfo newHeftung = CreateDocument(_OdbcCon, sDestID, _sKuerzel);
                                if (newHeftung != null)
                                {
                                    DocTreeNode newTreeNode = new DocTreeNode()
                                    {
                                        EXPANDED = true,
                                        ID = newHeftung.Id,
                                        ACTIVE = false,
                                        BUSY = false,
                                        LOADED = true,
                                        MENU_VISIBLE = false,
                                        SELECTED = false,
                                        VISIBLE = true,
                                        OFFSET = 0,
                                        POSITION = newHeftung.Pos,
                                        PARENT = null,
                                        SIGNAL_STATE = Uniarchiv.UACommonUD.ThumbSLightState.INACTIVE,
                                        TEXT = newHeftung.Name,
                                        STAT_ARC = false,
                                        STAT_EXP_DMS = false,
                                        STAT_EXP_FIBU = false,
                                        STAT_GESP = false,
                                    };

                                    newTreeNodes.Add(newTreeNode);

                                    // The page is created with 1 as the position argument in the
                                    // new, still empty document.
                                    Uniarchiv.UACommonUD.CPage newPage = Uniarchiv.UACommonUD.CPage.AddNew(this._BaseSystemContext, newHeftung.Id, 1, null);
                                    newPage?.AddFileItem(singleFile, DOK_ART.ROHSCAN, _sKuerzel);
                                    if (newPage != null)
                                    {
                                        PageTreeNode newPageNode = new PageTreeNode()
                                        {
                                            ANNOTATION = false,
                                            EXPANDED = true,
                                            FULLTEXT = false,
                                            ID = newPage.Data.SYS_ID,
                                            ACTIVE = false,
                                            BUSY = false,
                                            LOADED = true,
                                            MENU_VISIBLE = false,
                                            SELECTED = false,
                                            VISIBLE = true,
                                            OFFSET = 0,
                                            POSITION = newPage.Data.POS,
                                            PARENT = newTreeNode,
                                            TEXT = newPage.DocFile.Data.DATEINAME,
                                            THUMB = new ThumbItem()
                                        };

                                        newTreeNodes.Add(newPageNode);
                                    }
                                }
                            }
                            break;
                        }
                    // The destination is the current stack: one new folder in _sStackUID, and
                    // inside it one document per file. If the folder cannot be created nothing is
                    // added and the result is empty.
                    case NodeType.Stapel:
                        {
                            CFolderInfo newFolder = CreateFolder(_OdbcCon, this._sStackUID, this._sKuerzel, FolderTypes.NORMAL, string.Empty);
                            if (newFolder != null)
                            {
                                FolderTreeNode newFolderNode = new FolderTreeNode()
                                {
                                    EXPANDED = true,
                                    ID = newFolder.Id,
                                    ACTIVE = false,
                                    BUSY = false,
                                    LOADED = true,
                                    MENU_VISIBLE = false,
                                    SELECTED = false,
                                    VISIBLE = true,
                                    OFFSET = 0,
                                    POSITION = newFolder.Pos,
                                    PARENT = null,
                                    TEXT = newFolder.Name
                                };

                                newTreeNodes.Add(newFolderNode);

                                foreach (FileInfo singleFile in finalFilenames)
                                {
                                    CDocumentInfo newHeftung = CreateDocument(_OdbcCon, newFolder.Id, newFolder.Ersteller);
                                    if (newHeftung != null)
                                    {
                                        DocTreeNode newHeftungNode = new DocTreeNode()
                                        {
                                            EXPANDED = true,
                                            ID = newHeftung.Id,
                                            ACTIVE = false,
                                            BUSY = false,
                                            LOADED = true,
                                            MENU_VISIBLE = false,
                                            SELECTED = false,
                                            VISIBLE = true,
                                            OFFSET = 0,
                                            POSITION = newHeftung.Pos,
                                            PARENT = newFolderNode,
                                            SIGNAL_STATE = Uniarchiv.UACommonUD.ThumbSLightState.INACTIVE,
                                            TEXT = newHeftung.Name,
                                            STAT_ARC = false,
                                            STAT_EXP_DMS = false,
                                            STAT_EXP_FIBU = false,
                                            STAT_GESP = false,
                                        };

                                        newTreeNodes.Add(newHeftungNode);

                                        Uniarchiv.UACommonUD.CPage newPage = Uniarchiv.UACommonUD.CPage.AddNew(this._BaseSystemContext, newHeftung.Id, 1, null);
                                        newPage?.AddFileItem(singleFile, DOK_ART.ROHSCAN, _sKuerzel);
                                        if (newPage != null)
                                        {
                                            PageTreeNode newPageNode = new PageTreeNode()
                                            {
                                                ANNOTATION = false,
                                                EXPANDED = true,
                                                FULLTEXT = false,
                                                ID = newPage.Data.SYS_ID,
                                                ACTIVE = false,
                                                BUSY = false,
                                                LOADED = true,
                                                MENU_VISIBLE = false,
                                                SELECTED = false,
                                                VISIBLE = true,
                                                OFFSET = 0,
                                                POSITION = newPage.Data.POS,
                                                PARENT = newHeftungNode,
                                                TEXT = newPage.DocFile.Data.DATEINAME,
                                                THUMB = new ThumbItem()
                                            };

                                            newTreeNodes.Add(newPageNode);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    // Other node types still convert the files above but create nothing.
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return newTreeNodes.ToArray();
        }

        /// <summary>
        /// Inserts a new, empty document named 'Dokument' at the end of a folder, with all status
        /// flags 0 and the signal state INACTIVE. It returns the data written, or null on any
        /// error.
        /// </summary>
        public CDocumentInfo CreateDocument(OdbcConnection con, string FolderId, string UserKuerzel)
        {
            CDocumentInfo retVal = new CDocumentInfo();
            try
            {
                if (con.State != ConnectionState.Open)
                    con.Open();

                retVal.Pages = new List<CPageInfo>();
                retVal.Ersteller = UserKuerzel;
                retVal.ErstelltAm = DateTime.Now;
                retVal.Id = Guid.NewGuid().ToString("N");
                retVal.Name = string.Format("Dokument");
                retVal.MappenId = FolderId;
                retVal.STAT_ARC = 0;
                retVal.STAT_EXP_DMS = 0;
                retVal.STAT_EXP_FIBU = 0;
                retVal.STAT_GESP = 0;
                retVal.FROM_MULTITIFF = 0;
                retVal.HAS_ALL_DATA = 0;
                retVal.ERROR_FLAG = 0;
                retVal.SIGNAL_STATE = (int)ThumbSLightState.INACTIVE;
                retVal.ARCHIVID = "";

                int mandantNrVal = 0;

                OdbcCommand command = new OdbcCommand("", con);
                command.CommandText = @"select SYS_STAPEL.ID, SYS_STAPEL.MANDNR from SYS_MAPPEN
                join SYS_STAPEL on SYS_MAPPEN.STAPEL_ID=SYS_STAPEL.ID
                where SYS_MAPPEN.ID=?";
                command.Parameters.AddWithValue("", FolderId);

                using (OdbcDataReader dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        if (!int.TryParse(dr["MANDNR"].ToString(), out mandantNrVal))
                        {
                            mandantNrVal = -1;
                        }
                    }
                }
                string aroString = string.Empty;
                // A value of 0 (folder row not found) or -1 (MANDNR not numeric) gives an empty
                // ZIELARO. Otherwise the mandant number is padded to eight digits; for example,
                // 1234 gives 'MANDANTEN:00001234:RECHNUNGEN'.
                if (mandantNrVal != -1 && mandantNrVal != 0)
                {
                    aroString = "MANDANTEN:" + mandantNrVal.ToString("00000000") + ":RECHNUNGEN";
                }

                command = new OdbcCommand();
                command.Connection = con;
                // Placed after the folder's highest document position, or at 1 for an empty
                // folder, in the same way as CreateFolder.
                command.CommandText = "SELECT MAX(POS) FROM SYS_DMS_HEFT WHERE MAPPEN_ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", FolderId);
                int iPos = 1;
                if (int.TryParse(command.ExecuteScalar().ToString(), out iPos))
                {
                    retVal.Pos = iPos + 1;
                }
                else
                {
                    retVal.Pos = 1;
                }
                // Seventeen positional values follow in column order. STAPEL_ID is written as an
                // empty string, and the queries in this class reach the stack through MAPPEN_ID.
                command.CommandText = @"INSERT INTO SYS_DMS_HEFT(ID,STAPEL_ID,MAPPEN_ID,NAME,POS,STAT_ARC,STAT_EXP_FIBU,STAT_EXP_DMS,STAT_GESP,FROM_MULTITIFF,HAS_ALL_DATA,ERSTELLT,ERSTELLER,ERROR_FLAG,SIGNAL_STATE,ARCHIVID, ZIELARO) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", retVal.Id);
                command.Parameters.AddWithValue("", "");
                command.Parameters.AddWithValue("", retVal.MappenId);
                command.Parameters.AddWithValue("", retVal.Name);
                command.Parameters.AddWithValue("", retVal.Pos);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", retVal.ErstelltAm);
                command.Parameters.AddWithValue("", retVal.Ersteller);
                command.Parameters.AddWithValue("", 0);
                command.Parameters.AddWithValue("", (int)ThumbSLightState.INACTIVE);
                command.Parameters.AddWithValue("", "");
                command.Parameters.AddWithValue("", aroString);

                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Sets status columns on several documents in one UPDATE. A flag of -1 or below leaves its
        /// column unchanged. The method returns the input IDs, and failures surface as exceptions.
        /// </summary>
        public string[] EditDocumentStateMultiple(string[] sArrDocumentID, int nLocked, int nExportedFibu, int nExportedDms, int nArchived)
        {
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            string sIDs = "";
            string sSetString = "";
            OdbcCommand command = new OdbcCommand();
            command.Connection = this._OdbcCon;

            // One 'ID = ?' per document, joined with OR; the parameters are added in the same
            // order.
            foreach (string sel in sArrDocumentID)
            {
                sIDs += "ID = ? OR ";
                command.Parameters.AddWithValue("", sel ?? string.Empty);
            }

            // Flag values above -1 are written into the SQL as literal integers.
            if (nLocked > -1)
                sSetString += " STAT_GESP = " + nLocked + ",";

            if (nExportedFibu > -1)
                sSetString += " STAT_EXP_FIBU = " + nExportedFibu + ",";

            if (nExportedDms > -1)
                sSetString += " STAT_EXP_DMS = " + nExportedDms + ",";

            if (nArchived > -1)
                sSetString += " STAT_ARC = " + nArchived + ",";

            // Cuts the trailing ' OR ' (four characters) and the trailing comma. This needs at
            // least one ID and at least one flag above -1; otherwise Remove gets a negative index
            // and throws ArgumentOutOfRangeException. Example: two IDs with nLocked 1 and the rest
            // -1 give 'update SYS_DMS_HEFT set  STAT_GESP = 1 WHERE ID = ? OR ID = ?'.
            sIDs = sIDs.Remove(sIDs.Length - 4);
            sSetString = sSetString.Remove(sSetString.Length - 1);

            try
            {
                command.CommandText = "update SYS_DMS_HEFT set " + sSetString + " WHERE " + sIDs;
                command.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }

            return sArrDocumentID;
        }

        /// <summary>
        /// Unlike the multiple variant, this always writes all four columns, so a -1 is stored as
        /// is. An empty ID returns false, and any database error also gives false.
        /// </summary>
        public bool EditDocumentState(string sDocumentId, int nLocked, int nExportedFibu, int nExportedDms, int nArchived)
        {
            ThrowIfNotAuthorized();
            if (string.IsNullOrEmpty(sDocumentId)) return false;

            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                OdbcCommand command = new OdbcCommand();
                command.Connection = this._OdbcCon;
                command.CommandText = "update SYS_DMS_HEFT set STAT_GESP = ?, STAT_EXP_FIBU = ?, STAT_EXP_DMS =?, STAT_ARC = ?    WHERE ID = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", nLocked);
                command.Parameters.AddWithValue("", nExportedFibu);
                command.Parameters.AddWithValue("", nExportedDms);
                command.Parameters.AddWithValue("", nArchived);
                command.Parameters.AddWithValue("", sDocumentId);
                command.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one document row without its pages. Returns null for a null connection, an empty
        /// ID, a missing row or any error.
        /// </summary>
        internal CDocumentInfo GetDocInfoWithoutPages(OdbcConnection con, string sDocumentId)
        {
            CDocumentInfo retVal = null;
            if (con == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(sDocumentId))
            {
                return null;
            }
            OdbcDataReader reader = null;
            try
            {
                string sQry = @"
select 
    SYS_DMS_HEFT.ID as HEFT_ID
    ,SYS_DMS_HEFT.STAPEL_ID as HEFT_STAPEL_ID
    ,SYS_DMS_HEFT.MAPPEN_ID as HEFT_MAPPEN_ID
    ,SYS_DMS_HEFT.NAME as HEFT_NAME
    ,SYS_DMS_HEFT.POS as HEFT_POS
    ,SYS_DMS_HEFT.STAT_ARC as HEFT_STAT_ARC
    ,SYS_DMS_HEFT.STAT_EXP_FIBU as HEFT_STAT_EXP_FIBU
    ,SYS_DMS_HEFT.STAT_EXP_DMS as HEFT_STAT_EXP_DMS
    ,SYS_DMS_HEFT.STAT_GESP as HEFT_STAT_GESP
    ,SYS_DMS_HEFT.FROM_MULTITIFF as HEFT_FROM_MULTITIFF
    ,SYS_DMS_HEFT.HAS_ALL_DATA as HEFT_HAS_ALL_DATA
    ,SYS_DMS_HEFT.ERSTELLT as HEFT_ERSTELLT
    ,SYS_DMS_HEFT.ERSTELLER as HEFT_ERSTELLER
    ,SYS_DMS_HEFT.ERROR_FLAG as HEFT_ERROR_FLAG
    ,SYS_DMS_HEFT.SIGNAL_STATE as HEFT_SIGNAL_STATE
    ,SYS_DMS_HEFT.ARCHIVID as HEFT_ARCHIVID
    ,SYS_DMS_HEFT.ZIELARO as HEFT_ZIELARO
    ,SYS_DMS_HEFT.READ_ONLY as HEFT_READ_ONLY
from SYS_DMS_HEFT 
where SYS_DMS_HEFT.ID = ?";

                if (con.State != ConnectionState.Open)
                    con.Open();
                OdbcCommand command = new OdbcCommand(sQry, con);
                command.Parameters.AddWithValue("", sDocumentId);

                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    retVal = new CDocumentInfo();
                    retVal.Id = reader["HEFT_ID"].ToString();
                    retVal.Name = reader["HEFT_NAME"].ToString();

                    // Direct cast: a NULL or non-Int32 position throws, and the catch turns that
                    // into a null result.
                    retVal.Pos = (int)reader["HEFT_POS"];
                    retVal.ARCHIVID = reader["HEFT_ARCHIVID"].ToString();
                    retVal.Ersteller = reader["HEFT_ERSTELLER"].ToString();
                    DateTime dt;
                    if (DateTime.TryParse(reader["HEFT_ERSTELLT"].ToString(), out dt))
                    {
                        retVal.ErstelltAm = dt;
                    }
                    else
                    {
                        retVal.ErstelltAm = DateTime.Now;
                    }

                    // The remaining numeric flags are parsed through their text and fall back to 0
                    // when NULL or unparsable.
                    int iVal;
                    if (int.TryParse(reader["HEFT_HAS_ALL_DATA"].ToString(), out iVal))
                    {

                        retVal.HAS_ALL_DATA = iVal;
                    }
                    else
                    {
                        retVal.HAS_ALL_DATA = 0;
                    }

                    if (int.TryParse(reader["HEFT_SIGNAL_STATE"].ToString(), out iVal))
                    {
                        retVal.SIGNAL_STATE = iVal;
                    }
                    else
                    {
                        retVal.SIGNAL_STATE = 0;
                    }

                    if (int.TryParse(reader["HEFT_STAT_ARC"].ToString(), out iVal))
                    {
                        retVal.STAT_ARC = iVal;
                    }
                    else
                    {
                        retVal.STAT_ARC = 0;
                    }
                    if (int.TryParse(reader["HEFT_STAT_EXP_DMS"].ToString(), out iVal))
                    {
                        retVal.STAT_EXP_DMS = iVal;
                    }
                    else
                    {
                        retVal.STAT_EXP_DMS = 0;
                    }
                    if (int.TryParse(reader["HEFT_STAT_EXP_FIBU"].ToString(), out iVal))
                    {

                        retVal.STAT_EXP_FIBU = iVal;
                    }
                    else
                    {
                        retVal.STAT_EXP_FIBU = 0;
                    }
                    if (int.TryParse(reader["HEFT_STAT_GESP"].ToString(), out iVal))
                    {
                        retVal.STAT_GESP = iVal;
                    }
                    else
                    {
                        retVal.STAT_GESP = 0;
                    }
                    if (int.TryParse(reader["HEFT_ERROR_FLAG"].ToString(), out iVal))
                    {
                        retVal.ERROR_FLAG = iVal;
                    }
                    else
                    {
                        retVal.ERROR_FLAG = 0;
                    }
                    if (int.TryParse(reader["HEFT_READ_ONLY"].ToString(), out iVal))
                    {

                        retVal.READ_ONLY = iVal;
                    }
                    else
                    {
                        retVal.READ_ONLY = 0;
                    }

                    // Left as an empty list; no page rows are read.
                    retVal.Pages = new List<CPageInfo>();
                }

            }
            catch (Exception)
            {
                retVal = null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Deletes the OCR text item of each page and returns the IDs for which DeleteFileItem
        /// reported success.
        /// </summary>
        public string[] DeletePageOCR(string[] sArrPageID)
        {
            ThrowIfNotAuthorized();
            List<string> OCRDeletedPages = new List<string>();

            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            foreach (string sel in sArrPageID)
            {
                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, sel);

                bool bDelFile = Page.DeleteFileItem(DOK_ART.OCR, this._OdbcCon);
                if (bDelFile == true)
                {
                    OCRDeletedPages.Add(sel);
                }
            }

            return OCRDeletedPages.ToArray();
        }

        /// <summary>
        /// Runs OCR for each page as the authorized user and returns the IDs where CreateOCRText
        /// returned true; the others are missing from the result.
        /// </summary>
        public string[] PageOcr(string[] sArrPageID)
        {
            ThrowIfNotAuthorized();
            List<string> OCRCreatedPages = new List<string>();

            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            foreach (string sel in sArrPageID)
            {
                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, sel);

                bool ret = Page.CreateOCRText(this._sKuerzel, this._OdbcCon, 0);
                if (ret == true)
                {
                    OCRCreatedPages.Add(sel);
                }
            }
            return OCRCreatedPages.ToArray();
        }

        /// <summary>
        /// Finishes an analysis job once the job server reports it done. The job's result folder
        /// then takes the place, in the current stack, of the folder that carries the job ID.
        /// Returns the result folder ID, or an empty result while the job has not finished; server
        /// problems throw.
        /// </summary>
        public StringResult GetAnalyseJob(string sJobID)
        {
            StringResult retVal = new StringResult();

            try
            {
                // The job server's info is read from the database. The two checks below turn an
                // unreachable or shutting-down server into exceptions with user-facing German
                // messages.
                ServerInfo SInfo = Uniarchiv.UACommonUD.UAWCF.GetServerInfo(this._BaseSystemContext.ConContext.ConnStrUD, WCFServerType.JOB, this._BaseSystemContext.ConContext.DbType);
                Uniarchiv.UACommonUD.UAWCF wcf = new Uniarchiv.UACommonUD.UAWCF(SInfo);
                if (!wcf.IsAlive)
                {
                    throw new Exception("Es ist ein Problem beim Zugriff auf den Server aufgetreten.");
                }
                if (wcf.IsShutDown)
                {
                    throw new Exception("Der JobServer wird momentan heruntergefahren, bitte versuchen Sie es zu einem späteren Zeitpunkt erneut.");
                }


                string SystemStackGuid = Uniarchiv.UACommonUD.CSystemStackManager.GetSystemStackGuid(this._BaseSystemContext, UniarchModul.CptManagement);

                using (OdbcConnection Conn = new OdbcConnection(this._BaseSystemContext.ConContext.ConnStrUD))
                {
                    Conn.Open();

                    var jobManager = new Uniarchiv.JobManager(SInfo);

                    Uniarchiv.UAServiceLib.JobInstanceInfo JobInfo = jobManager.GetJobInstanceInfo(sJobID);
                    // Only a finished job changes anything; for other states Result and Error keep
                    // the defaults of a new StringResult.
                    if (JobInfo.Status == JobStatus.FINISHED)
                    {
                        string analyseFolder = JobInfo.FolderID;
                        // The result folder moves into the current stack at the position of the
                        // job folder. Then the job folder row and the job itself are deleted.
                        FolderInfo analyseFolderInfo = UAManagement.Capture.Folder.GetById(analyseFolder, Conn);
                        FolderInfo jobFolderInfo = UAManagement.Capture.Folder.GetById(sJobID, Conn);
                        analyseFolderInfo.STAPEL_ID = this._sStackUID;
                        analyseFolderInfo.POS = jobFolderInfo.POS;
                        UAManagement.Capture.Folder.Modify(analyseFolderInfo, Conn);
                        UAManagement.Capture.Folder.Delete(jobFolderInfo, Conn, false);
                        jobManager.JobDelete(sJobID);

                        retVal.Error = null;
                        retVal.Result = analyseFolder;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Starts archiving of the given document IDs in the current stack. It checks the user and
        /// stack synchronously, returns a success entry for every ID at once, and leaves the real
        /// outcome to messages sent by the background thread. A missing user or stack gives a
        /// single error entry; any exception gives null.
        /// </summary>
        public StringResult[] DoArchiveDocuments(string[] listTreeNodes, int nNodeType, int nModul, int nMandNr, int nKanzlei, int nBetriebsNr, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            List<StringResult> results = new List<StringResult>();
            try
            {
                // The mandant is loaded by number, office and the configured accounting system,
                // and the user with the authorized short name is taken from its users. No match
                // leads to the 'nicht autorisiert' result.
                UserInfo currentUserInfo = UAManagement.BBS.User.GetByMandant(Mandant.GetById(nMandNr, nKanzlei, (int)_BaseSystemContext.ConContext.Fibu, _OdbcCon), this._OdbcCon).Result.Where(singleInfo => singleInfo.KUERZEL == _sKuerzel).FirstOrDefault();
                if (currentUserInfo != null)
                {
                    // The stored password is decrypted so that a full user context can be built
                    // for this user.
                    string sPassword = new Blowfish("BLOWFISH_KEY_PLACEHOLDER").Decrypt(currentUserInfo.PASSWORT);

                    CSystemContext systemContext = new CSystemContext(false);
                    CUserContext userContext = new CUserContext();
                    // The user context is built from this user's short name and decrypted password
                    // under LicenseModel.DOCSPLUS.
                    userContext.Build(systemContext, "MASTER_KEY_PLACEHOLDER", this._sKuerzel, sPassword, LicenseModel.DOCSPLUS);

                    CMandantContext mandantContext = new CMandantContext();
                    using (OdbcConnection con = new OdbcConnection(systemContext.Data.DBContext.ConnStrUD))
                    {
                        con.Open();

                        mandantContext.BuildDataContext(systemContext, userContext, nMandNr, nKanzlei, nBetriebsNr, _OdbcCon);

                        // Stacks are loaded for the requested module and the authorized stack is
                        // looked up by _sStackUID. Its structure is reloaded when not yet loaded,
                        // since archiving works on its documents.
                        CStackManager stackManager = new CStackManager(systemContext, userContext, mandantContext, (UniarchModul)nModul);
                        stackManager.LoadStacksInitial();

                        CStack currentStack = stackManager.GetStackFromID(_sStackUID);
                        if (currentStack != null)
                        {
                            if (!currentStack.IsStructLoaded)
                            {
                                currentStack.Reload();
                            }

                            // Success entries are produced for every ID before any work is done;
                            // the per-ID outcome only arrives through the HTTP messages.
                            foreach (string singleNodeId in listTreeNodes)
                            {
                                results.Add(new StringResult() { Error = null, Result = singleNodeId });
                            }
                            // The second Thread argument is the maximum stack size in bytes. The
                            // lambda calls an async method and discards its Task: the thread runs
                            // until the first await, and the rest of the loop continues in
                            // thread-pool continuations.
                            Thread archivestart = new Thread(() => ArchiveDocument(currentStack, listTreeNodes, sBearerToken, sInstanceServiceUri, nCompleteMessageType), 16000000);
                            archivestart.Start();
                        }
                        else
                        {
                            results.Add(new StringResult() { Error = new CManageError("Der aktuelle Stapel konnte nicht korrekt geladen werden!"), Result = null });
                            return results.ToArray();
                        }
                    }
                }
                else
                {
                    results.Add(new StringResult() { Error = new CManageError("Der aufrufende Nutzer konnte nicht autorisiert werden!"), Result = null });
                    return results.ToArray();
                }

            }
            catch
            {
                // Any exception, including one from building the contexts, yields null instead of
                // an error entry.
                return null;
            }

            return results.ToArray();
        }

        /// <summary>
        /// Archives each document ID and sends one completion message per ID. The message carries
        /// an ArchiveDocumentFinishedEventArgs holding the result, an error text and the node type.
        /// Always returns true; per-document failures are reported only in the messages.
        /// </summary>
        private static async Task<bool> ArchiveDocument(CStack stack, string[] arrDocIDs, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            // tmd and the event-args object are reused for every ID. Each is fully overwritten and
            // serialized before the next iteration changes it.
            TransportMessageData tmd = new TransportMessageData();
            ArchiveDocumentFinishedEventArgs archiveDocumentFinishedEventArgs = new ArchiveDocumentFinishedEventArgs();
            foreach (string singleGuid in arrDocIDs)
            {
                // New session, message and sender IDs for every message.
                tmd.sessionUID = Guid.NewGuid().ToString();
                tmd.messageInfo = new MessageInfo()
                {
                    instanceType = 0,
                    messageType = nCompleteMessageType,
                    messageUID = Guid.NewGuid().ToString(),
                    senderUID = Guid.NewGuid().ToString()
                };
                try
                {
                    // Only the archiving runs under the shared lock; the HTTP send below happens
                    // outside it.
                    lock (_Lock)
                    {
                        CCapUDDocument myCurrentDoc = stack.GetDocumentFromID(singleGuid);
                        if (myCurrentDoc != null)
                        {
                            CCapUDDocument.ArchivierenInternResult result = myCurrentDoc.Archivieren();
                            // OKHEFT and NOTHINGTOARCHIVE both count as success with node type
                            // Heftung. Any other result is reported as a failure with node type
                            // Mappe and the result's name as error code.
                            if (result == CCapUDDocument.ArchivierenInternResult.OKHEFT)
                            {
                                archiveDocumentFinishedEventArgs.bResult = true;
                                archiveDocumentFinishedEventArgs.sError = null;
                                archiveDocumentFinishedEventArgs.sNodeUID = myCurrentDoc.Guid;
                                archiveDocumentFinishedEventArgs.nodeType = NodeType.Heftung;
                            }
                            else if (result == CCapUDDocument.ArchivierenInternResult.NOTHINGTOARCHIVE)
                            {
                                archiveDocumentFinishedEventArgs.bResult = true;
                                archiveDocumentFinishedEventArgs.sError = null;
                                archiveDocumentFinishedEventArgs.sNodeUID = myCurrentDoc.Guid;
                                archiveDocumentFinishedEventArgs.nodeType = NodeType.Heftung;
                            }
                            else
                            {
                                archiveDocumentFinishedEventArgs.bResult = false;
                                archiveDocumentFinishedEventArgs.sError = "Beim Archivieren der Heftung '" + myCurrentDoc.Guid + "' trat ein Fehler auf! Fehlercode: " + result.ToString();
                                archiveDocumentFinishedEventArgs.sNodeUID = myCurrentDoc.Guid;
                                archiveDocumentFinishedEventArgs.nodeType = NodeType.Mappe;
                            }
                        }
                        else
                        {
                            archiveDocumentFinishedEventArgs.bResult = false;
                            archiveDocumentFinishedEventArgs.sError = "Zur übergebenen ID '" + singleGuid + "' konnte keine Mappe gefunden werden!";
                            archiveDocumentFinishedEventArgs.sNodeUID = singleGuid;
                            archiveDocumentFinishedEventArgs.nodeType = NodeType.Mappe;
                        }
                    }
                }
                catch (Exception ex)
                {
                    archiveDocumentFinishedEventArgs.bResult = false;
                    archiveDocumentFinishedEventArgs.sError = "Bei dem Archivieren der Mappe '" + singleGuid + "' trat ein unerwarteter Fehler auf: " + ex.ToString();
                    archiveDocumentFinishedEventArgs.sNodeUID = singleGuid;
                    archiveDocumentFinishedEventArgs.nodeType = NodeType.Mappe;
                }
                tmd.customData = archiveDocumentFinishedEventArgs;

                // One PUT per ID to <sInstanceServiceUri>/api/auth/AppInstance/SendMessage, with
                // the caller's bearer token and the message as JSON. The response is not
                // inspected.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sBearerToken);

                    var content = new StringContent(JsonConvert.SerializeObject(tmd), Encoding.UTF8, "application/json");
                    await client.PutAsync(sInstanceServiceUri + "/api/auth/AppInstance/SendMessage", content);
                }
            }
            return true;
        }

        /// <summary>
        /// Same setup and immediate reply as DoArchiveDocuments. Field validation is enabled on the
        /// system context before the mandant context is built. The node type is passed on so the
        /// background thread knows whether the IDs are documents, folders or the stack.
        /// </summary>
        public StringResult[] DoDataExtraction(string[] listTreeNodes, int nNodeType, int nModul, int nMandNr, int nKanzlei, int nBetriebsNr, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            List<StringResult> results = new List<StringResult>();
            try
            {
                UserInfo currentUserInfo = UAManagement.BBS.User.GetByMandant(Mandant.GetById(nMandNr, nKanzlei, (int)_BaseSystemContext.ConContext.Fibu, _OdbcCon), this._OdbcCon).Result.Where(singleInfo => singleInfo.KUERZEL == _sKuerzel).FirstOrDefault();
                if (currentUserInfo != null)
                {
                    string sPassword = new Blowfish("BLOWFISH_KEY_PLACEHOLDER").Decrypt(currentUserInfo.PASSWORT);

                    CSystemContext systemContext = new CSystemContext(false);
                    CUserContext userContext = new CUserContext();
                    userContext.Build(systemContext, "MASTER_KEY_PLACEHOLDER", this._sKuerzel, sPassword, LicenseModel.DOCSPLUS);

                    CMandantContext mandantContext = new CMandantContext();
                    systemContext.Data.EnableFieldValidation = true;
                    mandantContext.BuildDataContext(systemContext, userContext, nMandNr, nKanzlei, nBetriebsNr, _OdbcCon);

                    CStackManager stackManager = new CStackManager(systemContext, userContext, mandantContext, (UniarchModul)nModul);
                    stackManager.LoadStacksInitial();

                    CStack currentStack = stackManager.GetStackFromID(_sStackUID);
                    if (currentStack != null)
                    {
                        if (!currentStack.IsStructLoaded)
                        {
                            currentStack.Reload();
                        }

                        foreach (string singleNodeId in listTreeNodes)
                        {
                            results.Add(new StringResult() { Error = null, Result = singleNodeId });
                        }
                        // The stack manager is passed as well, because document IDs are resolved
                        // through it rather than through the stack.
                        Thread extractstart = new Thread(() => ExtractData(nNodeType, currentStack, stackManager, listTreeNodes, sBearerToken, sInstanceServiceUri, nCompleteMessageType), 16000000);
                        extractstart.Start();
                    }
                    else
                    {
                        results.Add(new StringResult() { Error = new CManageError("Der aktuelle Stapel konnte nicht korrekt geladen werden!"), Result = null });
                        return results.ToArray();
                    }
                }
                else
                {
                    results.Add(new StringResult() { Error = new CManageError("Der aufrufende Nutzer konnte nicht autorisiert werden!"), Result = null });
                    return results.ToArray();
                }
            }
            catch
            {
                return null;
            }

            return results.ToArray();
        }

        /// <summary>
        /// Runs data extraction for each ID according to nNodeType and sends one completion message
        /// per ID, in the same way as ArchiveDocument. Always returns true.
        /// </summary>
        private static async Task<bool> ExtractData(int nNodeType, CStack stack, CStackManager stackManager, string[] arrNodeIDs, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            TransportMessageData tmd = new TransportMessageData();
            foreach (string singleGuid in arrNodeIDs)
            {
                tmd.sessionUID = Guid.NewGuid().ToString();
                tmd.messageInfo = new MessageInfo()
                {
                    instanceType = 0,
                    messageType = nCompleteMessageType,
                    messageUID = Guid.NewGuid().ToString(),
                    senderUID = Guid.NewGuid().ToString()
                };

                // A fresh event-args object per ID. For a node type not handled below it is sent
                // with its default values.
                DataExtractionFinishedEventArgs dataExtractionFinishedEventArgs = new DataExtractionFinishedEventArgs();

                lock (_Lock)
                {
                    switch ((NodeType)nNodeType)
                    {
                        // Page and Heftung IDs are both resolved through
                        // stackManager.GetDocumentFromID and analysed as a whole document,
                        // reported with node type Heftung.
                        case NodeType.Page:
                        case NodeType.Heftung:
                            {
                                try
                                {
                                    CCapUDDocument myCurrentDoc = stackManager.GetDocumentFromID(singleGuid);
                                    if (myCurrentDoc != null)
                                    {
                                        myCurrentDoc.Analyse();
                                        dataExtractionFinishedEventArgs.bResult = true;
                                        dataExtractionFinishedEventArgs.sError = null;
                                        dataExtractionFinishedEventArgs.sNodeUID = myCurrentDoc.Guid;
                                        dataExtractionFinishedEventArgs.nodeType = NodeType.Heftung;
                                    }
                                    else
                                    {
                                        dataExtractionFinishedEventArgs.bResult = false;
                                        dataExtractionFinishedEventArgs.sError = "Zur übergebenen ID '" + singleGuid + "' konnte kein Dokument gefunden werden!";
                                        dataExtractionFinishedEventArgs.sNodeUID = singleGuid;
                                        dataExtractionFinishedEventArgs.nodeType = NodeType.Heftung;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    dataExtractionFinishedEventArgs.bResult = false;
                                    dataExtractionFinishedEventArgs.sError = "Bei der Datenextraktion der Heftung '" + singleGuid + "' trat ein unerwarteter Fehler auf: " + ex.ToString();
                                    dataExtractionFinishedEventArgs.sNodeUID = singleGuid;
                                    dataExtractionFinishedEventArgs.nodeType = NodeType.Heftung;
                                }
                                break;
                            }
                        case NodeType.Mappe:
                            {
                                try
                                {
                                    CFolder myCurrentFolder = stack.GetFolderFromID(singleGuid);
                                    if (myCurrentFolder != null)
                                    {
                                        myCurrentFolder.DataExtraction();
                                        dataExtractionFinishedEventArgs.bResult = true;
                                        dataExtractionFinishedEventArgs.sError = null;
                                        dataExtractionFinishedEventArgs.sNodeUID = myCurrentFolder.Guid;
                                        dataExtractionFinishedEventArgs.nodeType = NodeType.Mappe;
                                    }
                                    else
                                    {
                                        dataExtractionFinishedEventArgs.bResult = false;
                                        dataExtractionFinishedEventArgs.sError = "Zur übergebenen ID '" + singleGuid + "' konnte keine Mappe gefunden werden!";
                                        dataExtractionFinishedEventArgs.sNodeUID = singleGuid;
                                        dataExtractionFinishedEventArgs.nodeType = NodeType.Mappe;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    dataExtractionFinishedEventArgs.bResult = false;
                                    dataExtractionFinishedEventArgs.sError = "Bei der Datenextraktion der Mappe '" + singleGuid + "' trat ein unerwarteter Fehler auf: " + ex.ToString();
                                    dataExtractionFinishedEventArgs.sNodeUID = singleGuid;
                                    dataExtractionFinishedEventArgs.nodeType = NodeType.Mappe;
                                }
                                break;
                            }
                        // For a stack node the ID is not used for any lookup. The loaded stack
                        // itself is processed once per ID in the list and reported with the
                        // stack's Guid.
                        case NodeType.Stapel:
                            {
                                try
                                {
                                    stack.DataExtraction();
                                    dataExtractionFinishedEventArgs.bResult = true;
                                    dataExtractionFinishedEventArgs.sError = null;
                                    dataExtractionFinishedEventArgs.sNodeUID = stack.Guid;
                                    dataExtractionFinishedEventArgs.nodeType = NodeType.Stapel;
                                }
                                catch (Exception ex)
                                {
                                    dataExtractionFinishedEventArgs.bResult = false;
                                    dataExtractionFinishedEventArgs.sError = "Bei der Datenextraktion des Stapels '" + singleGuid + "' trat ein unerwarteter Fehler auf: " + ex.ToString();
                                    dataExtractionFinishedEventArgs.sNodeUID = singleGuid;
                                    dataExtractionFinishedEventArgs.nodeType = NodeType.Stapel;
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }

                tmd.customData = dataExtractionFinishedEventArgs;

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sBearerToken);

                    var content = new StringContent(JsonConvert.SerializeObject(tmd), Encoding.UTF8, "application/json");
                    await client.PutAsync(sInstanceServiceUri + "/api/auth/AppInstance/SendMessage", content);
                }
            }
            return true;
        }

        /// <summary>
        /// Analyses folders of the current stack in the background. Setup and reply follow
        /// DoDataExtraction, and each folder ID is answered at once as a success.
        /// </summary>
        public StringResult[] DoAnalyse(string[] sFolderIDs, int nModul, int nMandNr, int nKanzlei, int nBetriebsNr, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            List<StringResult> listAnalysedFolders = new List<StringResult>();
            try
            {
                UserInfo currentUserInfo = UAManagement.BBS.User.GetByMandant(Mandant.GetById(nMandNr, nKanzlei, (int)_BaseSystemContext.ConContext.Fibu, _OdbcCon), this._OdbcCon).Result.Where(singleInfo => singleInfo.KUERZEL == _sKuerzel).FirstOrDefault();
                if (currentUserInfo != null)
                {
                    string sPassword = new Blowfish("BLOWFISH_KEY_PLACEHOLDER").Decrypt(currentUserInfo.PASSWORT);

                    CSystemContext systemContext = new CSystemContext(false);
                    CUserContext userContext = new CUserContext();
                    userContext.Build(systemContext, "MASTER_KEY_PLACEHOLDER", this._sKuerzel, sPassword, LicenseModel.DOCSPLUS);

                    CMandantContext mandantContext = new CMandantContext();
                    systemContext.Data.EnableFieldValidation = true;
                    mandantContext.BuildDataContext(systemContext, userContext, nMandNr, nKanzlei, nBetriebsNr, _OdbcCon);

                    CStackManager stackManager = new CStackManager(systemContext, userContext, mandantContext, (UniarchModul)nModul);
                    stackManager.LoadStacksInitial();

                    CStack currentStack = stackManager.GetStackFromID(this._sStackUID);
                    if (currentStack != null)
                    {
                        if (!currentStack.IsStructLoaded)
                        {
                            currentStack.Reload();
                        }

                        foreach (string singleNodeId in sFolderIDs)
                        {
                            listAnalysedFolders.Add(new StringResult() { Error = null, Result = singleNodeId });
                        }

                        Thread analysestart = new Thread(() => AnalyseFolder(listAnalysedFolders, currentStack, sFolderIDs, sBearerToken, sInstanceServiceUri, nCompleteMessageType), 16000000);
                        analysestart.Start();
                    }
                    else
                    {
                        listAnalysedFolders.Add(new StringResult() { Error = new CManageError("Der aktuelle Stapel konnte nicht korrekt geladen werden!"), Result = null });
                        return listAnalysedFolders.ToArray();
                    }
                }
                else
                {
                    listAnalysedFolders.Add(new StringResult() { Error = new CManageError("Der aufrufende Nutzer konnte nicht autorisiert werden!"), Result = null });
                    return listAnalysedFolders.ToArray();
                }
            }
            catch
            {
                return null;
            }
            return listAnalysedFolders.ToArray();
        }

        /// <summary>
        /// Runs Analyse on each folder under the shared lock and sends one message per folder ID.
        /// The success message carries the requested ID rather than the folder's Guid.
        /// </summary>
        private static async Task<bool> AnalyseFolder(List<StringResult> lstAnalysedFolders, CStack stack, string[] arrFolderIDs, string sBearerToken, string sInstanceServiceUri, int nCompleteMessageType)
        {
            TransportMessageData tmd = new TransportMessageData();
            foreach (string singleFolderId in arrFolderIDs)
            {
                tmd.sessionUID = Guid.NewGuid().ToString();
                tmd.messageInfo = new MessageInfo()
                {
                    instanceType = 0,
                    messageType = nCompleteMessageType,
                    messageUID = Guid.NewGuid().ToString(),
                    senderUID = Guid.NewGuid().ToString()
                };

                AnalyseFinishedEventArgs analyseFinishedEventArgs = new AnalyseFinishedEventArgs();
                try
                {
                    lock (_Lock)
                    {
                        CFolder myCurrentFolder = stack.GetFolderFromID(singleFolderId);
                        if (myCurrentFolder != null)
                        {
                            myCurrentFolder.Analyse();
                            analyseFinishedEventArgs.bResult = true;
                            analyseFinishedEventArgs.sError = null;
                            analyseFinishedEventArgs.sNodeUID = singleFolderId;
                            analyseFinishedEventArgs.nodeType = NodeType.Mappe;
                        }
                        else
                        {
                            analyseFinishedEventArgs.bResult = false;
                            analyseFinishedEventArgs.sError = "Zur übergebenen ID '" + singleFolderId + "' konnte keine Mappe gefunden werden!";
                            analyseFinishedEventArgs.sNodeUID = singleFolderId;
                            analyseFinishedEventArgs.nodeType = NodeType.Mappe;
                        }
                    }
                }
                catch (Exception ex)
                {
                    analyseFinishedEventArgs.bResult = false;
                    analyseFinishedEventArgs.sError = "Bei der Analyse der Mappe '" + singleFolderId + "' trat ein unerwarteter Fehler auf: " + ex.ToString();
                    analyseFinishedEventArgs.sNodeUID = singleFolderId;
                    analyseFinishedEventArgs.nodeType = NodeType.Mappe;
                }
                tmd.customData = analyseFinishedEventArgs;

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sBearerToken);

                    var content = new StringContent(JsonConvert.SerializeObject(tmd), Encoding.UTF8, "application/json");
                    await client.PutAsync(sInstanceServiceUri + "/api/auth/AppInstance/SendMessage", content);
                }
            }
            return true;
        }

        /// <summary>
        /// Processes one folder: documents that are neither locked nor read-only get OCR text for
        /// every page, which is copied into a new per-user temp directory. Those documents are then
        /// removed along with their booking and index rows. Locked or read-only documents are
        /// renumbered 1, 2, 3 in folder order. Rules passed to GetBarcode come from the mandant
        /// mask, or from the global mask when the mandant mask yields none.
        /// </summary>
        private bool DoAnalyse(string sFolderID, int nMandNr, int nKanzlei)
        {
            ThrowIfNotAuthorized();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();
            // Directories and mask loading use the global settings' context, while page loading
            // uses the instance's context.
            CBaseSystemContext baseSystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            UAManagement.Capture.Stapel.GetById(this._sStackUID, _OdbcCon);
            // Unique temp directory: DEF_TMP\<short name>\<32-hex GUID>.
            string tmpDirName = baseSystemContext.Dirs.DEF_TMP + @"\" + _sKuerzel + @"\" + Guid.NewGuid().ToString("N");
            if (!System.IO.Directory.Exists(tmpDirName))
            {
                System.IO.Directory.CreateDirectory(tmpDirName);
            }
            List<string> OCRFiles = new List<string>();

            List<Uniarchiv.UACommonUD.RuleData> arrRuleDatas = null;
            // Rules of type 22 are read from the mandant mask first; an empty result falls back to
            // the global mask.
            Uniarchiv.UACommonUD.Mask betrMaske = Uniarchiv.UACommonUD.Mask.LoadOrCreateMandGlbMask(baseSystemContext.ConContext.ConnStrUD, _sKuerzel, nMandNr, nKanzlei, false);
            if (betrMaske != null)
            {
                betrMaske.LoadRulesFromDB(baseSystemContext.ConContext.ConnStrUD);
                arrRuleDatas = betrMaske.GetRules(22);

                if (arrRuleDatas == null || arrRuleDatas.Count == 0)
                {
                    betrMaske = Uniarchiv.UACommonUD.Mask.LoadOrCreateGlbMask(baseSystemContext.ConContext.ConnStrUD, _sKuerzel, false);
                    if (betrMaske != null)
                    {
                        betrMaske.LoadRulesFromDB(baseSystemContext.ConContext.ConnStrUD);
                        arrRuleDatas = betrMaske.GetRules(22);
                    }
                }
            }

            string strFilelist = string.Empty;
            List<string> Successlist = new List<string>();
            int iPos = 0;
            int iDelta = 0;
            int newIPos = 1;
            List<CDocumentInfo> docInfos = this.GetFolder(_OdbcCon, sFolderID, true).Documents;
            foreach (CDocumentInfo singleDoc in docInfos)
            {
                // STAT_GESP and READ_ONLY hold integers, and Convert.ToBoolean counts any non-zero
                // value as set.
                if (!Convert.ToBoolean(singleDoc.STAT_GESP) && !Convert.ToBoolean(singleDoc.READ_ONLY))
                {
                    Successlist.Add(singleDoc.Id);
                    // ocr hole jede seite
                    foreach (CPageInfo singlePage in singleDoc.Pages)
                    {
                        Uniarchiv.UACommonUD.CPage tmpPage = Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, singlePage.Id);
                        if (tmpPage.FullTextFile == null)
                        {
                            tmpPage.CreateOCRText(_sKuerzel, _OdbcCon, 0);
                        }
                        if (tmpPage.FullTextFile != null)
                        {
                            UA_BYTEFILE ba = tmpPage.FullTextFile.GetFile();
                            // Each page's text is written as <text file SYS_ID>.txt into the temp
                            // directory.
                            File.WriteAllBytes(tmpDirName + "\\" + tmpPage.FullTextFile.Data.SYS_ID + ".txt", ba.FileBytes);
                            strFilelist += tmpPage.FullTextFile.Data.SYS_ID + "\0";
                            iDelta++;
                        }

                        if (arrRuleDatas != null && arrRuleDatas.Count > 0)
                        {
                            string barcodeValue = string.Empty;
                            Barcode singleBarCode = tmpPage.GetBarcode(arrRuleDatas.ToArray());
                            if (singleBarCode != null && !string.IsNullOrEmpty(singleBarCode.sValue))
                            {
                                barcodeValue = singleBarCode.sValue;
                            }

                            OCRFiles.Add(barcodeValue);
                        }

                        iPos++;
                    }
                }
                else
                {
                    // Kept documents get consecutive positions starting at 1. The UPDATE also
                    // requires the old POS, so a row whose position changed in the meantime is
                    // left alone; errors are ignored.
                    int iWeiter = 0;
                    if (iDelta > 0)
                    {
                        strFilelist += "\0";
                        iWeiter = 0;
                        strFilelist = "";
                        OCRFiles.Clear();
                    }
                    newIPos += iWeiter;
                    using (OdbcCommand command = new OdbcCommand("UPDATE SYS_DMS_HEFT SET POS = ? WHERE ID = ? AND POS = ?", _OdbcCon))
                    {
                        command.Parameters.AddWithValue("", newIPos);
                        command.Parameters.AddWithValue("", singleDoc.Id ?? string.Empty);
                        command.Parameters.AddWithValue("", singleDoc.Pos);
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {

                        }
                    }
                    newIPos++;
                }
            }

            // Each document taken for processing is removed: its BuWk entries, its row, its
            // SYS_INDEX rows, its CapIndexCollection entries and both booking tables.
            if (Successlist.Count > 0)
            {
                strFilelist += "\0";
                foreach (string singleID in Successlist)
                {
                    UAManagement.Wawi.BuWk.DeleteByDocUID(singleID, _OdbcCon);
                    OdbcCommand cmd = new OdbcCommand("DELETE FROM SYS_DMS_HEFT WHERE ID = ?", _OdbcCon);
                    cmd.Parameters.AddWithValue("", singleID ?? string.Empty);
                    cmd.ExecuteNonQuery();
                    cmd.CommandTimeout = 60;
                    OdbcCommand cmdIndex = new OdbcCommand("DELETE FROM SYS_INDEX WHERE HEFT_ID = ?", _OdbcCon);
                    cmdIndex.Parameters.AddWithValue("", singleID ?? string.Empty);
                    cmdIndex.ExecuteNonQuery();
                    CapIndexCollection.DeleteAll(singleID, _BaseSystemContext, _OdbcCon);
                    OdbcCommand cmdBuMain = new OdbcCommand("DELETE FROM SYS_BU_MAIN WHERE HEFT_ID = ?", _OdbcCon);
                    cmdBuMain.Parameters.AddWithValue("", singleID ?? string.Empty);
                    cmdBuMain.ExecuteNonQuery();
                    OdbcCommand cmdBuSplit = new OdbcCommand("DELETE FROM SYS_BU_SPLIT WHERE HEFT_ID = ?", _OdbcCon);
                    cmdBuSplit.Parameters.AddWithValue("", singleID ?? string.Empty);
                    cmdBuSplit.ExecuteNonQuery();
                }

                CFolderInfo folder = GetFolder(_OdbcCon, sFolderID, true);
                DirectoryInfo TmpDir = new DirectoryInfo(tmpDirName);
            }
            return true;
        }

        /// <summary>
        /// Guard wrapper around Aufteilungsregeln. It does nothing for a document without pages or
        /// a locked one, opens the instance connection and discards the split result.
        /// </summary>
        private void ManagedPKDataExtraction(CDocumentInfo docInfo, long nPKNr, SysDocIndex udDocIdx, DirectoryInfo TmpDir, int nMandNr, int nKanzlei, int nBetriebNr)
        {
            if (docInfo.Pages.Count == 0) return;

            if (Convert.ToBoolean(docInfo.STAT_GESP)) return;

            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            this.Aufteilungsregeln(docInfo, nPKNr, udDocIdx, this._OdbcCon, TmpDir, nMandNr, nKanzlei, nBetriebNr);
        }

        /// <summary>
        /// Rebuilds the split bookings (SYS_BU_SPLIT) of one document from OCR rule matches. Old
        /// splits are deleted first, and the mask is chosen by invoice kind. Rules of type 24 are
        /// matched against each page's OCR text, and every match with a non-zero gross amount
        /// becomes one row with gross, net and rate. Returns false on the first failure; rows
        /// inserted before it stay.
        /// </summary>
        private bool Aufteilungsregeln(CDocumentInfo docInfo, long nKrediNr, SysDocIndex udDocIdx, OdbcConnection conn, DirectoryInfo OcrDir, int nMandNr, int nKanzlei, int nBetriebNr)
        {
            if (docInfo.Pages.Count == 0) return false;
            if (Convert.ToBoolean(docInfo.STAT_GESP)) return false;

            if (conn.State != ConnectionState.Open)
                conn.Open();

            OdbcCommand cmdSplit = new OdbcCommand();
            cmdSplit.Connection = conn;

            try
            {
                // Deleting first makes a rerun replace the earlier split rows instead of adding to
                // them.
                cmdSplit.CommandText = "DELETE FROM SYS_BU_SPLIT WHERE HEFT_ID = ?";
                cmdSplit.Parameters.AddWithValue("", docInfo.Id ?? string.Empty);
                cmdSplit.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }

            Uniarchiv.UACommonUD.Mask mask = null;

            string sRuleName = udDocIdx.GetIndexField("INIDATEI");
            // An INIDATEI value of exactly 17 characters that starts with 'ausgangsrechnung' (16
            // letters, any case) selects the outgoing-invoice mask, and its last character is the
            // invoice kind. For example, 'Ausgangsrechnung2' gives 2. A non-digit last character
            // makes TryParse set nRA to 0, not 1. All other values select the creditor mask for
            // nKrediNr.
            if (!String.IsNullOrEmpty(sRuleName) &&
                sRuleName.Length == 17 &&
                udDocIdx.GetIndexField("INIDATEI").ToLower().StartsWith("ausgangsrechnung"))
            {
                string rechnungsArt = sRuleName.Substring(sRuleName.Length - 1, 1);
                int nRA = 1;
                int.TryParse(rechnungsArt, out nRA);
                if (Uniarchiv.UACommonUD.Mask.LoadMaskOutgoingInvoiceRechnungen(_BaseSystemContext.ConContext.ConnStrUD, nMandNr, nKanzlei, this._sKuerzel, nRA, false, out mask) != Uniarchiv.UACommonUD.Mask.OperationResult.OK)
                {
                    return false;
                }
            }
            else
            {
                if (Uniarchiv.UACommonUD.Mask.LoadKreditorMaskRechnungen(_BaseSystemContext.ConContext.ConnStrUD, this._sKuerzel, nMandNr, nKanzlei, nKrediNr, false, out mask) != Uniarchiv.UACommonUD.Mask.OperationResult.OK)
                {
                    return false;
                }
            }

            // Only rules of type 24 are loaded; a failure to load them ends the method with false.
            if (!mask.LoadRulesFromDB(this._BaseSystemContext.ConContext.ConnStrUD, 24))
            {
                return false;
            }

            // One rule processor, rooted at DEF_ROOT, serves all pages.
            RuleProcessingOCR rp = new RuleProcessingOCR(_BaseSystemContext.Dirs.DEF_ROOT);
            foreach (CPageInfo singlePageInfo in docInfo.Pages)
            {
                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, singlePageInfo.Id);
                if (Page.FullTextFile == null)
                {
                    Page.CreateOCRText(this._sKuerzel, conn, 0);
                }
                // OCR text files are named <text SYS_ID>.txt in OcrDir and written only once, so
                // an existing file is reused. A page still without OCR text gets an empty path,
                // and File.Exists("") is false, so the method then returns false.
                string ocrFilePath = Page.FullTextFile != null ? Path.Combine(OcrDir.FullName, Page.FullTextFile.Data.SYS_ID + ".txt") : string.Empty;
                if (Page.FullTextFile != null && !File.Exists(ocrFilePath))
                {
                    UA_BYTEFILE ba = Page.FullTextFile.GetFile();
                    File.WriteAllBytes(ocrFilePath, ba.FileBytes);
                }

                if (!File.Exists(ocrFilePath))
                {
                    return false;
                }
                List<RuleMatchResult> results = rp.MatchRuleTypeToPage(24, mask, false, new OCRPageRuleInfo(ocrFilePath));
                // Split numbers restart at 0 on every page.
                int nSplitNr = 0;
                if (results != null)
                {
                    foreach (RuleMatchResult singleResult in results)
                    {
                        string sResult = singleResult.Text;
                        // The match's rule is cast to RuleDataSplit. Its BetragTyp decides whether
                        // the matched text is parsed as gross (B), net (N) or tax (U).
                        RuleDataSplit ruleDataSplit = (RuleDataSplit)mask.GetRule(singleResult.RuleID);

                        double dNetto = 0.0;
                        double dBrutto = 0.0;
                        double dUst = 0.0;
                        double dMultiplier = 0.0;
                        double dCreditDebitMultiplicator = -1.0;

                        // Sign rule: account type 'K' makes amounts negative and anything else
                        // positive. SYS_GUT '1' flips the sign, and G_I_N '1' flips it back.
                        // Example: 'K' with SYS_GUT '1' gives +1, and with G_I_N '1' as well it
                        // gives -1.
                        if (udDocIdx.GetIndexField("SYS_KTO_ART") == "K")
                        {
                            dCreditDebitMultiplicator = -1.0;
                        }
                        else
                        {
                            dCreditDebitMultiplicator = +1.0;
                        }

                        if (udDocIdx.GetIndexField("SYS_GUT") == "1")
                        {
                            dCreditDebitMultiplicator *= -1.0;

                            if (udDocIdx.GetIndexField("G_I_N") == "1")
                            {
                                dCreditDebitMultiplicator *= -1.0;
                            }
                        }

                        switch (ruleDataSplit.BetragTyp)
                        {
                            case BetragTyp.B:
                                {
                                    // Double.TryParse here uses the current thread culture, not
                                    // the context culture used further down.
                                    if (Double.TryParse(sResult, out dBrutto))
                                    {
                                        // Negativer Betrag? Retoure?
                                        double dSign = Math.Sign(dBrutto);
                                        // Example: text '119', MW 19 and account type 'K' give
                                        // brutto -119 and netto -119/1.19, about -100. The
                                        // rounding turns this into -100.00, and the tax becomes
                                        // -19.00.
                                        dBrutto = dBrutto * dCreditDebitMultiplicator;

                                        dMultiplier = (1.0 + (ruleDataSplit.MW / 100.0));
                                        dNetto = dBrutto / dMultiplier;
                                        // Adding 0.5 with the sign of the result and truncating
                                        // through the Int32 cast rounds to cents, half away from
                                        // zero. The cast limits this to amounts whose cent value
                                        // fits Int32, about ±21.4 million.
                                        dNetto = (Int32)((dNetto * 100) + (0.5 * dCreditDebitMultiplicator * dSign)) / 100.0;

                                        // Formatting with two decimals and parsing back in the
                                        // context culture normalizes the value to what would
                                        // print; a failed parse sets it to 0.
                                        if (!Double.TryParse(dNetto.ToString("F02", _BaseSystemContext.CurrentCultureInfo), System.Globalization.NumberStyles.Float, _BaseSystemContext.CurrentCultureInfo, out dNetto))
                                        {
                                            dNetto = 0.00;
                                        }

                                        // Tax is derived as gross minus net.
                                        dUst = dBrutto - dNetto;
                                    }
                                }
                                break;
                            case BetragTyp.N:
                                {
                                    // Net is parsed and gross derived the same way. For example,
                                    // netto 100 with MW 19 and a positive sign gives brutto 119.00
                                    // and tax 19.00.
                                    if (Double.TryParse(sResult, out dNetto))
                                    {
                                        double dSign = Math.Sign(dNetto);
                                        dNetto = dNetto * dCreditDebitMultiplicator;

                                        dMultiplier = (1.0 + (ruleDataSplit.MW / 100.0));
                                        dBrutto = dNetto * dMultiplier;
                                        dBrutto = (Int32)((dBrutto * 100) + (0.5 * dCreditDebitMultiplicator * dSign)) / 100.0;

                                        if (!Double.TryParse(dBrutto.ToString("F02", _BaseSystemContext.CurrentCultureInfo), System.Globalization.NumberStyles.Float, _BaseSystemContext.CurrentCultureInfo, out dBrutto))
                                        {
                                            dBrutto = 0.00;
                                        }

                                        dUst = dBrutto - dNetto;
                                    }
                                }
                                break;
                            case BetragTyp.U:
                                {
                                    // Tax only: net and gross stay 0, so the gross guard below
                                    // inserts no row for such a match.
                                    if (Double.TryParse(sResult, out dUst))
                                    {
                                        dNetto = 0.00;
                                        dBrutto = 0.00;
                                    }
                                }
                                break;
                            case BetragTyp.Unknown:
                                {
                                    // nichts
                                }
                                break;
                        }

                        string sInsertQry = "INSERT INTO SYS_BU_SPLIT (HEFT_ID, SL_BU, GKONTO, BUTEXT, KOST1, KOST2, BRUTTO, NETTO, MWST, SPLITNR, UKNR, GKONTO_BEZ_, BU_SLPIT_GUID, KST) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                        string sSachkontentext = string.Empty;

                        bool bIsMandantenKonto = false;
                        // The account description is fetched only when GKonto > 0; otherwise an
                        // empty text is stored.
                        if (this._BaseSystemContext.ConContext.Fibu == FIBU.DATEV)
                        {
                            bIsMandantenKonto = true;
                        }
                        else
                        {
                            bIsMandantenKonto = false;
                        }

                        if (bIsMandantenKonto)
                        {
                            if (ruleDataSplit.GKonto > 0)
                            {
                                if (ruleDataSplit.UKNR > -1)
                                {
                                    sSachkontentext = CKonten.GetSachkontoDescription(_BaseSystemContext, ruleDataSplit.GKonto, ruleDataSplit.UKNR, nMandNr, nKanzlei, nBetriebNr);
                                }
                                else
                                {
                                    sSachkontentext = CKonten.GetSachkontoDescription(_BaseSystemContext, ruleDataSplit.GKonto, ruleDataSplit.UKNR, nMandNr, nKanzlei, nBetriebNr);
                                }
                            }
                        }
                        else
                        {
                            if (ruleDataSplit.GKonto > 0)
                            {
                                sSachkontentext = CKonten.GetSachkontoDescription(_BaseSystemContext, ruleDataSplit.GKonto, ruleDataSplit.UKNR, nMandNr, nKanzlei, nBetriebNr);
                            }
                        }

                        try
                        {
                            // Half-cent threshold: matches with zero gross amount are skipped and
                            // do not consume a split number.
                            if (Math.Abs(dBrutto) > 0.005)  // wenn der Betrag nicht 0 bzw NULL ist
                            {
                                cmdSplit.Parameters.Clear();
                                cmdSplit.CommandText = sInsertQry;
                                cmdSplit.Parameters.AddWithValue("", docInfo.Id);
                                // The BU key is written as two digits, for example 3 as '03'; a
                                // negative key is stored as empty text.
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.BU > -1 ? ruleDataSplit.BU.ToString("00") : "");
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.GKonto);
                                cmdSplit.Parameters.AddWithValue("", "");
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.Kost1 ?? "");
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.Kost2 ?? "");
                                cmdSplit.Parameters.AddWithValue("", dBrutto);
                                cmdSplit.Parameters.AddWithValue("", dNetto);
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.MW);
                                cmdSplit.Parameters.AddWithValue("", nSplitNr);
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.UKNR);
                                cmdSplit.Parameters.AddWithValue("", sSachkontentext);
                                cmdSplit.Parameters.AddWithValue("", System.Guid.NewGuid().ToString("N"));
                                // Fourteen values in column order; the last column receives the
                                // BetragTyp name.
                                cmdSplit.Parameters.AddWithValue("", ruleDataSplit.BetragTyp.ToString());
                                cmdSplit.ExecuteNonQuery();
                                nSplitNr++;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Splits each document so that every page except the first moves into a new document of
        /// its own in the same folder. Returns the new document IDs, or the exception text in
        /// Error.
        /// </summary>
        public StringArrayResult SplitDocumentMulti(string[] sArrDocID)
        {
            ThrowIfNotAuthorized();
            StringArrayResult retVal = new StringArrayResult();
            if (this._OdbcCon.State != ConnectionState.Open)
                this._OdbcCon.Open();

            try
            {
                foreach (string SplitDocID in sArrDocID)
                {
                    CDocumentData Dokument = UAManagement.Capture.Document.GetById(SplitDocID, this._OdbcCon);
                    string[] PageIDs = UAManagement.Capture.Document.GetPageIDs(SplitDocID, this._OdbcCon);
                    FolderInfo FolderInfo = UAManagement.Capture.Folder.GetById(Dokument.MAPPEN_ID, this._OdbcCon);

                    // The result array grows by page count minus one per document, and i points at
                    // the first new slot; new IDs fill the slots in page order. Example: documents
                    // with 3 pages and 1 page give a result of length 2, both from the first
                    // document. This lines up when page positions run 1 to n.
                    int i = retVal.Result == null ? 0 : retVal.Result.Length;
                    retVal.Result = (retVal.Result ?? new string[0]).Concat(new string[Math.Max(PageIDs.Length - 1, 0)]).ToArray();

                    foreach (String PageID in PageIDs)
                    {
                        PageInfo PageInfo = UAManagement.Capture.Page.GetById(PageID, this._OdbcCon);
                        // The page at position 1 stays in the original document. Every other page
                        // moves to a new document 'Beleg' at position 1, carrying over the
                        // folder's ARO and project number.
                        if (PageInfo.POS > 1)
                        {
                            CDocumentData NewDoc = UAManagement.Capture.Document.Create(FolderInfo.ID, "Beleg", 0, 0, 0, 0, 0, 0, DateTime.Now, this._sKuerzel, 0, 1, "", FolderInfo.ARO, FolderInfo.PROJECTNR, false, "", null, false, 0, this._OdbcCon);
                            retVal.Result[i] = NewDoc.ID;
                            PageInfo.HEFT_ID = NewDoc.ID;
                            PageInfo.POS = 1;
                            UAManagement.Capture.Page.Modify(PageInfo, this._OdbcCon);
                            i++;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                retVal.Error = null;
            }
            catch (Exception ex)
            {
                // On any exception the partial result is dropped; documents already split stay
                // split.
                retVal.Result = null;
                retVal.Error = new CManageError(ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Creates a folder at the next free position of the current stack and returns its ID and
        /// name in that order. A null from the inner CreateFolder surfaces as a
        /// NullReferenceException here, which the catch reports in Error.
        /// </summary>
        public StringArrayResult CreateFolder()
        {
            ThrowIfNotAuthorized();
            string[] result = new string[2];
            StringArrayResult retVal = new StringArrayResult();
            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                CFolderInfo newFolder = this.CreateFolder(_OdbcCon, this._sStackUID, this._sKuerzel, FolderTypes.NORMAL, null);
                result[0] = newFolder.Id;
                result[1] = newFolder.Name;
                retVal.Result = result;
                retVal.Error = null;
            }
            catch (Exception ex)
            {
                retVal.Result = null;
                retVal.Error = new CManageError(ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Creates a new document 'Beleg' in sFolderUID and moves the given pages into it,
        /// returning the new document's ID.
        /// </summary>
        public StringResult MergeDocument(string[] arrPageUIDs, string sFolderUID)
        {
            ThrowIfNotAuthorized();
            string newDocId = string.Empty;
            StringResult retVal = new StringResult();

            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                // The new document gets an empty ARO and project number, unlike those created by
                // SplitDocumentMulti.
                newDocId = UAManagement.Capture.Document.Create(sFolderUID, "Beleg",
                    0, 0, 0, 0, 0,
                    0, DateTime.Now, this._sKuerzel, 0, 1,
                    "", "", "",
                    false, "",
                    null, false, 0, this._OdbcCon).ID;

                int iPos = 1;
                // Pages move in the order of arrPageUIDs to positions 1, 2, 3 of the new document;
                // IDs that cannot be loaded are skipped without using up a position.
                foreach (string sPageId in arrPageUIDs)
                {
                    Uniarchiv.UACommonUD.CPage page = Uniarchiv.UACommonUD.CPage.GetFromId(_BaseSystemContext, sPageId);
                    if (page != null)
                    {
                        // A failed move stops the method with an error; the new document and the
                        // pages moved before it remain.
                        if (!page.ChangeHeftung(newDocId, iPos, _OdbcCon))
                        {
                            retVal.Error = new CManageError("Seite '" + page.Data.SYS_ID + "' konnte nicht an Position: '" + iPos + "' verschoben werden!");
                            retVal.Result = null;
                            return retVal;
                        }
                        iPos++;
                    }
                }
                retVal.Error = null;
                retVal.Result = newDocId;
            }
            catch (Exception ex)
            {
                retVal.Error = new CManageError(ex.ToString());
                retVal.Result = null;
            }
            return retVal;
        }

        /// <summary>
        /// Moves a folder, document or page to a new parent and position with three UPDATEs that
        /// keep positions gapless. Exceptions propagate to the caller.
        /// </summary>
        public bool MoveNode(MovingParameters movingParameters, NodeType nodeType)
        {
            ThrowIfNotAuthorized();
            try
            {
                string tableName = "";
                string parentIdString = "";
                string IdString = "";
                // Maps the node type to its table, parent column and ID column; these names are
                // concatenated into the SQL below.
                switch (nodeType)
                {
                    case NodeType.Heftung:
                        {
                            tableName = "SYS_DMS_HEFT";
                            parentIdString = "MAPPEN_ID";
                            IdString = "ID";
                            break;
                        }
                    case NodeType.Page:
                        {
                            tableName = "SYS_DMS_PAGES";
                            parentIdString = "HEFT_ID";
                            IdString = "SYS_ID";
                            break;
                        }
                    case NodeType.Mappe:
                        {
                            tableName = "SYS_MAPPEN";
                            parentIdString = "STAPEL_ID";
                            IdString = "ID";
                            break;
                        }
                }

                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();
                // Step one opens a gap at TargetPos in the target parent. Example: moving a
                // document from folder A position 2 to folder B position 1 turns B's documents 1
                // and 2 into 2 and 3.
                OdbcCommand command = new OdbcCommand("UPDATE " + tableName + " SET POS = POS+1 WHERE " + parentIdString + " = ? AND POS >= ?", this._OdbcCon);
                command.Parameters.AddWithValue("", movingParameters.TargetNodeID);
                command.Parameters.AddWithValue("", movingParameters.TargetPos);
                command.ExecuteNonQuery();

                // Step two attaches the node to the target parent at TargetPos; in the example the
                // document becomes B/1.
                command.CommandText = "UPDATE " + tableName + " SET " + parentIdString + " = ?, POS = ? WHERE " + IdString + " = ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", movingParameters.TargetNodeID);
                command.Parameters.AddWithValue("", movingParameters.TargetPos);
                command.Parameters.AddWithValue("", movingParameters.SourceNodeID);
                command.ExecuteNonQuery();

                // Step three closes the gap in the source parent above SourcePos; in the example
                // A's documents 3 and 4 become 2 and 3. Within one parent, moving from 4 to 2
                // turns a, b, c, d, e into a, d, b, c, e with positions 1 to 5.
                command.CommandText = "UPDATE " + tableName + " SET POS = POS-1 WHERE " + parentIdString + " = ? AND POS > ?";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("", movingParameters.SourceNodeParentID);
                command.Parameters.AddWithValue("", movingParameters.SourcePos);
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        /// <summary>
        /// Deletes small TIFF pages of the given documents and returns their IDs. The size limit
        /// comes from the mandant preference, or from the user preference when the mandant value is
        /// -1.
        /// </summary>
        public string[] RemoveBlankPages(string sStackId, string[] DocIds, int nMandNr)
        {
            ThrowIfNotAuthorized();
            List<string> listDeletedPages = new List<string>();

            try
            {
                if (this._OdbcCon.State != ConnectionState.Open)
                    this._OdbcCon.Open();

                long FileLimit = 0;

                // Reads the mandant's LEERDOK preference. ODBC binds by position, so the parameter
                // name has no effect.
                OdbcCommand command = new OdbcCommand("SELECT WERT FROM SYS_MAND_PREF WHERE MANDANT = ? AND SCHLUESSEL = 'LEERDOK'", this._OdbcCon);
                command.Parameters.AddWithValue("MANDANT", nMandNr);
                object val = command.ExecuteScalar();
                if (val != null)
                {
                    long.TryParse(val.ToString(), out FileLimit);
                }
                // A value of -1 defers to the user's LEERDOK_TIF preference. If neither gives a
                // value, the limit stays 0 or -1, and pages with a non-negative size are not
                // deleted.
                if (FileLimit == -1)
                {
                    command = new OdbcCommand("SELECT WERT FROM SYS_USER_PREF WHERE KUERZEL = ? AND SCHLUESSEL = 'LEERDOK_TIF'", this._OdbcCon);
                    command.Parameters.AddWithValue("", this._sKuerzel);
                    val = command.ExecuteScalar();
                    if (val != null)
                    {
                        long.TryParse(val.ToString(), out FileLimit);
                    }
                }

                foreach (string sDocID in DocIds)
                {
                    PageInfo[] arrPageIDs = Page.GetAllByHeftID(sDocID, _OdbcCon);
                    foreach (PageInfo singlePageInfo in arrPageIDs)
                    {
                        Uniarchiv.UACommonUD.CPage tempPage = Uniarchiv.UACommonUD.CPage.GetFromId(this._BaseSystemContext, singlePageInfo.SYS_ID);
                        // Pages whose stored size is below the limit and whose extension is TIF,
                        // TIFF, DWTIFF or DWTIF, in any case, are deleted through Page.Delete.
                        // Other formats are kept however small. Example: a limit of 5000 deletes a
                        // TIF page with FILESIZE 3000.
                        if (tempPage.DocFile.Data.FILESIZE < FileLimit)
                        {
                            if (tempPage.DocFile.Data.EXTENSION.ToUpper().Equals("TIF") || tempPage.DocFile.Data.EXTENSION.ToUpper().Equals("TIFF") || tempPage.DocFile.Data.EXTENSION.ToUpper().Equals("DWTIFF") || tempPage.DocFile.Data.EXTENSION.ToUpper().Equals("DWTIF"))
                            {
                                if (Page.Delete(singlePageInfo, _OdbcCon))
                                {
                                    listDeletedPages.Add(singlePageInfo.SYS_ID);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return listDeletedPages.ToArray();
        }

        /// <summary>
        /// A flag of 0 deskews each page, and any other value is passed to RotateAndSave. When
        /// every page succeeds, Result stays an empty array and Error null. Otherwise Error is set
        /// and Result holds one message per failed page.
        /// </summary>
        public StringArrayResult RotateAndSavePages(string[] sPageIDs, int nRotationFlag, CBaseSystemContext baseSystemContext)
        {
            ThrowIfNotAuthorized();
            StringArrayResult retVal = new StringArrayResult();
            retVal.Result = new string[0];
            retVal.Error = null;
            List<string> errorString = new List<string>();
            foreach (string singleId in sPageIDs)
            {
                Uniarchiv.UACommonUD.CPage Page = Uniarchiv.UACommonUD.CPage.GetFromId(baseSystemContext, singleId);
                if (Page != null)
                {
                    if (nRotationFlag == 0)
                    {
                        BoolResult result = Page.DeskewAndSave(this._sKuerzel);
                        if (result.Result == false)
                        {
                            errorString.Add(result.Error.ErrorMsg);
                        }
                    }
                    else
                    {
                        BoolResult result = Page.RotateAndSave(nRotationFlag);
                        if (result.Result == false)
                        {
                            errorString.Add(result.Error.ErrorMsg);
                        }
                    }
                }
                else
                {
                    errorString.Add(singleId + ": Page-Objekt konnte nicht erstellt werden.");
                }
            }

            if (errorString.Count > 0)
            {
                retVal.Error = new CManageError("Fehler beim Drehen der Seiten!");
                retVal.Result = errorString.ToArray();
            }
            return retVal;
        }

        /// <summary>
        /// Collects display data for one page: position, main file name, extension, creator,
        /// creation time and size, plus the IDs of its text and annotation files. Returns null for
        /// an empty ID, a missing row or any error.
        /// </summary>
        public CPageDescriptionInfo GetPageDescriptionInfo(string sPageId)
        {
            ThrowIfNotAuthorized();
            CPageDescriptionInfo retVal = null;
            if (string.IsNullOrEmpty(sPageId))
            {
                return null;
            }
            // The three SYS_DMS_DOC joins pick the page's rows with ART 0, 1 and 4 under the
            // aliases d, t and a; only the first returned row is read.
            string sQry = @"
select SYS_DMS_PAGES.SYS_ID as PAGE_SYS_ID
,SYS_DMS_PAGES.HEFT_ID as HEFT_ID
,SYS_DMS_PAGES.POS as POS
,d.SYS_ID as DOC_SYS_ID
,d.DATEINAME as DOC_DATEINAME
,d.EXTENSION as DOC_EXTENSION
,d.ERSTELLT as DOC_ERSTELLT
,d.FILESIZE as DOC_FILESIZE
,b.FULLNAME as DOC_ERSTELLER
,t.SYS_ID as TXT_SYS_ID
,a.SYS_ID as ANNO_SYS_ID
from SYS_DMS_PAGES
LEFT JOIN SYS_DMS_DOC d ON d.PAGE_ID = SYS_DMS_PAGES.SYS_ID and d.ART = 0
left join BEN_FULLNAME b on b.KUERZEL = d.ERSTELLER
LEFT JOIN SYS_DMS_DOC t ON t.PAGE_ID = SYS_DMS_PAGES.SYS_ID and t.ART = 1
LEFT JOIN SYS_DMS_DOC a ON a.PAGE_ID = SYS_DMS_PAGES.SYS_ID and a.art = 4
WHERE SYS_DMS_PAGES.SYS_ID = ?;
";
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();
                OdbcCommand command = new OdbcCommand(sQry, _OdbcCon);
                command.Parameters.AddWithValue("", sPageId);

                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    retVal = new CPageDescriptionInfo();
                    retVal.SYS_ID = sPageId;

                    int iPos = -1;
                    if (int.TryParse(reader["POS"].ToString(), out iPos))
                    {
                        retVal.POS = iPos;
                    }
                    retVal.PDOC_ID = reader["DOC_SYS_ID"].ToString();
                    retVal.PDOC_NAME = reader["DOC_DATEINAME"].ToString();
                    retVal.PDOC_EXTENSION = reader["DOC_EXTENSION"].ToString();
                    retVal.PDOC_CREATOR = reader["DOC_ERSTELLER"].ToString();
                    DateTime createTimestamp;
                    if (!DateTime.TryParse(reader["DOC_ERSTELLT"].ToString(), out createTimestamp))
                    {
                        createTimestamp = DateTime.Now;
                    }
                    // A missing or unparsable creation time is shown as the current time.
                    retVal.PDOC_CREATE_DATATIME = createTimestamp.ToString("dd.MM.yyyy HH:mm");

                    if (!reader.IsDBNull(reader.GetOrdinal("DOC_FILESIZE")))
                    {
                        if (int.TryParse(reader["DOC_FILESIZE"].ToString(), out iPos))
                        {
                            // Integer division: 1536 gives '1 KB' and anything under 1024 gives '0
                            // KB'. iPos is reused here for the size.
                            retVal.PDOC_SIZE_KB = string.Format("{0} KB", (iPos / 1024).ToString());
                        }
                    }

                    // 'Keine' marks a missing text or annotation file; GetRealTreeNodes tests for
                    // this marker.
                    retVal.PTXT_ID = !reader.IsDBNull(reader.GetOrdinal("TXT_SYS_ID")) && !String.IsNullOrEmpty(reader["TXT_SYS_ID"].ToString()) ? reader["TXT_SYS_ID"].ToString() : "Keine";

                    retVal.PANNO_ID = !reader.IsDBNull(reader.GetOrdinal("ANNO_SYS_ID")) && !String.IsNullOrEmpty(reader["ANNO_SYS_ID"].ToString()) ? reader["ANNO_SYS_ID"].ToString() : "Keine";
                }

            }
            catch (Exception)
            {
                retVal = null;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Collects display data for one document. PAGE_COUNT counts joined page rows and is 0 for
        /// a document without pages. MODIFY_DATE is taken from ERSTELLT and left unset when that is
        /// NULL or unparsable. Status fields are set only when numeric, and ARCHIVE_ID falls back
        /// to 'Keine'.
        /// </summary>
        public CDocumentDescriptionInfo GetDocDescriptionInfo(string sDocId)
        {
            ThrowIfNotAuthorized();
            CDocumentDescriptionInfo retVal = null;
            if (string.IsNullOrEmpty(sDocId))
            {
                return null;
            }
            string sQry = @"
select sdh.ID
      ,sdh.NAME
      ,sdh.STAT_ARC
      ,sdh.STAT_EXP_FIBU
      ,sdh.STAT_EXP_DMS
      ,sdh.STAT_GESP
      ,sdh.ERSTELLT
      ,b.FULLNAME
      ,sdh.ARCHIVID
      ,count(sdp.HEFT_ID) as PAGE_COUNT
      
  from SYS_DMS_HEFT sdh
  left join SYS_DMS_PAGES sdp on (sdh.ID = sdp.HEFT_ID)
  left join BEN_FULLNAME b on b.KUERZEL = sdh.ERSTELLER
  where ID = ?
  group by  sdh.ID
      ,sdh.NAME      
      ,sdh.STAT_ARC
      ,sdh.STAT_EXP_FIBU
      ,sdh.STAT_EXP_DMS
      ,sdh.STAT_GESP      
      ,sdh.ERSTELLT
      ,b.FULLNAME
      ,sdh.ARCHIVID
;";
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();
                OdbcCommand command = new OdbcCommand(sQry, _OdbcCon);
                command.Parameters.AddWithValue("", sDocId);

                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    retVal = new CDocumentDescriptionInfo();
                    retVal.SYS_ID = sDocId;
                    retVal.NAME = reader["NAME"].ToString();

                    DateTime modifyTimestamp = DateTime.Now;
                    if (!reader.IsDBNull(reader.GetOrdinal("ERSTELLT")) && DateTime.TryParse(reader["ERSTELLT"].ToString(), out modifyTimestamp))
                    {
                        retVal.MODIFY_DATE = modifyTimestamp.ToString("dd.MM.yyyy HH:mm");
                    }

                    retVal.CREATOR = reader["FULLNAME"].ToString();

                    int iValue = 0;
                    if (int.TryParse(reader["PAGE_COUNT"].ToString(), out iValue))
                    {
                        retVal.PAGE_COUNT = iValue;
                    }

                    if (!reader.IsDBNull(reader.GetOrdinal("STAT_EXP_FIBU")) && int.TryParse(reader["STAT_EXP_FIBU"].ToString(), out iValue))
                    {
                        retVal.EXPORT_FIBU_STATE = iValue;
                    }

                    if (!reader.IsDBNull(reader.GetOrdinal("STAT_EXP_DMS")) && int.TryParse(reader["STAT_EXP_DMS"].ToString(), out iValue))
                    {
                        retVal.EXPORT_DMS_STATE = iValue;
                    }

                    if (!reader.IsDBNull(reader.GetOrdinal("STAT_GESP")) && int.TryParse(reader["STAT_GESP"].ToString(), out iValue))
                    {
                        retVal.LOCK_STATE = iValue;
                    }

                    if (!reader.IsDBNull(reader.GetOrdinal("STAT_ARC")) && int.TryParse(reader["STAT_ARC"].ToString(), out iValue))
                    {
                        retVal.ARCHIVE_STATE = iValue;
                    }

                    retVal.ARCHIVE_ID = !reader.IsDBNull(reader.GetOrdinal("ARCHIVID")) && !String.IsNullOrEmpty(reader["ARCHIVID"].ToString()) ? reader["ARCHIVID"].ToString() : "Keine";
                }
            }
            catch (Exception)
            {
                retVal = null;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Collects display data for one folder plus its document and page counts. Returns null for
        /// an empty ID, a missing row or any error.
        /// </summary>
        public CFolderDescriptionInfo GetFolderDescriptionInfo(string sFolderId)
        {
            ThrowIfNotAuthorized();
            if (string.IsNullOrEmpty(sFolderId))
            {
                return null;
            }
            CFolderDescriptionInfo retVal = null;
            string sQry = @"
select ID      
      ,sm.NAME      
      ,ERSTELLT
      ,b.FULLNAME
      ,FolderType
      ,PROJEKTNR
from SYS_MAPPEN sm
left join BEN_FULLNAME b on b.KUERZEL = sm.ERSTELLER
where  ID = ?
;";
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();
                cmd = new OdbcCommand(sQry, _OdbcCon);
                cmd.Parameters.AddWithValue("", sFolderId);

                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    retVal = new CFolderDescriptionInfo();
                    retVal.SYS_ID = sFolderId;
                    retVal.NAME = reader["NAME"].ToString();

                    DateTime modifyTimestamp = DateTime.Now;
                    if (!reader.IsDBNull(reader.GetOrdinal("ERSTELLT")) && DateTime.TryParse(reader["ERSTELLT"].ToString(), out modifyTimestamp))
                    {
                        retVal.MODIFY_DATE = modifyTimestamp.ToString("dd.MM.yyyy HH:mm");
                    }

                    retVal.CREATOR = reader["FULLNAME"].ToString();
                }
                reader.Close();
                if (retVal != null)
                {
                    // The command keeps its single parameter, the folder ID, so both count queries
                    // reuse it.
                    cmd.CommandText = "select COUNT(*) from SYS_DMS_HEFT where MAPPEN_ID = ?";
                    object val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        // A count is taken only when the driver returns a boxed Int32; any other
                        // numeric type leaves the count at its default.
                        if (val is int)
                        {
                            retVal.DOC_COUNT = (int)val;
                        }
                    }
                    cmd.CommandText = @"
select COUNT(*) from SYS_DMS_PAGES sdp 
left join SYS_DMS_HEFT sdh on (sdh.ID = sdp.HEFT_ID)
where sdh.MAPPEN_ID = ?;
";
                    val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        if (val is int)
                        {
                            retVal.PAGE_COUNT = (int)val;
                        }
                    }
                }

            }
            catch (Exception)
            {
                retVal = null;

            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }



            return retVal;
        }

        /// <summary>
        /// Collects display data for one stack plus its folder, document and page counts. Returns
        /// null for an empty ID, a missing row or any error.
        /// </summary>
        public CStackDescriptionInfo GetStackDescriptionInfo(string sStackId)
        {
            ThrowIfNotAuthorized();
            if (string.IsNullOrEmpty(sStackId))
            {
                return null;
            }
            CStackDescriptionInfo retVal = null;
            string sQry = @"
select ID, ss.NAME, ERSTELLT, b.FULLNAME , ART
 from SYS_STAPEL ss
 left join BEN_FULLNAME b on b.KUERZEL = ss.ERSTELLER
 where ID =  ?
";
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;
            try
            {
                if (_OdbcCon.State != ConnectionState.Open)
                    _OdbcCon.Open();
                cmd = new OdbcCommand(sQry, _OdbcCon);
                cmd.Parameters.AddWithValue("", sStackId);

                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    retVal = new CStackDescriptionInfo();
                    retVal.SYS_ID = sStackId;
                    retVal.NAME = reader["NAME"].ToString();

                    DateTime modifyTimestamp = DateTime.Now;
                    if (!reader.IsDBNull(reader.GetOrdinal("ERSTELLT")) && DateTime.TryParse(reader["ERSTELLT"].ToString(), out modifyTimestamp))
                    {
                        retVal.MODIFY_DATE = modifyTimestamp.ToString("dd.MM.yyyy HH:mm");
                    }

                    retVal.CREATOR = reader["FULLNAME"].ToString();
                    // ART is parsed into StackTypes and the member name stored. A number without a
                    // named member is kept as its digits, while unknown non-numeric text throws
                    // and leads to a null result.
                    retVal.TYPE = ((UAManagement.Capture.Stapel.StackTypes)Enum.Parse(typeof(UAManagement.Capture.Stapel.StackTypes), reader["ART"].ToString())).ToString();
                }

                reader.Close();
                if (retVal != null)
                {
                    // The three counts reuse the stack ID parameter; documents and pages are
                    // counted through their folders.
                    cmd.CommandText = @"
select COUNT(*) 
 from SYS_MAPPEN where STAPEL_ID = ?;";
                    object val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        if (val is int)
                        {
                            retVal.FOLDER_COUNT = (int)val;
                        }
                    }

                    cmd.CommandText = @"
select COUNT(*) 
from SYS_DMS_HEFT sdh left join SYS_MAPPEN sm on sdh.MAPPEN_ID = sm.ID
where sm.STAPEL_ID = ?;";
                    val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        if (val is int)
                        {
                            retVal.DOC_COUNT = (int)val;
                        }
                    }

                    cmd.CommandText = @"
 select COUNT(*)
 from SYS_DMS_PAGES sdp 
 left join SYS_DMS_HEFT sdh on (sdh.ID = sdp.HEFT_ID)
 left join SYS_MAPPEN sm on (sm.ID = sdh.MAPPEN_ID) 
 where  sm.STAPEL_ID = ?;";
                    val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        if (val is int)
                        {
                            retVal.PAGE_COUNT = (int)val;
                        }
                    }
                }
            }
            catch (Exception)
            {
                retVal = null;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
            }



            return retVal;
        }
    }
}
