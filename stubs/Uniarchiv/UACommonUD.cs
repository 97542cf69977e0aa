// Stand-in for the capture document library (Uniarchiv.UACommonUD): a page (CPage) is a SYS_DMS_PAGES row, its file
// items are SYS_DMS_DOC rows (ART 0 page image, 1 full text, 2 formatted image, 4 annotation) whose bytes are kept
// in the page store DEF_DATA\Pages\<SYS_ID of the item>.<EXTENSION>; the thumbnail of a page is made from its
// image. Templates ("Vorlagen") are files under DEF_DATA\Vorlagen. OCR hands on to Debian's tesseract (German): the
// text it yields for a page is the recognised words line by line, then the line ":::::~~~~~S2D~~~~~:::::" and a word
// line "x;y;width;height;word" for each word in pixels of the page image. Deskewing is a plain stand-in too: the image stays as it is. Rotation is done on the image
// (System.Drawing). Also the duplicate search (archived capture documents with the same number, date and amount),
// the user's stack filter (kept in SYS_USER_PREF) and the plain stand-ins of the job server client (UAWCF, never
// alive) and of the system stack lookup.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using common_cs;
using UAManagement;
using UAManagement.Capture;
using UAManagement.Context;
using UAManagement.Server;
using Uniarchiv.Context;

namespace Uniarchiv.UACommonUD
{
    /// <summary>Kind of a page's file item (SYS_DMS_DOC.ART); the stack access and the viewer name two of them differently.</summary>
    public enum DOK_ART
    {
        DOK_FILE = 0,
        ROHSCAN = DOK_FILE,
        OCR = 1,
        EXFORMATED = 2,
        DOK_ANNO = 4,
        ANNOTATION = DOK_ANNO
    }

    /// <summary>Traffic light of a document (SYS_DMS_HEFT.SIGNAL_STATE).</summary>
    public enum ThumbSLightState
    {
        NONE = 0,
        INACTIVE = 1
    }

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

        public UA_BYTEFILE GetFile()
        {
            return new UA_BYTEFILE { FileBytes = File.ReadAllBytes(DirectAccess().FullName), Extension = Data.EXTENSION, Name = Data.DATEINAME };
        }

        /// <summary>Renames the item (its name, not its stored file).</summary>
        public void Rename(string sNewName, OdbcConnection con)
        {
            StubDb.Execute(con, "update SYS_DMS_DOC set DATEINAME = ? where SYS_ID = ?", sNewName, Data.SYS_ID);
            Data.DATEINAME = sNewName;
        }

        /// <summary>Writes new bytes into the stored file and its size into the row.</summary>
        internal void Replace(byte[] bytes, OdbcConnection con)
        {
            File.WriteAllBytes(DirectAccess().FullName, bytes);
            Data.FILESIZE = bytes.Length;
            StubDb.Execute(con, "update SYS_DMS_DOC set FILESIZE = ? where SYS_ID = ?", bytes.Length, Data.SYS_ID);
        }

        internal static List<CFileItem> GetAll(CBaseSystemContext ctx, string sPageId, OdbcConnection con)
        {
            var items = new List<CFileItem>();
            using (OdbcDataReader reader = StubDb.Read(con, "select SYS_ID, ART, DATEINAME, EXTENSION, ERSTELLT, ERSTELLER, FILESIZE from SYS_DMS_DOC where PAGE_ID = ?", sPageId ?? ""))
            {
                while (reader.Read())
                    items.Add(new CFileItem(ctx, new CFileItemData
                    {
                        SYS_ID = reader["SYS_ID"].ToString(),
                        PAGE_ID = sPageId,
                        ART = Convert.ToInt32(reader["ART"]),
                        DATEINAME = reader["DATEINAME"].ToString(),
                        EXTENSION = reader["EXTENSION"].ToString(),
                        ERSTELLT = reader["ERSTELLT"] is DateTime ? (DateTime)reader["ERSTELLT"] : DateTime.MinValue,
                        ERSTELLER = reader["ERSTELLER"].ToString(),
                        FILESIZE = reader["FILESIZE"] is DBNull ? 0 : Convert.ToInt64(reader["FILESIZE"])
                    }));
            }
            return items;
        }

