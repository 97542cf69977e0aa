// Stand-in for the capture pages of the Uniarchiv.UACommonUD library: a page is a SYS_DMS_PAGES row, its file
// items are SYS_DMS_DOC rows (ART 0 page image, 1 full text, 4 annotation) whose bytes are kept in the page store
// DEF_DATA\Pages\<SYS_ID of the item>.<EXTENSION>. The thumbnail of a page is made from its image.
// Stand-in for Uniarchiv.UACommonUD: the state of a capture document after the mandatory-field check.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System;
using UAManagement.Context;
using common_cs;

namespace Uniarchiv.UACommonUD
{
    public enum DOK_ART { DOK_FILE = 0, OCR = 1, DOK_ANNO = 4 }

    public class UA_BYTEFILE
    {
        public byte[] FileBytes { get; set; }
        /// <summary>Without the dot, e.g. "tif".</summary>
        public string Extension { get; set; }
        public string Name { get; set; }
    }

    public class CPageData
    {
        public string SYS_ID { get; set; }
        public string HEFT_ID { get; set; }
        public int POS { get; set; }
    }

    public class CFileItemData
    {
        public string SYS_ID { get; set; }
        public string PAGE_ID { get; set; }
        public int ART { get; set; }
        public string DATEINAME { get; set; }
        public string EXTENSION { get; set; }
        public DateTime ERSTELLT { get; set; }
        public string ERSTELLER { get; set; }
        public long FILESIZE { get; set; }
    }

    /// <summary>One stored file of a page.</summary>
    public class CFileItem
    {
        private readonly CBaseSystemContext _ctx;

        public CFileItem(CBaseSystemContext ctx, CFileItemData data)
        {
            _ctx = ctx;
            Data = data;
        }

        public CFileItemData Data { get; private set; }

        public static string StorePath(CBaseSystemContext ctx, string sSysId, string sExtension)
        {
            return Path.Combine(ctx.Dirs.DEF_DATA, "Pages", sSysId + "." + sExtension);
        }

        /// <summary>The stored file itself.</summary>
        public FileInfo DirectAccess()
        {
            return new FileInfo(StorePath(_ctx, Data.SYS_ID, Data.EXTENSION));
        }

        /// <summary>Copies the file into sTargetDir as &lt;SYS_ID&gt;.&lt;EXTENSION&gt;; null when that fails.</summary>
        public FileInfo GetFile(string sTargetDir)
        {
            try
            {
                string sTarget = Path.Combine(sTargetDir, Data.SYS_ID + "." + Data.EXTENSION);
                File.Copy(DirectAccess().FullName, sTarget, true);
                return new FileInfo(sTarget);
            }
            catch
            {
                return null;
            }
        }
    }

    public class CPage
    {
        private readonly CBaseSystemContext _ctx;
        private readonly Dictionary<DOK_ART, CFileItem> _items = new Dictionary<DOK_ART, CFileItem>();

        private CPage(CBaseSystemContext ctx, CPageData data)
        {
            _ctx = ctx;
            Data = data;
        }

        public CPageData Data { get; private set; }
        public CFileItem DocFile { get { return Item(DOK_ART.DOK_FILE); } }
        public CFileItem FullTextFile { get { return Item(DOK_ART.OCR); } }
        public CFileItem AnnoFile { get { return Item(DOK_ART.DOK_ANNO); } }

        private CFileItem Item(DOK_ART art)
        {
            CFileItem item;
            return _items.TryGetValue(art, out item) ? item : null;
        }

