// Stand-in for the capture part of the UAManagement library (UAManagement.Capture): stacks (SYS_STAPEL), folders
// (SYS_MAPPEN), documents (SYS_DMS_HEFT) and their pages (SYS_DMS_PAGES). A connection handed over closed is opened.
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace UAManagement.Capture
{
    public enum FolderTypes { NORMAL = 0, CAPTURE_ORDNER_SAMMLUNG = 1, CAPTURE_ORDNER_SAMMLUNGVBO = 2 }

    public class FolderInfo
    {
        public string ID { get; set; }
        public string STAPEL_ID { get; set; }
        public string NAME { get; set; }
        public int FolderType { get; set; }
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
        public static FolderInfo GetById(string folderId, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select * from SYS_MAPPEN where ID=?", folderId))
            {
                if (!r.Read())
                    return null;
                return new FolderInfo
                {
                    ID = (string)r["ID"], STAPEL_ID = r["STAPEL_ID"] as string ?? "", NAME = r["NAME"] as string ?? "",
                    FolderType = r["FOLDERTYPE"] is DBNull ? 0 : Convert.ToInt32(r["FOLDERTYPE"])
                };
            }
        }

        /// <summary>Stores name and type.</summary>
        public static bool Modify(FolderInfo folder, OdbcConnection con)
        {
            return StubDb.Execute(con, "update SYS_MAPPEN set NAME=?, FOLDERTYPE=? where ID=?", folder.NAME ?? "", folder.FolderType, folder.ID) == 1;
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
            using (var r = StubDb.Read(con, "select * from SYS_DMS_HEFT where ID=?", docId))
            {
                if (!r.Read())
                    return null;
                return new CDocumentData
                {
                    ID = (string)r["ID"], STAPEL_ID = r["STAPEL_ID"] as string ?? "", MAPPEN_ID = r["MAPPEN_ID"] as string ?? "",
                    NAME = r["NAME"] as string ?? "", POS = Convert.ToInt32(r["POS"] is DBNull ? 0 : r["POS"]), ZIELARO = r["ZIELARO"] as string ?? "",
                    READ_ONLY = Convert.ToInt32(r["READ_ONLY"]) != 0, STAT_GESP = Convert.ToInt32(r["STAT_GESP"])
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

        /// <summary>The SYS_IDs of the document's pages in page order.</summary>
        public static string[] GetPageIDs(string sDocUID, OdbcConnection con)
        {
            var ids = new List<string>();
            using (OdbcCommand cmd = new OdbcCommand("select SYS_ID from SYS_DMS_PAGES where HEFT_ID = ? order by POS", con))
            {
                cmd.Parameters.AddWithValue("@HEFT_ID", sDocUID ?? "");
                using (OdbcDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        ids.Add(reader["SYS_ID"].ToString());
            }
            return ids.ToArray();
        }
    }

    public class StapelInfo
    {
        public string ID { get; set; }
        public string NAME { get; set; }
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        /// <summary>Archive target (archive, shelf, folder).</summary>
        public string ARO { get; set; }
    }

    public static class Stapel
    {
        /// <summary>The stack, or null.</summary>
        public static StapelInfo GetById(string stackId, OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select * from SYS_STAPEL where ID=?", stackId))
            {
                if (!r.Read())
                    return null;
                return new StapelInfo
                {
                    ID = (string)r["ID"], NAME = r["NAME"] as string ?? "", MANDNR = Convert.ToInt32(r["MANDNR"]),
                    KANZLEI = Convert.ToInt32(r["KANZLEI"]), BETRIEBNR = Convert.ToInt32(r["BETRIEBNR"]), ARO = r["ARO"] as string ?? ""
                };
            }
        }
    }
}
