// Stand-in for the capture part of the UAManagement library (UAManagement.Capture): stacks (SYS_STAPEL), folders
// (SYS_MAPPEN), documents (SYS_DMS_HEFT) and pages (SYS_DMS_PAGES) with their positions (1, 2, ... in the parent).
// A page's files are rows of SYS_DMS_DOC and files of the page store (Uniarchiv.UACommonUD.CPage). A connection
// handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;
using Uniarchiv.UACommonUD;

namespace UAManagement.Capture
{
    public class StapelInfo
    {
        public string ID { get; set; }
        public string NAME { get; set; }
        public string USER_ID { get; set; }
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        public int MODUL { get; set; }
        public int ART { get; set; }
        public DateTime ERSTELLT { get; set; }
        public string ERSTELLER { get; set; }
        /// <summary>Archive target (archive, shelf, folder).</summary>
        public string ARO { get; set; }
    }

    public class StapelInfos
    {
        public StapelInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }

    public static class Stapel
    {
        /// <summary>SYS_STAPEL.ART</summary>
        public enum StackTypes
        {
            NORMAL = 0,
            SYSTEM = 1
        }

        /// <summary>The stack if it belongs to the user, else null.</summary>
        public static StapelInfo GetBy_User_StackID(string kuerzel, string stackId, OdbcConnection con)
        {
            StapelInfo[] list = Read(con, "select * from SYS_STAPEL where USER_ID=? and ID=?", kuerzel, stackId ?? "");
            return list.Length == 0 ? null : list[0];
        }

        public static StapelInfo GetById(string stackId, OdbcConnection con)
        {
            StapelInfo[] list = Read(con, "select * from SYS_STAPEL where ID=?", stackId ?? "");
            return list.Length == 0 ? null : list[0];
        }

        /// <summary>The user's stacks of the client company and module, by name.</summary>
        public static StapelInfos GetBy_User_Mandant_Modul(string kuerzel, int mandNr, int kanzlei, int betriebNr, int modul, OdbcConnection con)
        {
            try
            {
                return new StapelInfos
                {
                    Result = Read(con, "select * from SYS_STAPEL where USER_ID=? and MANDNR=? and KANZLEI=? and BETRIEBNR=? and MODUL=? order by NAME",
                        kuerzel, mandNr, kanzlei, betriebNr, modul)
                };
            }
            catch (Exception ex)
            {
                return new StapelInfos { Error = new CManageError(ex.Message) };
            }
        }

