// Stand-in for Uniarchiv.UACommon.ExtendedDocIndex: the capture index of a document, made of its document index
// (SYS_INDEX), accounting main index (SYS_BU_MAIN), split booking lines (SYS_BU_SPLIT) and goods receipts
// (SYS_BUWK), and the mandatory-field check (FELDER.PFLICHT of the document's folder). The stand-in keeps no
// extended index, goods-receipt index or ZUGFeRD data: those parts stay null, as for a document without them.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using UAManagement.Context;
using UAManagement.Helpers;
using UAManagement.Wawi;
using Uniarchiv.Common;
using Uniarchiv.UACommonDlg.Wawi;
using Uniarchiv.UACommonUD;

namespace Uniarchiv.UACommon.ExtendedDocIndex
{
    public interface IExtendedDocIndex
    {
        void Load();
        void Load(OdbcConnection con);
    }

    /// <summary>A loaded part of the capture index.</summary>
    public class CapIndexPart<T>
    {
        private readonly T _data;

        public CapIndexPart(T data)
        {
            _data = data;
        }

        public T GetInfoData()
        {
            return _data;
        }
    }

    /// <summary>The split booking lines of a document, by POS; Save stores them with the main index.</summary>
    public class FibuSplitIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;
        private readonly SysBuMainIndex _mainIndex;
        private SplitInfo[] _splits = new SplitInfo[0];

        public FibuSplitIndex(CBaseSystemContext ctx, string docId, SysBuMainIndex mainIndex)
        {
            _ctx = ctx;
            _docId = docId;
            _mainIndex = mainIndex;
        }

        public void Load(OdbcConnection con)
        {
            _splits = IndexDb.Read<SplitInfo>(con, "select * from SYS_BU_SPLIT where HEFT_ID=? order by POS", _docId).ToArray();
        }

        public SplitInfo[] GetInfoData()
        {
            return _splits;
        }

        public void SetInfoData(SplitInfo[] splits)
        {
            _splits = splits ?? new SplitInfo[0];
        }

        /// <summary>Stores the booking: the main index and the split lines (replacing the stored ones).</summary>
        public void Save()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            {
                con.Open();
                _mainIndex.Save(con);
                IndexDb.Execute(con, "delete from SYS_BU_SPLIT where HEFT_ID=?", _docId);
                foreach (SplitInfo split in _splits)
                {
                    split.HEFT_ID = _docId;
                    IndexDb.Insert(con, "SYS_BU_SPLIT", split);
                }
            }
        }
    }

    public class CapIndexCollection : IExtendedDocIndex
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _docId;
        private readonly bool _bLoadAll, _bLoadBuWk, _bLoadDocIndex, _bLoadFibuMain, _bLoadFibuSplit;

        /// <summary>Deletes the capture index fields of the document.</summary>
        public static void DeleteAll(string docId, CBaseSystemContext ctx, OdbcConnection con)
        {
            IndexDb.Execute(con, "delete from SYS_INDEX where HEFT_ID=?", docId ?? "");
        }

        /// <summary>
        /// bLoadAll loads every part; otherwise the flags name the parts: goods receipts (WawiOrders), ZUGFeRD,
        /// goods-receipt index, extended index, document index, main index, split lines (with the main index).
        /// </summary>
        public CapIndexCollection(CBaseSystemContext ctx, string docId, bool bLoadAll, bool bLoadBuWk, bool bLoadZUGFeRD,
            bool bLoadWareneingang, bool bLoadExtDocIndex, bool bLoadDocIndex, bool bLoadFibuMain, bool bLoadFibuSplit)
        {
            _ctx = ctx;
            _docId = docId;
            _bLoadAll = bLoadAll;
            _bLoadBuWk = bLoadBuWk;
            _bLoadDocIndex = bLoadDocIndex;
            _bLoadFibuMain = bLoadFibuMain;
            _bLoadFibuSplit = bLoadFibuSplit;
        }

        public bool IsLoaded { get; private set; }
        public SysDocIndex DocIndex { get; private set; }
        public SysDocIndex ExtDocIndex { get; private set; }
        public SysBuMainIndex FibuMainIndex { get; private set; }
        public FibuSplitIndex FibuSplitIndex { get; private set; }
        public CapIndexPart<WareneingangInfo[]> WareneingangIndex { get; private set; }
        public CapIndexPart<BuWkInfoBase[]> WawiOrders { get; private set; }
        public CapIndexPart<ZUGPFeRDIndexInfo> ZUGFeRD { get; private set; }

        public void Load()
        {
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
                Load(con);
        }

        public void Load(OdbcConnection con)
        {
            if (_bLoadAll || _bLoadDocIndex)
            {
                DocIndex = new SysDocIndex(_ctx, _docId);
                ((IExtendedDocIndex)DocIndex).Load(con);
            }
            if (_bLoadAll || _bLoadFibuMain || _bLoadFibuSplit)
            {
                FibuMainIndex = new SysBuMainIndex(_ctx, _docId);
                FibuMainIndex.Load(con);
            }
            if (_bLoadAll || _bLoadFibuSplit)
            {
                FibuSplitIndex = new FibuSplitIndex(_ctx, _docId, FibuMainIndex);
                FibuSplitIndex.Load(con);
            }
            if (_bLoadAll || _bLoadBuWk)
            {
                BuWkModel[] buWk = BuWkModel.GetByHeftID(con, _docId) ?? new BuWkModel[0];
                WawiOrders = new CapIndexPart<BuWkInfoBase[]>(buWk.Select(b => (BuWkInfoBase)b.BuWkData).ToArray());
            }
            IsLoaded = true;
        }

        /// <summary>Sets the main index from the document index and stores the document index and/or the main index.</summary>
        public void UpdateSysBuMainIndexFromSysIndex(bool bSaveSysIndex, bool bSaveSysBuMain)
        {
            FibuMainIndex.SetFromDocIndex(DocIndex);
            using (var con = new OdbcConnection(_ctx.ConContext.ConnStrUD))
            {
                if (bSaveSysIndex)
                    DocIndex.Save(con);
                if (bSaveSysBuMain)
                    FibuMainIndex.Save(con);
            }
        }

        /// <summary>
        /// True when every mandatory field of the document's folder (FELDER.PFLICHT = 1) has a value in its index;
        /// the result is kept in SYS_DMS_HEFT.HAS_ALL_DATA.
        /// </summary>
        public static bool PruefePflichtfelderUD(string docId, CBaseSystemContext ctx, int mandNr, int kanzlei, int betriebNr, out DocState docState)
        {
            using (var con = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                List<FeldName> missing = IndexDb.Read<FeldName>(con, @"select f.NAME from SYS_DMS_HEFT h join FELDER f on f.ARO = h.ZIELARO
                    left join SYS_INDEX i on i.HEFT_ID = h.ID and i.FELDNAME = f.NAME where h.ID = ? and f.PFLICHT = 1 and trim(coalesce(i.WERT, '')) = ''", docId);
                bool complete = missing.Count == 0;
                IndexDb.Execute(con, "update SYS_DMS_HEFT set HAS_ALL_DATA=? where ID=?", complete ? 1 : 0, docId);
                docState = complete ? DocState.Vollstaendig : DocState.Unvollstaendig;
                return complete;
            }
        }

        private class FeldName
        {
            public string NAME { get; set; }
        }
    }
}