        /// <summary>Deletes the row and the stored file.</summary>
        internal void Delete(OdbcConnection con)
        {
            StubDb.Execute(con, "delete from SYS_DMS_DOC where SYS_ID = ?", Data.SYS_ID);
            File.Delete(DirectAccess().FullName);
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
        public const string S2D_MARKER = ":::::~~~~~S2D~~~~~:::::";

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
                PageInfo info = Page.GetById(sPageId, con);
                if (info == null)
                    return null;
                CPage page = new CPage(ctx, new CPageData { SYS_ID = info.SYS_ID, HEFT_ID = info.HEFT_ID, POS = info.POS });
                foreach (CFileItem item in CFileItem.GetAll(ctx, sPageId, con))
                    page._items[(DOK_ART)item.Data.ART] = item;
                return page;
            }
        }

        /// <summary>A new page without files in the document at position nPos (-1: after the last page).</summary>
        public static CPage AddNew(CBaseSystemContext ctx, string sHeftId, int nPos, OdbcConnection openCon)
        {
            using (OdbcConnection own = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                OdbcConnection con = openCon ?? own;
                if (nPos <= 0)
                    nPos = CaptureDb.NextPos(con, "select MAX(POS) from SYS_DMS_PAGES where HEFT_ID = ?", sHeftId);
                else
                    StubDb.Execute(con, "update SYS_DMS_PAGES set POS = POS+1 where HEFT_ID = ? and POS >= ?", sHeftId, nPos);
                CPageData data = new CPageData { SYS_ID = Guid.NewGuid().ToString("N"), HEFT_ID = sHeftId, POS = nPos };
                StubDb.Execute(con, "insert into SYS_DMS_PAGES (SYS_ID, HEFT_ID, POS) values (?, ?, ?)", data.SYS_ID, sHeftId, nPos);
                return new CPage(ctx, data);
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
                StubDb.Execute(con, "insert into SYS_DMS_DOC (SYS_ID, PAGE_ID, ART, DATEINAME, EXTENSION, ERSTELLT, ERSTELLER, FILESIZE) values (?, ?, ?, ?, ?, ?, ?, ?)",
                    data.SYS_ID, data.PAGE_ID, data.ART, data.DATEINAME, data.EXTENSION, data.ERSTELLT, data.ERSTELLER ?? "", (int)data.FILESIZE);
            _items[art] = new CFileItem(_ctx, data);
        }

        /// <summary>Replaces the bytes of the item of that kind with the file.</summary>
        public void UpdateFileItemBinary(FileInfo file, DOK_ART art, string sKuerzel, OdbcConnection con)
        {
            CFileItem item = Item(art);
            File.Copy(file.FullName, item.DirectAccess().FullName, true);
            StubDb.Execute(con, "update SYS_DMS_DOC set FILESIZE = ?, ERSTELLER = ?, ERSTELLT = ? where SYS_ID = ?",
                (int)file.Length, sKuerzel ?? "", DateTime.Now, item.Data.SYS_ID);
        }

        /// <summary>Deletes the item of that kind and its file; false when the page has none.</summary>
        public bool DeleteFileItem(DOK_ART art, OdbcConnection con)
        {
            CFileItem item = Item(art);
            if (item == null)
                return false;
            item.Delete(con);
            _items.Remove(art);
            return true;
        }

        /// <summary>Deletes the page with its files; the later pages of the document move up.</summary>
        public void Delete(OdbcConnection con)
        {
            Page.Delete(new PageInfo { SYS_ID = Data.SYS_ID }, con);
            _items.Clear();
        }

        /// <summary>Moves the page into the document at position nPos; the positions in both documents follow.</summary>
        public bool ChangeHeftung(string sNewHeftId, int nPos, OdbcConnection con)
        {
            StubDb.Execute(con, "update SYS_DMS_PAGES set POS = POS-1 where HEFT_ID = ? and POS > ?", Data.HEFT_ID, Data.POS);
            StubDb.Execute(con, "update SYS_DMS_PAGES set POS = POS+1 where HEFT_ID = ? and POS >= ?", sNewHeftId, nPos);
            if (StubDb.Execute(con, "update SYS_DMS_PAGES set HEFT_ID = ?, POS = ? where SYS_ID = ?", sNewHeftId, nPos, Data.SYS_ID) != 1)
                return false;
            Data.HEFT_ID = sNewHeftId;
            Data.POS = nPos;
            return true;
        }

        /// <summary>OCR by tesseract (see the file head): replaces the page's full text; false when the page has no image.</summary>
        public bool CreateOCRText(string sKuerzel, OdbcConnection con, byte nOptions)
        {
            CFileItem image = DocFile;
            if (image == null)
                return false;
            var start = new ProcessStartInfo("tesseract", "\"" + image.DirectAccess().FullName + "\" stdout -l deu tsv")
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            string tsv;
            using (Process tesseract = Process.Start(start))
            {
                tsv = tesseract.StandardOutput.ReadToEnd();
                tesseract.WaitForExit();
            }
            // tsv columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text; level 5 is a word
            StringBuilder text = new StringBuilder(), words = new StringBuilder();
            string line = null;
            foreach (string row in tsv.Split('\n'))
            {
                string[] c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim() == "")
                    continue;
                string key = c[2] + "." + c[3] + "." + c[4];
                if (line != null)
                    text.Append(key == line ? " " : "\r\n");
                line = key;
                text.Append(c[11]);
                words.Append(c[6] + ";" + c[7] + ";" + c[8] + ";" + c[9] + ";" + c[11] + "\r\n");
            }
            string name = Path.GetFileNameWithoutExtension(image.Data.DATEINAME) + ".txt";
            DeleteFileItem(DOK_ART.OCR, con);
            AddFileItem(new UA_BYTEFILE { FileBytes = Encoding.Default.GetBytes(text + "\r\n" + S2D_MARKER + "\r\n" + words), Extension = "txt", Name = name }, DOK_ART.OCR, sKuerzel);
            return true;
        }

        /// <summary>Turns the page image by the RotateFlipType value (1: 90°, 2: 180°, 3: 270° clockwise) and stores it as TIFF.</summary>
        public BoolResult RotateAndSave(int nRotationFlag)
        {
            CFileItem image = DocFile;
            if (image == null)
                return new BoolResult(false, Data.SYS_ID + ": Die Seite hat kein Bild.");
            byte[] bytes;
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(image.DirectAccess().FullName))))
            using (Bitmap turned = new Bitmap(img))
            using (MemoryStream ms = new MemoryStream())
            {
                turned.RotateFlip((RotateFlipType)nRotationFlag);
                turned.Save(ms, ImageFormat.Tiff);
                bytes = ms.ToArray();
            }
            using (OdbcConnection con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
                image.Replace(bytes, con);
            return new BoolResult(true);
        }

        /// <summary>Deskew stand-in: the image stays as it is.</summary>
        public BoolResult DeskewAndSave(string sKuerzel)
        {
            return DocFile == null ? new BoolResult(false, Data.SYS_ID + ": Die Seite hat kein Bild.") : new BoolResult(true);
        }

        /// <summary>
        /// Saves the page as template: Vorlagen\&lt;name&gt;.vlg names the image file, the folder Vorlagen\&lt;name&gt;
        /// holds &lt;name&gt;.tif (image), .txt (full text) and .ann (annotation) as far as the page has them.
        /// </summary>
        public void AlsVorlage(string sName)
        {
            string dir = Path.Combine(_ctx.Dirs.DEF_DATA, "Vorlagen");
            Directory.CreateDirectory(Path.Combine(dir, sName));
            File.WriteAllText(Path.Combine(dir, sName + ".vlg"), sName + ".tif", Encoding.Default);
            var items = new Dictionary<string, CFileItem> { { ".tif", DocFile }, { ".txt", FullTextFile }, { ".ann", AnnoFile } };
            foreach (KeyValuePair<string, CFileItem> item in items)
            {
                if (item.Value != null)
                    File.Copy(item.Value.DirectAccess().FullName, Path.Combine(dir, sName, sName + item.Key), true);
            }
        }

        /// <summary>Barcode engine stand-in: no barcode is found.</summary>
        public Barcode GetBarcode(RuleData[] rules)
        {
            return null;
        }
    }

    /// <summary>An archived capture document with the number, date and amount of the one checked.</summary>
    public class DOUBLETTE
    {
        public string HEFT_ID { get; set; }
        public string NAME { get; set; }
        public string BELEGFELD1 { get; set; }
        public DateTime DATUM { get; set; }
        public double UMSATZ { get; set; }
    }

    public enum DocState { Unvollstaendig = 0, Vollstaendig = 1 }

    public static class DoublettenChecker
    {
        /// <summary>
        /// The archived documents (STAT_ARC 1) in the user's stacks whose index fields "Belegfeld 1", "Datum" and
        /// "Umsatz" hold the same number, day and amount.
        /// </summary>
        public static DOUBLETTE[] SucheDoubletten(string belegfeld1, DateTime datum, double umsatz, string kuerzel, OdbcConnection con)
        {
            var candidates = new Dictionary<string, DOUBLETTE>();
            using (OdbcDataReader r = StubDb.Read(con, @"select h.ID, h.NAME, i.FELDNAME, i.WERT from SYS_INDEX i
                join SYS_DMS_HEFT h on h.ID = i.HEFT_ID join SYS_MAPPEN m on m.ID = h.MAPPEN_ID join SYS_STAPEL s on s.ID = m.STAPEL_ID
                where s.USER_ID = ? and h.STAT_ARC = 1 and h.ID in (select HEFT_ID from SYS_INDEX where FELDNAME = 'Belegfeld 1' and WERT = ?)",
                kuerzel, belegfeld1 ?? ""))
            {
                while (r.Read())
                {
                    string id = r["ID"].ToString(), value = r["WERT"].ToString();
                    DOUBLETTE d;
                    if (!candidates.TryGetValue(id, out d))
                        candidates[id] = d = new DOUBLETTE { HEFT_ID = id, NAME = r["NAME"].ToString(), BELEGFELD1 = belegfeld1, DATUM = DateTime.MinValue, UMSATZ = double.NaN };
                    DateTime date;
                    double amount;
                    if (r["FELDNAME"].ToString() == "Datum" && DateTime.TryParse(value, out date))
                        d.DATUM = date;
                    else if (r["FELDNAME"].ToString() == "Umsatz" && double.TryParse(value, out amount))
                        d.UMSATZ = amount;
                }
            }
            var result = new List<DOUBLETTE>();
            foreach (DOUBLETTE d in candidates.Values)
            {
                if (d.DATUM.Date == datum.Date && d.UMSATZ == umsatz)
                    result.Add(d);
            }
            return result.ToArray();
        }
    }

    public enum ArchivingState
    {
        Alle = -1,
        NichtArchiviert = 0,
        Archiviert = 1
    }

    public enum ExportingState
    {
        Alle = -1,
        NichtExportiert = 0,
        Exportiert = 1
    }

    public enum StackFilterEditingState
    {
        Alle = -1,
        Offen = 0,
        Gespeichert = 1
    }

    public enum StackFilterLightState
    {
        Alle = 0
    }

    /// <summary>The user's filter of the stack view per module, kept in SYS_USER_PREF as "archiving;exporting;editing;light".</summary>
    public class StackFilter
    {
        private readonly string _sKuerzel;
        private readonly UniarchModul _Modul;
        private readonly CBaseSystemContext _Context;

        public StackFilter(ArchivingState archivingState, ExportingState exportingState, StackFilterEditingState editingState,
            StackFilterLightState lightState, string sKuerzel, UniarchModul modul, CBaseSystemContext context)
        {
            ArchivingState = archivingState;
            ExportingState = exportingState;
            EditingState = editingState;
            SignalLightState = lightState;
            _sKuerzel = sKuerzel;
            _Modul = modul;
            _Context = context;
        }

        public ArchivingState ArchivingState { get; set; }
        public ExportingState ExportingState { get; set; }
        public StackFilterEditingState EditingState { get; set; }
        public StackFilterLightState SignalLightState { get; set; }

        private string Key
        {
            get { return "STACKFILTER_" + _Modul; }
        }

        /// <summary>Takes the saved filter; without one the values given stay.</summary>
        public BoolResult LoadFromDB()
        {
            try
            {
                using (var con = new OdbcConnection(_Context.ConContext.ConnStrUD))
                using (OdbcDataReader r = StubDb.Read(con, "select WERT from SYS_USER_PREF where KUERZEL=? and SCHLUESSEL=?", _sKuerzel, Key))
                {
                    if (r.Read())
                    {
                        string[] v = r["WERT"].ToString().Split(';');
                        ArchivingState = (ArchivingState)int.Parse(v[0]);
                        ExportingState = (ExportingState)int.Parse(v[1]);
                        EditingState = (StackFilterEditingState)int.Parse(v[2]);
                        SignalLightState = (StackFilterLightState)int.Parse(v[3]);
                    }
                }
                return new BoolResult(true);
            }
            catch (Exception ex)
            {
                return new BoolResult(false, ex.Message);
            }
        }

        public BoolResult SaveToDB()
        {
            try
            {
                string value = string.Join(";", (int)ArchivingState, (int)ExportingState, (int)EditingState, (int)SignalLightState);
                using (var con = new OdbcConnection(_Context.ConContext.ConnStrUD))
                {
                    StubDb.Execute(con, "delete from SYS_USER_PREF where KUERZEL=? and SCHLUESSEL=?", _sKuerzel, Key);
                    StubDb.Execute(con, "insert into SYS_USER_PREF (KUERZEL, SCHLUESSEL, WERT) values (?,?,?)", _sKuerzel, Key, value);
                }
                return new BoolResult(true);
            }
            catch (Exception ex)
            {
                return new BoolResult(false, ex.Message);
            }
        }
    }

    /// <summary>Plain stand-in of the client of the library's job server: there is no server, it is never alive.</summary>
    public class UAWCF
    {
        public UAWCF(ServerInfo serverInfo)
        {
        }

        public static ServerInfo GetServerInfo(string connStr, WCFServerType type, DBType dbType)
        {
            return new ServerInfo { Type = type };
        }

        public bool IsAlive
        {
            get { return false; }
        }

        public bool IsShutDown
        {
            get { return false; }
        }
    }

    public static class CSystemStackManager
    {
        /// <summary>The ID of the system stack of the module: the stack of ART SYSTEM, or null.</summary>
        public static string GetSystemStackGuid(CBaseSystemContext context, UniarchModul modul)
        {
            using (var con = new OdbcConnection(context.ConContext.ConnStrUD))
            {
                string[] ids = CaptureDb.Ids(con, "select ID from SYS_STAPEL where ART=? and MODUL=?", (int)Stapel.StackTypes.SYSTEM, (int)modul);
                return ids.Length == 0 ? null : ids[0];
            }
        }
    }
}

namespace Uniarchiv.UACommonUD.ScanFeldAP
{
    /// <summary>Marks the namespace, which the code imports but takes no type from.</summary>
    internal static class NamespaceMarker
    {
    }
}
