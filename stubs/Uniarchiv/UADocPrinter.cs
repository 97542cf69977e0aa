// Stand-in for the printer and export classes of the Uniarchiv library. CPdfPrinter is a plain stand-in behind
// the licence gate (it prints nothing without a licensed user context, which the gate never gives).
// CExportFileWeb copies the pages' image files into its work folder (in a folder per document with
// holdStructure, as PNG with the annotations drawn on with annoBranding or EXPORT_TYPE.PNG) and zips them
// into a zip of its own in the work folder.
using System;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using common_cs;
using UAManagement.Context;
using Uniarchiv.Common;
using Uniarchiv.Context;
using Uniarchiv.UAAnnotations;

namespace Uniarchiv.UACommonUD.UADocPrinter
{
    public enum PrintingModus { TRUST }

    public enum EXPORT_TYPE { ORIGINAL = 0, PNG = 1 }

    public class CPdfPrinter
    {
        private readonly string _sPdfFile;
        private readonly CUserContext _userContext;

        public CPdfPrinter(string sPdfFile, CUserContext userContext, PrintingModus modus, UniarchModul modul)
        {
            _sPdfFile = sPdfFile;
            _userContext = userContext;
        }

        /// <summary>False without a licensed user context; there is no PDF renderer in this stand-in.</summary>
        public bool ExpDocument(PAGE_UNION[] pages, UADocIndex idx)
        {
            if (!_userContext.IsLicensed)
                return false;
            throw new NotSupportedException("Kein PDF-Renderer vorhanden.");
        }
    }

    public class CExportFileWeb
    {
        private readonly string _sWorkFolder;
        private readonly string _sFilesFolder;
        private readonly bool _bAnnoBranding;
        private readonly bool _bHoldStructure;
        private readonly EXPORT_TYPE _exportType;
        private readonly string _sKuerzel;
        private readonly CBaseSystemContext _ctx;

        public CExportFileWeb(string sWorkFolder, bool bAnnoBranding, bool bHoldStructure, EXPORT_TYPE exportType, string sKuerzel, int nMandNr, CBaseSystemContext ctx)
        {
            _sWorkFolder = sWorkFolder;
            _sFilesFolder = Path.Combine(sWorkFolder, "files");
            Directory.CreateDirectory(_sFilesFolder);
            _bAnnoBranding = bAnnoBranding;
            _bHoldStructure = bHoldStructure;
            _exportType = exportType;
            _sKuerzel = sKuerzel;
            _ctx = ctx;
        }

        /// <summary>Adds the page's image to the export; false when the page or its image is missing.</summary>
        public bool ExpPagesAsFile(string sPageUID)
        {
            CPage page = CPage.GetFromId(_ctx, sPageUID);
            if (page == null || page.DocFile == null)
                return false;
            string sDir = _sFilesFolder;
            if (_bHoldStructure)
                sDir = Path.Combine(sDir, DocumentFolderName(page.Data.HEFT_ID));
            Directory.CreateDirectory(sDir);
            string sSource = page.DocFile.DirectAccess().FullName;
            string sName = Path.GetFileNameWithoutExtension(page.DocFile.Data.DATEINAME);
            UAAnnoManagement annos = null;
            if (_bAnnoBranding && page.AnnoFile != null)
            {
                annos = new UAAnnoManagement(_sKuerzel, false, CHelpers.CreateStampFileProvider(_ctx));
                annos.Load(page.AnnoFile.DirectAccess().FullName);
            }
            if (_exportType == EXPORT_TYPE.ORIGINAL && annos == null)
            {
                File.Copy(sSource, UniqueName(sDir, sName, Path.GetExtension(page.DocFile.Data.DATEINAME)));
                return true;
            }
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sSource))))
            using (Bitmap bmp = new Bitmap(img.Width, img.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                    if (annos != null)
                        foreach (Layer note in annos.Manager.Notes)
                            note.Draw(g, annos.StampProvider);
                }
                using (FileStream fs = File.Create(UniqueName(sDir, sName, ".png")))
                    bmp.Save(fs, ImageFormat.Png);
            }
            return true;
        }

        private string DocumentFolderName(string sHeftId)
        {
            using (OdbcConnection con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            {
                string sName = Convert.ToString(UAManagement.StubDb.Scalar(con, "select NAME from SYS_DMS_HEFT where ID = ?", sHeftId));
                foreach (char c in Path.GetInvalidFileNameChars())
                    sName = sName.Replace(c, '_');
                return string.IsNullOrWhiteSpace(sName) ? sHeftId : sName;
            }
        }

        private static string UniqueName(string sDir, string sName, string sExt)
        {
            string sPath = Path.Combine(sDir, sName + sExt);
            for (int i = 2; File.Exists(sPath); i++)
                sPath = Path.Combine(sDir, sName + "(" + i + ")" + sExt);
            return sPath;
        }

        /// <summary>Zips the exported files; returns the full path of the zip, which lies in the work folder.</summary>
        public string CloseExport()
        {
            string sZip = Path.Combine(_sWorkFolder, "Export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            ZipFile.CreateFromDirectory(_sFilesFolder, sZip);
            Directory.Delete(_sFilesFolder, true);
            return sZip;
        }
    }
}