        /// <summary>The page with its file items, or null when there is no such page.</summary>
        public static CPage GetFromId(CBaseSystemContext ctx, string sPageId)
        {
            using (OdbcConnection con = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                con.Open();
                CPage page;
                using (OdbcCommand cmd = new OdbcCommand("select SYS_ID, HEFT_ID, POS from SYS_DMS_PAGES where SYS_ID = ?", con))
                {
                    cmd.Parameters.AddWithValue("@SYS_ID", sPageId ?? "");
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        page = new CPage(ctx, new CPageData { SYS_ID = reader["SYS_ID"].ToString(), HEFT_ID = reader["HEFT_ID"].ToString(), POS = Convert.ToInt32(reader["POS"]) });
                    }
                }
                using (OdbcCommand cmd = new OdbcCommand("select SYS_ID, ART, DATEINAME, EXTENSION, ERSTELLT, ERSTELLER, FILESIZE from SYS_DMS_DOC where PAGE_ID = ?", con))
                {
                    cmd.Parameters.AddWithValue("@PAGE_ID", sPageId);
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            var data = new CFileItemData
                            {
                                SYS_ID = reader["SYS_ID"].ToString(),
                                PAGE_ID = sPageId,
                                ART = Convert.ToInt32(reader["ART"]),
                                DATEINAME = reader["DATEINAME"].ToString(),
                                EXTENSION = reader["EXTENSION"].ToString(),
                                ERSTELLT = reader["ERSTELLT"] is DateTime ? (DateTime)reader["ERSTELLT"] : DateTime.MinValue,
                                ERSTELLER = reader["ERSTELLER"].ToString(),
                                FILESIZE = reader["FILESIZE"] is DBNull ? 0 : Convert.ToInt64(reader["FILESIZE"])
                            };
                            page._items[(DOK_ART)data.ART] = new CFileItem(ctx, data);
                        }
                }
                return page;
            }
        }

        /// <summary>
        /// Copies the page's files into the folders given (null folders are skipped); the thumbnail is a PNG made
        /// from the page image. Files the page does not have stay empty in the result.
        /// </summary>
        public PAGE_UNION GetAsPage_Union(string sDocDir, string sThmbDir, string sAnnoDir, string sVTDir)
        {
            PAGE_UNION union = new PAGE_UNION();
            union.fDocFile = CopyTo(DocFile, sDocDir);
            union.fAnnoFile = CopyTo(AnnoFile, sAnnoDir);
            union.fFullTextFile = CopyTo(FullTextFile, sVTDir);
            if (sThmbDir != null && DocFile != null)
            {
                string sThumb = Path.Combine(sThmbDir, Path.GetFileNameWithoutExtension(DocFile.Data.DATEINAME) + ".png");
                using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(DocFile.DirectAccess().FullName))))
                {
                    double scale = Math.Min(200.0 / img.Width, 200.0 / img.Height);
                    using (Bitmap thumb = new Bitmap(img, Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))))
                        using (FileStream fs = File.Create(sThumb))
                            thumb.Save(fs, ImageFormat.Png);
                }
                union.fThumbFile = Describe(sThumb);
            }
            return union;
        }

        private static PAGE_FILE CopyTo(CFileItem item, string sDir)
        {
            if (item == null || sDir == null)
                return new PAGE_FILE();
            string sTarget = Path.Combine(sDir, item.Data.DATEINAME);
            File.Copy(item.DirectAccess().FullName, sTarget, true);
            return Describe(sTarget);
        }

        private static PAGE_FILE Describe(string sPath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(sPath))
                return new PAGE_FILE { strName = Path.GetFileName(sPath), strPath = sPath, strHash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "") };
        }

        public void AddFileItem(FileInfo file, DOK_ART art, string sKuerzel)
        {
            AddFileItem(new UA_BYTEFILE { FileBytes = File.ReadAllBytes(file.FullName), Extension = file.Extension.TrimStart('.'), Name = file.Name }, art, sKuerzel);
        }

        /// <summary>Stores the file as a new item of that kind of this page.</summary>
        public void AddFileItem(UA_BYTEFILE file, DOK_ART art, string sKuerzel)
        {
            var data = new CFileItemData
            {
                SYS_ID = Guid.NewGuid().ToString("N"), PAGE_ID = Data.SYS_ID, ART = (int)art, DATEINAME = file.Name,
                EXTENSION = file.Extension, ERSTELLT = DateTime.Now, ERSTELLER = sKuerzel, FILESIZE = file.FileBytes.Length
            };
            string sPath = CFileItem.StorePath(_ctx, data.SYS_ID, data.EXTENSION);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllBytes(sPath, file.FileBytes);
            using (OdbcConnection con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            using (OdbcCommand cmd = new OdbcCommand("insert into SYS_DMS_DOC (SYS_ID, PAGE_ID, ART, DATEINAME, EXTENSION, ERSTELLT, ERSTELLER, FILESIZE) values (?, ?, ?, ?, ?, ?, ?, ?)", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("@SYS_ID", data.SYS_ID);
                cmd.Parameters.AddWithValue("@PAGE_ID", data.PAGE_ID);
                cmd.Parameters.AddWithValue("@ART", data.ART);
                cmd.Parameters.AddWithValue("@DATEINAME", data.DATEINAME);
                cmd.Parameters.AddWithValue("@EXTENSION", data.EXTENSION);
                cmd.Parameters.AddWithValue("@ERSTELLT", data.ERSTELLT);
                cmd.Parameters.AddWithValue("@ERSTELLER", data.ERSTELLER ?? "");
                cmd.Parameters.AddWithValue("@FILESIZE", (int)data.FILESIZE);
                cmd.ExecuteNonQuery();
            }
            _items[art] = new CFileItem(_ctx, data);
        }

        /// <summary>Replaces the bytes of the item of that kind with the file.</summary>
        public void UpdateFileItemBinary(FileInfo file, DOK_ART art, string sKuerzel, OdbcConnection con)
        {
            CFileItem item = Item(art);
            File.Copy(file.FullName, item.DirectAccess().FullName, true);
            using (OdbcCommand cmd = new OdbcCommand("update SYS_DMS_DOC set FILESIZE = ?, ERSTELLER = ?, ERSTELLT = ? where SYS_ID = ?", con))
            {
                cmd.Parameters.AddWithValue("@FILESIZE", (int)file.Length);
                cmd.Parameters.AddWithValue("@ERSTELLER", sKuerzel ?? "");
                cmd.Parameters.AddWithValue("@ERSTELLT", DateTime.Now);
                cmd.Parameters.AddWithValue("@SYS_ID", item.Data.SYS_ID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Deletes the item of that kind and its file; false when the page has none.</summary>
        public bool DeleteFileItem(DOK_ART art, OdbcConnection con)
        {
            CFileItem item = Item(art);
            if (item == null)
                return false;
            using (OdbcCommand cmd = new OdbcCommand("delete from SYS_DMS_DOC where SYS_ID = ?", con))
            {
                cmd.Parameters.AddWithValue("@SYS_ID", item.Data.SYS_ID);
                cmd.ExecuteNonQuery();
            }
            File.Delete(item.DirectAccess().FullName);
            _items.Remove(art);
            return true;
        }
    }

    public enum DocState { Unvollstaendig = 0, Vollstaendig = 1 }
}

namespace Uniarchiv.UACommonUD.ScanFeldAP
{
    /// <summary>Marks the namespace, which the code imports but takes no type from.</summary>
    internal static class NamespaceMarker
    {
    }
}