        private static StapelInfo[] Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<StapelInfo>();
            using (OdbcDataReader r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new StapelInfo
                    {
                        ID = r["ID"].ToString(), NAME = r["NAME"].ToString(), USER_ID = r["USER_ID"].ToString(),
                        MANDNR = Convert.ToInt32(r["MANDNR"]), KANZLEI = Convert.ToInt32(r["KANZLEI"]),
                        BETRIEBNR = Convert.ToInt32(r["BETRIEBNR"]), MODUL = Convert.ToInt32(r["MODUL"]), ART = Convert.ToInt32(r["ART"]),
                        ERSTELLT = r["ERSTELLT"] is DBNull ? DateTime.MinValue : (DateTime)r["ERSTELLT"], ERSTELLER = r["ERSTELLER"].ToString(), ARO = r["ARO"] as string ?? ""
                    });
            }
            return list.ToArray();
        }
    }

    /// <summary>SYS_MAPPEN.FolderType</summary>
    public enum FolderTypes
    {
        NORMAL = 0,
        CAPTURE_ORDNER_SAMMLUNG = 1,
        CAPTURE_ORDNER_SAMMLUNGVBO = 2
    }

    public class FolderInfo
    {
        public string ID { get; set; }
        public string STAPEL_ID { get; set; }
        public string NAME { get; set; }
        public int POS { get; set; }
        public int FolderType { get; set; }
        public string ARO { get; set; }
        public string PROJECTNR { get; set; }
    }

    public static class Folder
    {
        /// <summary>
        /// A new folder outside any stack. The four texts after the type are not kept (the callers pass "").
        /// </summary>
        public static FolderInfo Create(string name, string kuerzel, FolderTypes type, string text1, string text2, string text3, string text4, OdbcConnection con)
        {
            string id = Guid.NewGuid().ToString("N").ToUpper();
            StubDb.Execute(con, "insert into SYS_MAPPEN (ID, STAPEL_ID, NAME, FOLDERTYPE, ERSTELLT, ERSTELLER) values (?,'',?,?,?,?)",
                id, name ?? "", (int)type, DateTime.Now, kuerzel ?? "");
            return GetById(id, con);
        }

        /// <summary>The folder, or null.</summary>
        public static FolderInfo GetById(string id, OdbcConnection con)
        {
            using (OdbcDataReader r = StubDb.Read(con, "select * from SYS_MAPPEN where ID=?", id ?? ""))
            {
                if (!r.Read())
                    return null;
                return new FolderInfo
                {
                    ID = r["ID"].ToString(), STAPEL_ID = r["STAPEL_ID"].ToString(), NAME = r["NAME"].ToString(),
                    POS = r["POS"] is DBNull ? 0 : Convert.ToInt32(r["POS"]), FolderType = r["FOLDERTYPE"] is DBNull ? 0 : Convert.ToInt32(r["FOLDERTYPE"]),
                    ARO = r["ZIELARO"].ToString(), PROJECTNR = r["PROJEKTNR"].ToString()
                };
            }
        }

        /// <summary>Writes stack, name, position, type, target ARO and project number as given.</summary>
        public static BoolResult Modify(FolderInfo info, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update SYS_MAPPEN set STAPEL_ID=?, NAME=?, POS=?, FolderType=?, ZIELARO=?, PROJEKTNR=? where ID=?",
                info.STAPEL_ID ?? "", info.NAME ?? "", info.POS, info.FolderType, info.ARO ?? "", info.PROJECTNR ?? "", info.ID ?? "");
            return new BoolResult(n == 1, n == 1 ? null : "Die Mappe '" + info.ID + "' existiert nicht!");
        }

        /// <summary>Deletes the folder row; bWithDocuments also deletes its documents with their pages and files.</summary>
        public static BoolResult Delete(FolderInfo info, OdbcConnection con, bool bWithDocuments)
        {
            if (bWithDocuments)
            {
                foreach (string docId in CaptureDb.Ids(con, "select ID from SYS_DMS_HEFT where MAPPEN_ID=?", info.ID ?? ""))
                {
                    foreach (PageInfo page in Page.GetAllByHeftID(docId, con))
                        Page.Delete(page, con);
                    StubDb.Execute(con, "delete from SYS_DMS_HEFT where ID=?", docId);
                }
            }
            int n = StubDb.Execute(con, "delete from SYS_MAPPEN where ID=?", info.ID ?? "");
            return new BoolResult(n == 1, n == 1 ? null : "Die Mappe '" + info.ID + "' existiert nicht!");
        }

        /// <summary>Moves the folder into the stack ("" = out of every stack).</summary>
        public static bool Move(FolderInfo folder, string stackId, OdbcConnection con)
        {
            folder.STAPEL_ID = stackId;
            return StubDb.Execute(con, "update SYS_MAPPEN set STAPEL_ID=? where ID=?", stackId ?? "", folder.ID) == 1;
        }
    }

    public class CDocumentData
    {
        public string ID { get; set; }
        public string STAPEL_ID { get; set; }
        public string MAPPEN_ID { get; set; }
        public string NAME { get; set; }
        public int POS { get; set; }
        /// <summary>The archive folder the document goes to.</summary>
        public string ZIELARO { get; set; }
        public bool READ_ONLY { get; set; }
        public int STAT_GESP { get; set; }
        public CManageError Error { get; set; }
    }

    public static class Document
    {
        /// <summary>The document, or null.</summary>
        public static CDocumentData GetById(string docId, OdbcConnection con)
        {
            using (OdbcDataReader r = StubDb.Read(con, "select * from SYS_DMS_HEFT where ID=?", docId ?? ""))
            {
                if (!r.Read())
                    return null;
                return new CDocumentData
                {
                    ID = r["ID"].ToString(), STAPEL_ID = r["STAPEL_ID"].ToString(), MAPPEN_ID = r["MAPPEN_ID"].ToString(), NAME = r["NAME"].ToString(),
                    POS = r["POS"] is DBNull ? 0 : Convert.ToInt32(r["POS"]), ZIELARO = r["ZIELARO"].ToString(),
                    READ_ONLY = !(r["READ_ONLY"] is DBNull) && Convert.ToInt32(r["READ_ONLY"]) != 0,
                    STAT_GESP = r["STAT_GESP"] is DBNull ? 0 : Convert.ToInt32(r["STAT_GESP"])
                };
            }
        }

        /// <summary>Stores name, read-only and locked state; returns the document.</summary>
        public static CDocumentData Modify(CDocumentData doc, OdbcConnection con)
        {
            StubDb.Execute(con, "update SYS_DMS_HEFT set NAME=?, READ_ONLY=?, STAT_GESP=? where ID=?", doc.NAME ?? "", doc.READ_ONLY ? 1 : 0, doc.STAT_GESP, doc.ID);
            return doc;
        }

        /// <summary>Moves the document into the folder (and the folder's stack).</summary>
        public static bool Move(CDocumentData doc, string folderId, OdbcConnection con)
        {
            FolderInfo folder = Folder.GetById(folderId, con);
            doc.MAPPEN_ID = folderId;
            doc.STAPEL_ID = folder == null ? "" : folder.STAPEL_ID;
            return StubDb.Execute(con, "update SYS_DMS_HEFT set MAPPEN_ID=?, STAPEL_ID=? where ID=?", doc.MAPPEN_ID, doc.STAPEL_ID, doc.ID) == 1;
        }

        /// <summary>The IDs of the document's pages in position order.</summary>
        public static string[] GetPageIDs(string docId, OdbcConnection con)
        {
            return CaptureDb.Ids(con, "select SYS_ID from SYS_DMS_PAGES where HEFT_ID=? order by POS", docId ?? "");
        }

        /// <summary>
        /// A new document in the folder, at position nPos (0: after the last one). bUnused is not kept.
        /// </summary>
        public static CDocumentData Create(string mappenId, string name, int statArc, int statExpFibu, int statExpDms, int statGesp,
            int fromMultiTiff, int hasAllData, DateTime erstellt, string ersteller, int errorFlag, int signalState,
            string archivId, string zielAro, string projektNr, bool bReadOnly, string sLockedBy, DateTime? dtLockTime,
            bool bUnused, int nPos, OdbcConnection con)
        {
            if (nPos <= 0)
                nPos = CaptureDb.NextPos(con, "select MAX(POS) from SYS_DMS_HEFT where MAPPEN_ID=?", mappenId);
            else
                StubDb.Execute(con, "update SYS_DMS_HEFT set POS=POS+1 where MAPPEN_ID=? and POS>=?", mappenId, nPos);
            string id = Guid.NewGuid().ToString("N");
            StubDb.Execute(con, @"insert into SYS_DMS_HEFT (ID, STAPEL_ID, MAPPEN_ID, NAME, POS, STAT_ARC, STAT_EXP_FIBU, STAT_EXP_DMS, STAT_GESP,
                FROM_MULTITIFF, HAS_ALL_DATA, ERSTELLT, ERSTELLER, ERROR_FLAG, SIGNAL_STATE, ARCHIVID, ZIELARO, PROJEKTNR, READ_ONLY, LOCKED, LOCK_TIME)
                values (?,'',?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                id, mappenId, name, nPos, statArc, statExpFibu, statExpDms, statGesp, fromMultiTiff, hasAllData, erstellt, ersteller,
                errorFlag, signalState, archivId ?? "", zielAro ?? "", projektNr ?? "", bReadOnly ? 1 : 0,
                string.IsNullOrEmpty(sLockedBy) ? (object)DBNull.Value : sLockedBy, dtLockTime.HasValue ? (object)dtLockTime.Value : DBNull.Value);
            return new CDocumentData { ID = id, MAPPEN_ID = mappenId, NAME = name, POS = nPos };
        }
    }

    public class PageInfo
    {
        public string SYS_ID { get; set; }
        public string HEFT_ID { get; set; }
        public int POS { get; set; }
    }

    public static class Page
    {
        /// <summary>The document's pages in position order.</summary>
        public static PageInfo[] GetAllByHeftID(string docId, OdbcConnection con)
        {
            return Read(con, "select * from SYS_DMS_PAGES where HEFT_ID=? order by POS", docId ?? "");
        }

        /// <summary>The page, or null.</summary>
        public static PageInfo GetById(string pageId, OdbcConnection con)
        {
            PageInfo[] list = Read(con, "select * from SYS_DMS_PAGES where SYS_ID=?", pageId ?? "");
            return list.Length == 0 ? null : list[0];
        }

        /// <summary>Writes document and position as given.</summary>
        public static BoolResult Modify(PageInfo info, OdbcConnection con)
        {
            int n = StubDb.Execute(con, "update SYS_DMS_PAGES set HEFT_ID=?, POS=? where SYS_ID=?", info.HEFT_ID ?? "", info.POS, info.SYS_ID ?? "");
            return new BoolResult(n == 1, n == 1 ? null : "Die Seite '" + info.SYS_ID + "' existiert nicht!");
        }

        /// <summary>Deletes the page (as it stands now) with its files; the later pages of the document move up.</summary>
        public static bool Delete(PageInfo info, OdbcConnection con)
        {
            PageInfo current = GetById(info.SYS_ID, con);
            if (current == null)
                return false;
            foreach (CFileItem item in CFileItem.GetAll(new CBaseSystemContext(), current.SYS_ID, con))
                item.Delete(con);
            StubDb.Execute(con, "delete from SYS_DMS_PAGES where SYS_ID=?", current.SYS_ID);
            StubDb.Execute(con, "update SYS_DMS_PAGES set POS=POS-1 where HEFT_ID=? and POS>?", current.HEFT_ID, current.POS);
            return true;
        }

        private static PageInfo[] Read(OdbcConnection con, string sql, params object[] values)
        {
            var list = new List<PageInfo>();
            using (OdbcDataReader r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new PageInfo { SYS_ID = r["SYS_ID"].ToString(), HEFT_ID = r["HEFT_ID"].ToString(), POS = Convert.ToInt32(r["POS"]) });
            }
            return list.ToArray();
        }
    }

    /// <summary>Id lists and next positions, with the shared commands of the stand-ins.</summary>
    internal static class CaptureDb
    {
        public static string[] Ids(OdbcConnection con, string sql, params object[] values)
        {
            var ids = new List<string>();
            using (OdbcDataReader r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    ids.Add(r[0].ToString());
            }
            return ids.ToArray();
        }

        /// <summary>MAX(POS) + 1 of the query, 1 when empty.</summary>
        public static int NextPos(OdbcConnection con, string sql, params object[] values)
        {
            using (OdbcDataReader r = StubDb.Read(con, sql, values))
                return !r.Read() || r[0] is DBNull ? 1 : Convert.ToInt32(r[0]) + 1;
        }
    }
}
