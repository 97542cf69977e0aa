/*
 * Writes incoming index data for one document into a CapIndexCollection and reads that document's
 * workflow history. UpdateIndex builds the collection with load flags taken from which parts of
 * the incoming CapIndexInfoObjects are non-null, loads it, sets document index fields, and then
 * writes split data either into the main Fibu index or into the split index. Failures are reported
 * through the returned BoolResult rather than thrown. GetWFHistoryEntrysFromDocId reads
 * SYS_DMS_HISTORY rows over one ODBC connection and then uses the same connection to add each
 * entry's user full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UAManagement;
using UAManagement.Context;
using Uniarchiv;
using Uniarchiv.UACommon.ExtendedDocIndex;
using UAWebCommon.Models;

namespace UAWebCommon
{
    public class CIndexDataHelper
    {
        /// <summary>
        /// The result starts true and is set false, with the error filled in, when any step throws;
        /// a null idx throws inside the try and so also returns false, while an idx whose
        /// DocIndexInfos and SplitInfos are both null only loads the collection and returns true.
        /// </summary>
        public static BoolResult UpdateIndex(string DocId, CapIndexInfoObjects idx, CBaseSystemContext baseSystemContext)
        {
            BoolResult result = new BoolResult(true);
            CapIndexCollection capCollection = null;

            try
            {

                // The BuWkInfos, ZUGPFeRDIndexInfo, WareneingangsInfos, ExtDocIndexInfos and
                // SplitInfos flags are true only when the matching part of idx is non-null; for
                // example, an idx with only DocIndexInfos set passes false for all five. The other
                // three flags are fixed.
                capCollection = new CapIndexCollection(baseSystemContext, DocId, false, idx.BuWkInfos != null, idx.ZUGPFeRDIndexInfo != null, idx.WareneingangsInfos != null, idx.ExtDocIndexInfos != null, true, true, idx.SplitInfos != null);
                capCollection.Load();

                if (idx.DocIndexInfos != null)
                {
                    //Dokumentenindex
                    foreach (var def in idx.DocIndexInfos)
                    {
                        // Pairs are applied in array order, so for a repeated key the later value
                        // is the one set last.
                        capCollection.DocIndex.SetIndexField(def.DicKey, def.DicValue);
                    }
                    // Runs once after all fields are set, not once per field, and only when
                    // DocIndexInfos was given.
                    capCollection.UpdateSysBuMainIndexFromSysIndex(true, true);
                }


                if (idx.SplitInfos != null)
                {
                    // The system variable is read from the database on every call; only the value
                    // 1 enables the single-entry case below.
                    int WFAutoSplit = Helpers.SystemContextVarHelper.GetINT_WERTFromKey("WFAutoSplit", baseSystemContext.ConContext.ConnStrUD);


                    // Exactly one entry with WFAutoSplit 1 goes into the main Fibu index fields;
                    // two or more entries, an empty array, or any other WFAutoSplit value go to
                    // SetInfoData instead.
                    if (idx.SplitInfos.Length == 1 && WFAutoSplit == 1)
                    {
                        capCollection.FibuMainIndex.Data.BRUTTO = idx.SplitInfos[0].BRUTTO;
                        capCollection.FibuMainIndex.Data.BUTEXT = idx.SplitInfos[0].BUTEXT;
                        capCollection.FibuMainIndex.Data.GKONTO = idx.SplitInfos[0].GKONTO;
                        // KOST1, KOST2, KOSTMENGE, BELEGFELD2 and SL_BU are converted with
                        // ToString, while BRUTTO, BUTEXT and GKONTO are assigned as they are.
                        capCollection.FibuMainIndex.Data.KOST1 = idx.SplitInfos[0].KOST1.ToString();
                        capCollection.FibuMainIndex.Data.KOST2 = idx.SplitInfos[0].KOST2.ToString();
                        capCollection.FibuMainIndex.Data.KOSTMENGE = idx.SplitInfos[0].KOSTMENGE.ToString();
                        // BELEGFELD2 is filled from the entry's BELEGFELD2.
                        capCollection.FibuMainIndex.Data.BELEGFELD2 = idx.SplitInfos[0].BELEGFELD2.ToString();
                        capCollection.FibuMainIndex.Data.SL_BU = idx.SplitInfos[0].SL_BU.ToString();

                    }
                    else
                    {
                        capCollection.FibuSplitIndex.SetInfoData(idx.SplitInfos);
                    }
                    // Save runs on both branches, so in the single-entry case the split index is
                    // saved without SetInfoData having been called.
                    capCollection.FibuSplitIndex.Save();
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, becomes the error message.
                result.Error = new CManageError(ex.ToString());
                result.Result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty array for a null or empty id and when opening or querying fails; a
        /// failed user lookup only leaves that entry's Fullname unset.
        /// </summary>
        public static Uniarchiv.CWFHistoryEntry[] GetWFHistoryEntrysFromDocId(string sDocID, CBaseSystemContext baseSystemContext)
        {
            List<Uniarchiv.CWFHistoryEntry> hist = new List<CWFHistoryEntry>();

            if (string.IsNullOrEmpty(sDocID) == false)
            {
                // Rows are returned oldest first. ODBC binds the ? placeholder by position, so the
                // name given to the parameter below plays no part in binding.
                string sSql = @"SELECT GUID
      ,WF_ID
      ,KUERZEL
      ,DOC_ID
      ,TIME_STEMP
      ,ANMERKUNG
,ENTRYTYPE
,USERINFO
,WF_PROCESSTYPE
  FROM SYS_DMS_HISTORY
WHERE DOC_ID = ?
ORDER BY TIME_STEMP
";
                try
                {
                    using (System.Data.Odbc.OdbcConnection con = new System.Data.Odbc.OdbcConnection(baseSystemContext.ConContext.ConnStrUD))
                    {
                        con.Open();

                        using (System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(sSql, con))
                        {
                            cmd.Parameters.AddWithValue("@DOC_ID", sDocID);

                            using (System.Data.Odbc.OdbcDataReader drHist = cmd.ExecuteReader())
                            {
                                while (drHist.Read() == true)
                                {
                                    CWFHistoryEntry wHist = new CWFHistoryEntry();

                                    //Text
                                    wHist.TEXT = drHist["ANMERKUNG"].ToString();

                                    int i = 0;

                                    // An empty or non-numeric ENTRYTYPE, including a DBNull value
                                    // whose ToString is empty, falls back to TextEntry; any number
                                    // is cast as it is, so 7 becomes (WFHistoryEntryType)7.
                                    if (int.TryParse(drHist["ENTRYTYPE"].ToString(), out i) == true)
                                    {
                                        wHist.EntryType = (WFHistoryEntryType)i;
                                    }
                                    else
                                    {
                                        wHist.EntryType = WFHistoryEntryType.TextEntry;
                                    }

                                    //Guid
                                    wHist.GUID = drHist["GUID"].ToString();

                                    //Kuerzel
                                    wHist.KUERZEL = drHist["KUERZEL"].ToString();

                                    //DocId
                                    wHist.DOC_ID = drHist["DOC_ID"].ToString();

                                    wHist.UserInfo = drHist["USERINFO"].ToString();


                                    string sTime = drHist["TIME_STEMP"].ToString();

                                    DateTime pdtTime;

                                    // A missing or unparsable time stamp gets a fixed fallback
                                    // value, so every entry has one; parsing uses the current
                                    // culture.
                                    if (string.IsNullOrEmpty(sTime) == false && DateTime.TryParse(sTime, out pdtTime) == true)
                                    {
                                        wHist.TIME_STAMP = pdtTime;
                                    }
                                    else
                                    {
                                        wHist.TIME_STAMP = new DateTime(1900, 1, 1);
                                    }


                                    // Uses the same fallback pattern as ENTRYTYPE, defaulting to
                                    // NotSet and reusing i.
                                    if (int.TryParse(drHist["WF_PROCESSTYPE"].ToString(), out i) == true)
                                    {
                                        wHist.WF_ProcessType = (WorkflowProcessType)i;
                                    }
                                    else
                                    {
                                        wHist.WF_ProcessType = WorkflowProcessType.NotSet;
                                    }

                                    hist.Add(wHist);

                                }
                            }
                        }

                        // The lookups run only after the reader is disposed, which frees the
                        // still-open connection for GetById.
                        for (int i = 0; i < hist.Count; i++)
                        {
                            try
                            {
                                var user = UAManagement.BBS.User.GetById(hist[i].KUERZEL, con);

                                // An entry whose lookup returns an error or throws keeps an unset
                                // Fullname, and the loop carries on with the next entry.
                                if (user.Error == null)
                                {
                                    CWFHistoryEntry he = hist[i];
                                    he.Fullname = user.CombinedUserString;
                                    hist[i] = he;
                                }
                            } catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                    return new CWFHistoryEntry[0];
                }
            }

            return hist.ToArray();
        }
    }

}
