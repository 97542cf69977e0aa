// Stand-in for the in-memory stack model of the UAManagement library (UAManagement.StructManager): the user's stacks
// of the client company and module with their folders and documents, read from SYS_STAPEL, SYS_MAPPEN and
// SYS_DMS_HEFT. It needs a licensed user context (Uniarchiv.Context), which the licence gate never grants: without
// one it throws. Archiving, analysis and data extraction are engines of the library: plain stand-ins here
// (archiving reports that no archive server is there, the others do nothing).
using System.Collections.Generic;
using System.Data.Odbc;
using common_cs;
using UAManagement.Capture;
using Uniarchiv.Context;

namespace UAManagement.StructManager
{
    public class CStackManager
    {
        private readonly CMandantContext _MandantContext;
        private readonly CUserContext _UserContext;
        private readonly UniarchModul _Modul;
        private readonly List<CStack> _Stacks = new List<CStack>();

        public CStackManager(CSystemContext systemContext, CUserContext userContext, CMandantContext mandantContext, UniarchModul modul)
        {
            if (!userContext.IsLicensed)
                throw new System.UnauthorizedAccessException("Der Benutzerkontext ist nicht lizenziert.");
            _UserContext = userContext;
            _MandantContext = mandantContext;
            _Modul = modul;
        }

        public void LoadStacksInitial()
        {
            _Stacks.Clear();
            foreach (StapelInfo info in Stapel.GetBy_User_Mandant_Modul(_UserContext.Kuerzel, _MandantContext.MandNr, _MandantContext.Kanzlei,
                _MandantContext.BetriebNr, (int)_Modul, _MandantContext.Connection).Result)
                _Stacks.Add(new CStack(info.ID, _MandantContext.Connection));
        }

        public CStack GetStackFromID(string id)
        {
            return _Stacks.Find(s => s.Guid == id);
        }

        public CCapUDDocument GetDocumentFromID(string id)
        {
            foreach (CStack stack in _Stacks)
            {
                CCapUDDocument doc = stack.GetDocumentFromID(id);
                if (doc != null)
                    return doc;
            }
            return null;
        }
    }

    public class CStack
    {
        private readonly OdbcConnection _Con;
        private readonly List<CFolder> _Folders = new List<CFolder>();
        private readonly List<CCapUDDocument> _Documents = new List<CCapUDDocument>();

        internal CStack(string id, OdbcConnection con)
        {
            Guid = id;
            _Con = con;
        }

        public string Guid { get; private set; }
        public bool IsStructLoaded { get; private set; }

        /// <summary>The folders of the stack a job is working on.</summary>
        public static string[] GetWorkingFolders(string stackId, OdbcConnection con)
        {
            return CaptureDb.Ids(con, "select ID from SYS_MAPPEN where STAPEL_ID=? and WORKING_JOB_ID is not null and WORKING_JOB_ID <> '' order by POS", stackId ?? "");
        }

        public void Reload()
        {
            _Folders.Clear();
            _Documents.Clear();
            foreach (string id in CaptureDb.Ids(_Con, "select ID from SYS_MAPPEN where STAPEL_ID=? order by POS", Guid))
                _Folders.Add(new CFolder(id));
            foreach (string id in CaptureDb.Ids(_Con, "select h.ID from SYS_DMS_HEFT h join SYS_MAPPEN m on m.ID = h.MAPPEN_ID where m.STAPEL_ID=?", Guid))
                _Documents.Add(new CCapUDDocument(id));
            IsStructLoaded = true;
        }

        public CCapUDDocument GetDocumentFromID(string id)
        {
            return _Documents.Find(d => d.Guid == id);
        }

        public CFolder GetFolderFromID(string id)
        {
            return _Folders.Find(f => f.Guid == id);
        }

        /// <summary>Data extraction engine stand-in: does nothing.</summary>
        public void DataExtraction()
        {
        }
    }

    public class CFolder
    {
        internal CFolder(string id)
        {
            Guid = id;
        }

        public string Guid { get; private set; }

        /// <summary>Analysis engine stand-in: does nothing.</summary>
        public void Analyse()
        {
        }

        /// <summary>Data extraction engine stand-in: does nothing.</summary>
        public void DataExtraction()
        {
        }
    }

    public class CCapUDDocument
    {
        public enum ArchivierenInternResult
        {
            OKHEFT,
            NOTHINGTOARCHIVE,
            NOARCHIVESERVER
        }

        internal CCapUDDocument(string id)
        {
            Guid = id;
        }

        public string Guid { get; private set; }

        /// <summary>Archive engine stand-in: there is no archive server.</summary>
        public ArchivierenInternResult Archivieren()
        {
            return ArchivierenInternResult.NOARCHIVESERVER;
        }

        /// <summary>Analysis engine stand-in: does nothing.</summary>
        public void Analyse()
        {
        }
    }
}
