/*
 * Serves HTTP endpoints under api/wf/WFIndex that read and save document index data and build
 * field layouts for capture masks. Every endpoint that takes a document ID first asks
 * WebIndexAccess to authorize the calling user for that ID, then opens ODBC connections with the
 * connection string from the shared GlobalSettings. The field-definition endpoints share one
 * pattern: load a capture mask, usually chosen by the configured accounting system, rescale its
 * coordinates, sometimes flag mandatory fields from WF_PFLICHTFELDER, and then either rebuild the
 * list from the mask file named by the StaticCustomWebMask setting or drop SYS_STRING_ and
 * SYS_DATUM_ fields. Results go back wrapped in ObservableResult, and most failures become a 500
 * response carrying the exception.
 */
namespace UAWebWorkflowService.Controller
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Odbc;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Web.Http;

  using common_cs;

  using Microsoft.Owin.Security.OAuth;

  using UAManagement;
  using UAManagement.Archiv;
  using UAManagement.Capture;
  using UAManagement.Server;

  using UAWebCommon;
  using UAWebCommon.Helpers;
  using UAWebCommon.IndexAccess;
  using UAWebCommon.Models;

  using Uniarchiv;
  using Uniarchiv.ApproveService;
  using Uniarchiv.Context;
  using Uniarchiv.UACommon;
  using Uniarchiv.UACommon.ExtendedDocIndex;

  /// <summary>
  /// Use this Controlls wath is acessible for the WorkflowEngine
  /// </summary>
  [RoutePrefix("api/wf/WFIndex")]
  [Authorize(Roles = "members")]
  public class WFIndexController : ApiController
  {
    /// <summary>
    ///   Checks whether the current user has split entries for the document.
    /// </summary>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("checkexistingsplitsforuser")]
    public IHttpActionResult CheckExistingSplitsForUser(string sHeftID)
    {
      try
      {
        // Starts as a successful false with no error. A collection that does not load, has no
        // split index, or has no row for the caller therefore still returns 200 with false.
        var result = new ObservableResult<bool>(true);
        result.Error = null;
        result.ResultObject = false;

        GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();

        // The check runs before anything is loaded; if it fails the caller gets 401 and no result
        // body.
        if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, sHeftID, OAuthSettings.GetSecretIDBase64()))
        {
          return this.Unauthorized();
        }

        // Only the last constructor flag is set. Load must run before IsLoaded and FibuSplitIndex
        // are read.
        CapIndexCollection coll = new CapIndexCollection(gSettings.BaseSystemContext, sHeftID, false, false, false, false, false, false, false, true);
        coll.Load();

        if (coll.IsLoaded && coll.FibuSplitIndex != null)
        {
          // The result is true when any split row's KUERZEL equals the caller's identity name. The
          // loop does not stop at the first match, which gives the same outcome: rows for A and B
          // with caller B yield true.
          foreach (var splitinf in coll.FibuSplitIndex.GetInfoData())
          {
            if (splitinf.KUERZEL == this.User.Identity.Name)
            {
              result.ResultObject = true;
            }
          }
        }

        return this.Ok(result);
      }
      catch (Exception ex)
      {
        // Any failure, including one from Load, becomes a 500 response carrying the exception
        // rather than an ObservableResult.
        return this.InternalServerError(ex);
      }
    }

    /// <summary>
    ///   Gets the arc fields.
    /// </summary>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("GetArcFields")]
    public IHttpActionResult GetArcFields()
    {
      try
      {
        var result = new ObservableResult<string[]>(true);
        // No document is involved here, so only the class-level members role guards this call. The
        // field names are passed on unchanged from WorkflowManagerBase.GetFields.
        var wfmngr = new WorkflowManagerBase(GlobalSettings.GetGlobalSettings().BaseSystemContext);
        result.ResultObject = wfmngr.GetFields();
        return this.Ok(result);
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }
    }

    /// <summary>
    /// Gets the index field data.
    /// </summary>
    /// <param name="sHeftId">The s heft identifier.</param>
    /// <param name="sKennung">The base64 encoded identifier.</param>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("GetIndexFieldData")]
    public IHttpActionResult GetIndexFieldData(string sHeftId, string sKennung)
    {
      PrintFunctionInfo.PrintInfo("GetIndexFieldData");
      // The caller sends sKennung base64-encoded, and it is decoded with the platform default
      // encoding. This runs before the try block, so invalid base64 throws FormatException from
      // Convert.FromBase64String without reaching the 500 handler below.
      var base64EncodedBytes = Convert.FromBase64String(sKennung);
      sKennung = Encoding.Default.GetString(base64EncodedBytes);

      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();

      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, sHeftId, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }
      try
      {
        // Load must run before any of the collection parts below are read; a part that was not
        // loaded is null.
        CapIndexCollection coll = new CapIndexCollection(gSettings.BaseSystemContext, sHeftId, false, true, false, false, false, true, true, true);
        var result = new ObservableResult<CapIndexInfoObjects>(true);

        coll.Load();

        // Each section is optional. The doc index items and main info stay null, and the split and
        // order arrays stay empty, when that part of the collection is absent, so the client gets
        // empty sections rather than an error.
        UAManagement.Helpers.StringKeyValuePaarInfo[] docIndexItems = null;
        if (coll.DocIndex != null)
        {
          docIndexItems = coll.DocIndex.GetInfoData();
        }

        if (coll.ExtDocIndex != null)
        {
          coll.ExtDocIndex.GetInfoData();
        }

        UAManagement.Fibu.SysBuMainInfoBase pSysBuMainInfoBase = null;
        if (coll.FibuMainIndex != null)
        {
          pSysBuMainInfoBase = coll.FibuMainIndex.GetInfoData();
        }

        Uniarchiv.Common.SplitInfo[] splitInfo = new Uniarchiv.Common.SplitInfo[]{ };
        if (coll.FibuSplitIndex != null)
        {
          splitInfo = coll.FibuSplitIndex.GetInfoData();
        }

        if (coll.WareneingangIndex != null)
        {
          coll.WareneingangIndex.GetInfoData();
        }

        UAManagement.Wawi.BuWkInfoBase[] buwkInfos = new UAManagement.Wawi.BuWkInfoBase[]{ };
        if (coll.WawiOrders != null)
        {
          buwkInfos = coll.WawiOrders.GetInfoData();
        }

        if (coll.ZUGFeRD != null)
        {
          coll.ZUGFeRD.GetInfoData();
        }
        
        var idxInfoObjs = new CapIndexInfoObjects();
        idxInfoObjs.BuMainInfoBase = pSysBuMainInfoBase;
        idxInfoObjs.BuWkInfos = buwkInfos;
        idxInfoObjs.DocIndexInfos = docIndexItems;
        idxInfoObjs.SplitInfos = splitInfo;

        List<CWFHistoryEntry> wfHistoryEntries = new List<CWFHistoryEntry>();
        // History is read separately by document ID and is included whatever the collection parts
        // contain.
        wfHistoryEntries.AddRange(CIndexDataHelper.GetWFHistoryEntrysFromDocId(sHeftId, gSettings.BaseSystemContext));

        Console.WriteLine("[" + this.ToString() + "]");

        Uniarchiv.ApproveService.WFIndexInfo[] wfIndexInfos = null;
        using (OdbcConnection sqlCon = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          sqlCon.Open();

          string sErr;
          // Only the first Approve-type server registered in the database is used. With none
          // configured, the request fails with 500 and the German message.
          var approveServers = Server.GetAllByType(WCFServerType.Approve, sqlCon);
          if (approveServers.Count == 0)
          {
            throw new Exception("Es ist kein Freigabe-Server eingerichtet!");
          }
          // GetApproveService reports failure through sErr rather than by throwing. A non-blank
          // message is rethrown here so that it surfaces as a 500 response.
          var client = WorkflowManager.GetApproveService(approveServers[0], out sErr);
          if (!string.IsNullOrWhiteSpace(sErr))
          {
            throw new Exception(sErr);
          }

          // Disconnect sits in finally so that the service client is released even when the index
          // query throws.
          try
          {
            // The service receives the decoded sKennung, not the base64 form the caller sent.
            wfIndexInfos = client.GetIndexFieldDataByHeftId(sHeftId, sKennung);
          }
          finally
          {
            WorkflowManager.Disconnect(client);
          }
        }

        // The service returns its own WFIndexInfo type. Each entry is copied field by field into
        // the Uniarchiv.UACommon type that CapIndexInfoObjects holds, so a property added to both
        // types must also be copied here.
        var indexfielddata = new List<Uniarchiv.UACommon.WFIndexInfo>();
        foreach (var info in wfIndexInfos)
        {
          var data = new Uniarchiv.UACommon.WFIndexInfo()
          {
            ARCFIELD = info.ARCFIELD,
            DMSExecutionType = info.DMSExecutionType,
            DMSFIELDTYPE = info.DMSFIELDTYPE,
            DocID = info.DocID,
            EXT_ART = info.EXT_ART,
            FELDART = info.FELDART,
            FeldID = info.FeldID,
            Name = info.Name,
            VALUE = info.VALUE,
            sWF_ID = info.sWF_ID,
            sVendorId = info.sVendorId
          };

          indexfielddata.Add(data);
       }

        idxInfoObjs.WFIndexInfos = indexfielddata.ToArray();
        idxInfoObjs.WfHistoryInfos = wfHistoryEntries.ToArray();

        result.ResultObject = idxInfoObjs;
        return this.Ok(result);
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }
    }

    /// <summary>
    /// Gets the document history data.
    /// </summary>
    /// <param name="docUID">The Document UID.</param>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("GetDocHistoryData")]
    public IHttpActionResult GetDocHistoryData(string docUID)
    {
      PrintFunctionInfo.PrintInfo("GetDocHistoryData");
      List<CWFHistoryEntry> olHistory = new List<CWFHistoryEntry>();
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      WebIndexAccess access = WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext);
      var result = new ObservableResult<CWFHistoryEntry[]>(true);

      if (!access.Authorize(this.User, docUID, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }
      
      // Unlike the other endpoints, a failure while reading history returns 200 with result.Error
      // set to the exception message and ResultObject left unset.
      try
      {
        olHistory.AddRange(CIndexDataHelper.GetWFHistoryEntrysFromDocId(docUID, gSettings.BaseSystemContext));
      }
      catch (Exception ex)
      {
        result.Error = new CManageError(ex.Message);
        return this.Ok(result);
      }
      
      result.ResultObject = olHistory.ToArray();

      return this.Ok(result);
    }

    /// <summary>
    ///   Gets the mask index field definition.
    /// </summary>
    /// <param name="docUID">The s heft identifier.</param>
    /// <param name="sMaskName">The mask name.</param>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("GetMaskIndexFieldDefinition")]
    public IHttpActionResult GetMaskIndexFieldDefinition(string docUID, string sMaskName)
    {
      PrintFunctionInfo.PrintInfo("GetMaskIndexFieldDefinition");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, docUID, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      // Starts empty, so a mask that GetByName does not find yields an empty array rather than
      // null.
      FeldInfo[] feldInfoArr = new FeldInfo[0];
      var result = new ObservableResult<FeldInfo[]>(true);

      try
      {
        CDocumentData dat = null;

        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = UAManagement.Capture.Document.GetById(docUID, pConnection);

          ErfMaskeInfo pErfMaske;
          // A blank mask name is rejected with NotImplementedException, which the catch below
          // turns into a 500 response.
          if (string.IsNullOrWhiteSpace(sMaskName))
          {
            throw new NotImplementedException();
          }

          // pErfMaske is null when no mask of that name is found; the layout steps below are then
          // skipped.
          UAManagement.Archiv.ErfMaske.GetByName(sMaskName, pConnection, out pErfMaske, true, 1);
          if (pErfMaske != null)
          {
            foreach (FeldInfo f in pErfMaske.Felder)
            {
              f.ARO = dat.ZIELARO;
              // Horizontal positions are scaled by 1.2 and shifted left by about 2, then truncated
              // to int; vertical positions stay as they are. Example: XA 10 becomes 12 - 2 = 10
              // and XE 255 becomes 306 - 2 = 304.
              f.XA = (int)(f.XA * 1.2 - (1.2 - 1.0) * 10);
              f.XE = (int)(f.XE * 1.2 - (1.2 - 1.0) * 10);
              f.YA = (int)(f.YA * 1.0 - 0.0);
              f.YE = (int)(f.YE * 1.0 - 0.0);
            }

            // The fallback filters below keep the order from Feld.OrderByMaskPosition; only the
            // custom-file branch reorders.
            feldInfoArr = Feld.OrderByMaskPosition(pErfMaske.Felder);
          }
        }

        // StaticCustomWebMask holds a mask file name. When it is set, the field list is rebuilt
        // from that file instead of being taken as the database mask gives it.
        string BinName = UAWebCommon.Helpers.SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomWebMask", gSettings.BaseSystemContext.ConContext.ConnStrUD);

        if (!string.IsNullOrWhiteSpace(BinName))
        {
          string masksFile = string.Empty;

          // DEF_SYNC is used when it is set and exists on disk; otherwise the file is looked for
          // under DEF_DATA.
          if (!string.IsNullOrEmpty(gSettings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(gSettings.BaseSystemContext.Dirs.DEF_SYNC))
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_SYNC, BinName);
          }
          else
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_DATA, BinName);
          }

          if (File.Exists(masksFile))
          {
            FieldInputMaskConfig masks = Feld.GetFieldInputMaskConfigData(masksFile);

            // Only file entries whose name ends in " Splitt" are used, sorted by TabIndex, so the
            // result follows the file's tab order and not the mask order.
            FieldElement[] masksSortedArray = masks.Fields.Where(c => c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();

            List<FeldInfo> info = new List<FeldInfo>();

            using (OdbcConnection pConnection2 = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
            {
              pConnection2.Open();
              foreach (FieldElement f in masksSortedArray)
              {
                // The suffix is stripped and the rest is matched against the mask field's Name;
                // the other endpoints match on TAG instead. Example: an entry "X Splitt" looks for
                // the field named "X".
                string fieldName = f.Name.Replace(" Splitt", "");

                FeldInfo element = feldInfoArr.Where(c => c.Name == fieldName).FirstOrDefault();

                // File entries with no matching mask field are dropped. An unmatched SH entry
                // instead copies its raw, unscaled XE onto the UMSATZ field already added to info.
                // If UMSATZ comes later in TabIndex order, nothing is widened.
                if (element == null)
                {
                  if (fieldName == "SH")
                  {
                    element = info.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                    if (element != null)
                    {
                      element.XE = f.XE;
                    }
                  }

                  continue;
                }
                else
                {
                  // Matched fields take their position from the file, with the same horizontal
                  // scaling as above.
                  element.ARO = dat.ZIELARO;
                  element.XA = (int)(f.XA * 1.2 - (1.2 - 1.0) * 10);
                  element.XE = (int)(f.XE * 1.2 - (1.2 - 1.0) * 10);
                  element.YA = (int)(f.YA * 1.0 - 0.0);
                  element.YE = (int)(f.YE * 1.0 - 0.0);

                  // TAG takes ArcIdxKey when it is set and otherwise the stripped file name. Name
                  // is then replaced by the file's label, so a later entry looking for the
                  // original name no longer finds this field.
                  if (!string.IsNullOrWhiteSpace(element.ArcIdxKey))
                  {
                    element.TAG = element.ArcIdxKey;
                  }
                  else
                  {
                    element.TAG = f.Name.Replace(" Splitt", "");
                  }

                  element.Name = f.Label;

                  info.Add(element);
                }
              }
            }

            // Mask fields that no file entry matched are not in info, so they drop out of the
            // result.
            feldInfoArr = info.ToArray();
          }
          else
          {
            // The file is configured but missing, so the mask list is kept except fields whose
            // Name contains SYS_STRING_ or SYS_DATUM_, in the same order.
            List<FeldInfo> info = new List<FeldInfo>();
            foreach (FeldInfo pInfo in feldInfoArr)
            {
              if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
              {
                info.Add(pInfo);
              }
            }

            feldInfoArr = info.ToArray();
          }
        }
        else
        {
          // With no StaticCustomWebMask value, the same SYS_STRING_ and SYS_DATUM_ filter applies
          // to the mask list.
          List<FeldInfo> info = new List<FeldInfo>();
          foreach (FeldInfo pInfo in feldInfoArr)
          {
            if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
            {
              info.Add(pInfo);
            }
          }

          feldInfoArr = info.ToArray();
        }

        result.ResultObject = feldInfoArr;
        return this.Ok(result);
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }
    }

    /// <summary>
    /// The system index field definition
    /// </summary>
    /// <param name="sHeftId">The s heft identifier.</param>
    /// <param name="sKennung">The base64 encoded identifier.</param>
    /// <returns>IHttpActionResult.</returns>
    [NoCache]
    [HttpGet]
    [Route("GetIndexFieldDefinition")]
    public IHttpActionResult GetIndexFieldDefinition(string sHeftId, string sKennung)
    {
      PrintFunctionInfo.PrintInfo("GetIndexFieldDefinition");
      // Decoded before the try block, as in GetIndexFieldData. The decoded value holds one alias
      // or several separated by commas.
      var base64EncodedBytes = Convert.FromBase64String(sKennung);
      sKennung = Encoding.Default.GetString(base64EncodedBytes);

      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, sHeftId, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      var result = new ObservableResult<UAManagement.Archiv.WFFieldInfo[]>(true);
      Console.WriteLine("[" + this.ToString() + "] - " + sHeftId + " - " + sKennung);

      //Result info array
      List<UAManagement.Archiv.WFFieldInfo> list = new List<UAManagement.Archiv.WFFieldInfo>();

      // A layout cursor. Every returned field gets the same XA and XE derived from these values,
      // while YA and YE move down field by field so the fields stack vertically.
      int XA = 10;
      int YA = 0;
      int XE = 255;
      int YE = 35;

      try
      {
        CDocumentData dat = null;
        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = Document.GetById(sHeftId, pConnection);

          // When the document is missing or carries an error, no query runs and the endpoint
          // returns 200 with an empty array.
          if (dat != null && dat.Error == null)
          {
            var selectCommand = new OdbcCommand("", pConnection);
            string wfId = string.Empty;
            // Only the WF_ID of the first WFSTEPS row read is used. A document with no workflow
            // step returns an empty array at once.
            selectCommand.CommandText = "select WF_ID from WFSTEPS where DOC_ID=?";
            selectCommand.Parameters.AddWithValue("", sHeftId);
            using (var reader = selectCommand.ExecuteReader())
            {
              if (reader.Read())
              {
                wfId = reader["WF_ID"].ToString();
              }
            }

            if (string.IsNullOrWhiteSpace(wfId))
            {
              result.ResultObject = list.ToArray();
              return this.Ok(result);
            }

            string selectPrefix = "";
            string where = "";
            List<string> whereAliases = new List<string>();
            var aliasSeparator = ',';
            // Each comma-separated alias is looked up in WFINVITED_ALIASES for this workflow and
            // replaced by its SUBMITTER_ID; an alias with no row is used as it is.
            // RemoveEmptyEntries skips empty entries such as the one in "a,,b".
            if (sKennung.Contains(aliasSeparator))
            {
              var resAliases = sKennung.Split(new[] { aliasSeparator }, StringSplitOptions.RemoveEmptyEntries);
              bool first =true;
              foreach (var resAliase in resAliases)
              {
                string realAliase = string.Empty;
                var selectAliasesCmd = new OdbcCommand("", pConnection);
                selectAliasesCmd.CommandText = "select * from WFINVITED_ALIASES where WF_INSTANCEID=? and ALIAS_ID=?";
                selectAliasesCmd.Parameters.AddWithValue("", wfId);
                selectAliasesCmd.Parameters.AddWithValue("", resAliase);
                realAliase = resAliase;
                using (var readerAliases = selectAliasesCmd.ExecuteReader())
                {
                  if (readerAliases.Read())
                  {
                    realAliase = readerAliases["SUBMITTER_ID"].ToString();
                  }
                }
                
                // Builds one placeholder per alias. For "a,b" the filter becomes " AND (KUERZEL =
                // ? OR KUERZEL = ?)", and whereAliases receives the resolved values in the same
                // order.
                if (first)
                {
                  where = "KUERZEL = ?";
                  first = false;
                }
                else
                {
                  where = $"{where} OR KUERZEL = ?";
                }

                whereAliases.Add(realAliase);
              }

              // DISTINCT, with KUERZEL left out of the select list, merges rows that differ only
              // in KUERZEL, so a field asked of several of the resolved users appears once. The
              // single-alias form selects KUERZEL as an extra column instead.
              selectPrefix = "distinct";
              where = $" AND ({where})";
            }
            else
            {
              // The single-alias path resolves the alias the same way but needs only one
              // placeholder and no DISTINCT.
              var selectAliasesCmd = new OdbcCommand("", pConnection);
              selectAliasesCmd.CommandText = "select * from WFINVITED_ALIASES where WF_INSTANCEID=? and ALIAS_ID=?";
              selectAliasesCmd.Parameters.AddWithValue("", wfId);
              selectAliasesCmd.Parameters.AddWithValue("", sKennung);
              var realAliase = sKennung;
              using (var readerAliases = selectAliasesCmd.ExecuteReader())
              {
                if (readerAliases.Read())
                {
                  realAliase = readerAliases["SUBMITTER_ID"].ToString();
                }
              }
              selectPrefix = "KUERZEL,";
              where = " AND  KUERZEL = ?";
              whereAliases.Add(realAliase);
            }

            // Reads only open steps (ASK = 0) of this workflow, joins each one to its template
            // position and data-field definition, and sorts by WFT.POS. The first placeholder is
            // WF_ID and the rest are the aliases.
            string query = $@"select {selectPrefix} WF_ID, ASK, DOC_ID, DF_ID, DF_VALUE, WFS.TEMPLATE_ID as TID, WFT.POS, WFDF.ART FELDART 
, WFDF.LABEL FELDLABEL
, WFDF.NAME FELDNAME
, WFDF.FIELDTYPE DMSFIELDTYPE
, WFDF.ARCFIELD
, EXECUTIONTYP
FROM WFSTEPS as WFS
join WFTemplateFields as WFT on (WFT.TEMPLATE_ID = WFS.TEMPLATE_ID AND WFT.FIELD_ID = WFS.DF_ID)
join WFDataFields as WFDF on (WFDF.SYS_ID = WFS.DF_ID)
where WF_ID = ? AND ASK = 0 {where}  
order by WFT.POS";

            string templateId = "";
            try
            {
              using (var selectIndexFieldsCmd = new OdbcCommand(query, pConnection))
              {
                // ODBC placeholders are positional, so WF_ID must be added before the aliases, in
                // the order in which the where clause was built.
                selectIndexFieldsCmd.Parameters.AddWithValue("", wfId);
                foreach (var whereAlias in whereAliases)
                {
                  selectIndexFieldsCmd.Parameters.AddWithValue("", whereAlias);
                }

                using (var readerSelectIndexFields = selectIndexFieldsCmd.ExecuteReader())
                {
                  while (readerSelectIndexFields.Read())
                  {
                    // The template ID comes from the first row only. It is used later for the
                    // mandatory-field lookup.
                    if (string.IsNullOrEmpty(templateId))
                    {
                      templateId = readerSelectIndexFields["TID"].ToString();
                    }

                    int iValue = 0;
                    var fieldInfo = new UAManagement.Archiv.WFFieldInfo();
                    fieldInfo.FeldID = readerSelectIndexFields["DF_ID"].ToString();
                    fieldInfo.ART = (int)readerSelectIndexFields["FELDART"];
                    // VALUE is filled only for ART 102; all other fields are returned without a
                    // stored value.
                    if (fieldInfo.ART == 102)
                      fieldInfo.VALUE = readerSelectIndexFields["DF_VALUE"].ToString();
                    fieldInfo.Label = readerSelectIndexFields["FELDLABEL"].ToString();
                    fieldInfo.Name = readerSelectIndexFields["FELDNAME"].ToString();
                    fieldInfo.DocID = readerSelectIndexFields["DOC_ID"].ToString();
                    fieldInfo.ARCFIELD = readerSelectIndexFields["ARCFIELD"].ToString();
                    // XA is 10 * 1.2 - 2 = 10 and XE is 255 * 1.2 - 2 = 304 for every field. YE is
                    // reported 13 below the cursor, so the first field gets YA 0 and YE 35 - 13 =
                    // 22.
                    fieldInfo.XA = (int)(XA * 1.2 - (1.2 - 1.0) * 10);
                    fieldInfo.XE = (int)(XE * 1.2 - (1.2 - 1.0) * 10);
                    fieldInfo.YA = (int)(YA * 1.0 - 0.0);
                    fieldInfo.YE = (int)(YE * 1.0 - 0.0) - 13;
                    // A non-numeric DMSFIELDTYPE defaults to 4. A non-numeric FELDART resets ART
                    // to 4, overriding the value cast above.
                    if (int.TryParse(readerSelectIndexFields["DMSFIELDTYPE"].ToString(), out iValue))
                    {
                      fieldInfo.DMSFieldTipe = iValue;
                    }
                    else
                    {
                      fieldInfo.DMSFieldTipe = 4;
                    }

                    if (int.TryParse(readerSelectIndexFields["FELDART"].ToString(), out iValue))
                    {
                      fieldInfo.ART = iValue;
                    }
                    else
                    {
                      fieldInfo.ART = 4;
                    }

                    // An ordinary field moves the cursor down by 45. For ART 100 or 101 the
                    // field's own YE grows by 515 or 620, and the next field starts 45 below it
                    // with height 35. Example: a first ART 100 field gets YE 22 + 515 = 537, and
                    // the next field gets YA 582 and YE 617 - 13 = 604.
                    if (fieldInfo.ART != 100 && fieldInfo.ART != 101)
                    {
                      YA += 45;
                      YE += 45;
                    }
                    else
                    {
                      if (fieldInfo.ART == 100)
                      {
                        YE = fieldInfo.YE + 515;
                      }
                      else if (fieldInfo.ART == 101)
                      {
                        YE = fieldInfo.YE + 620;
                      }

                      fieldInfo.YE = YE;
                      YA = fieldInfo.YE + 45;
                      YE = YA + 35;
                    }

                    // EXT_ART mirrors the final ART, and TAG is the data-field name.
                    fieldInfo.EXT_ART = fieldInfo.ART;
                    fieldInfo.TAG = fieldInfo.Name;

                    if (int.TryParse(readerSelectIndexFields["EXECUTIONTYP"].ToString(), out iValue))
                    {
                      fieldInfo.DMSExecutionType = iValue;
                    }
                    else
                    {
                      fieldInfo.DMSExecutionType = 0;
                    }

                    // Fields with DMSFieldTipe 1 have already moved the cursor but are left out of
                    // the result, which leaves a vertical gap where they would have been.
                    if (fieldInfo.DMSFieldTipe != 1)
                    {
                      list.Add(fieldInfo);
                    }
                  }
                }
              }

              // Rows are sorted by DATAFIELD_ID and grouped by it. Each group's names are attached
              // to the result field with the same FeldID. Example: rows (A,x), (A,y), (A,x), (B,z)
              // give A the names [x, y] and B the name [z].
              query = "select DATAFIELD_ID , FELDNAME from WF_PFLICHTFELDER where TEMPLATE_ID = ? order by DATAFIELD_ID";
              using (OdbcCommand comand = new OdbcCommand(query, pConnection))
              {
                // If no step row was read, templateId is still empty and the lookup runs with an
                // empty ID.
                comand.Parameters.AddWithValue("", templateId ?? string.Empty);
                using (OdbcDataReader reader = comand.ExecuteReader())
                {
                  UAManagement.Archiv.WFFieldInfo dfi = null;
                  List<string> pflichtFelder = new List<string>();
                  string lastDataFieldId = "";
                  while (reader.Read())
                  {
                    string sDF_ID = reader["DATAFIELD_ID"].ToString();

                    // When the data-field ID changes, the names collected so far are stored on the
                    // previous field and a new list is started. A group whose ID has no matching
                    // field collects nothing.
                    if (lastDataFieldId != sDF_ID)
                    {
                      if (dfi != null && pflichtFelder.Count > 0)
                      {
                        dfi.PflichtFelder = pflichtFelder.ToArray();
                        pflichtFelder = new List<string>();
                      }

                      dfi = list.FirstOrDefault(f => f.FeldID == sDF_ID);
                    }

                    if (dfi != null)
                    {
                      string pfl = reader["FELDNAME"].ToString();
                      // Duplicate names within one group are added only once.
                      if (!pflichtFelder.Contains(pfl))
                      {
                        pflichtFelder.Add(pfl);
                      }
                    }

                    lastDataFieldId = sDF_ID;
                  }

                  // The last group has no following ID change to store it, so it is stored after
                  // the loop.
                  if (dfi != null && pflichtFelder != null && pflichtFelder.Count > 0)
                  {
                    dfi.PflichtFelder = pflichtFelder.ToArray();
                  }
                }
              }
            }
            catch (Exception ex)
            {
              // A failure in either query returns 500 from here, before the folder and list
              // entries are filled in.
              return this.InternalServerError(ex);
            }
          }

          // Every field gets the document's target folder. ART 9 fields with an ARCFIELD also get
          // selectable entries from the ENTRY column of the table named "CMB_" plus
          // CHelpers.OnlyASCII of the ARCFIELD, in the order the reader returns them.
          foreach (var wfInf in list)
          {
            wfInf.ARO = dat.ZIELARO;
            if (!string.IsNullOrWhiteSpace(wfInf.ARCFIELD))
            {
              switch (wfInf.ART)
              {
                  case 9:
                    {
                      var treename = "CMB_" + CHelpers.OnlyASCII(wfInf.ARCFIELD);
                      var sqlTreeTable = new OdbcCommand("", pConnection);
                      sqlTreeTable.CommandText = "select * from " + treename + " ";
                      List<string> entries = new List<string>();
                      using (var treeTableReader = sqlTreeTable.ExecuteReader())
                      {
                        while (treeTableReader.Read())
                        {
                          entries.Add(treeTableReader["ENTRY"].ToString());
                        }
                      }

                      wfInf.LIST_ENTRIES = entries.ToArray();
                    }

                    break;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      result.ResultObject = list.ToArray();
      return this.Ok(result);
    }

    /// <summary>
    /// Saves the index information.
    /// </summary>
    /// <param name="DocId">The document identifier.</param>
    /// <param name="idx">The object.</param>
    /// <returns>IHttpActionResult.</returns>
    [HttpPost]
    [Route("SaveCapIndex/{DocId}")]
    public IHttpActionResult SaveCapIndex(string DocId, CapIndexInfoObjects idx)
    {
      PrintFunctionInfo.PrintInfo("SaveCapIndex");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();

      Console.WriteLine("[" + this.ToString() + "]");

      ObservableResult<BoolResult> result = new ObservableResult<BoolResult>(true);

      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, DocId, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      try
      {
        // The index update runs first and on its own. If the WFSTEPS loop below throws, the caller
        // gets 500 even though UpdateIndex has already run.
        result.ResultObject = CIndexDataHelper.UpdateIndex(DocId, idx, gSettings.BaseSystemContext);

        // Marks a step as answered only while it is still open (ASK = 0) for this workflow,
        // document and data field. The stored KUERZEL must equal the sVendorId sent by the client
        // and also be either the caller or a submitter for whom the caller is an invited alias in
        // that workflow.
        string query = "UPDATE WFSTEPS set DF_VALUE = ?, ASK = ?, TIME_STAMP = ? WHERE WF_ID = ? AND DOC_ID = ? AND ASK = 0 AND DF_ID = ? AND KUERZEL=? AND (KUERZEL=? OR KUERZEL IN (select SUBMITTER_ID from WFINVITED_ALIASES where WF_INSTANCEID=? and ALIAS_ID=?))";

        using (OdbcConnection con = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          con.Open();

          using (OdbcCommand cmd = new OdbcCommand(query, con))
          {
            // ask 1 closes the step; GetIndexFieldDefinition reads only steps with ASK 0, so an
            // answered field no longer appears there.
            int ask = 1;
            foreach (var inf in idx.WFIndexInfos)
            {
              // Parameters are cleared for each entry and re-added in placeholder order; the
              // caller's name is bound twice, once for the direct match and once for the alias
              // subquery.
              cmd.Parameters.Clear();
              cmd.Parameters.AddWithValue("", inf.VALUE);
              cmd.Parameters.AddWithValue("", ask);
              cmd.Parameters.AddWithValue("", DateTime.Now);
              cmd.Parameters.AddWithValue("", inf.sWF_ID);
              cmd.Parameters.AddWithValue("", DocId);
              cmd.Parameters.AddWithValue("", inf.FeldID);
              cmd.Parameters.AddWithValue("", inf.sVendorId);
              cmd.Parameters.AddWithValue("", this.User.Identity.Name);
              cmd.Parameters.AddWithValue("", inf.sWF_ID);
              cmd.Parameters.AddWithValue("", this.User.Identity.Name);
              // An entry that matches no row updates nothing and raises no error. A null
              // WFIndexInfos makes the loop throw, and the request ends as a 500 response.
              cmd.ExecuteNonQuery();
          }
        }
        }
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      return this.Ok(result);
    }

    /// <summary>
    ///   Gets the main mask index field definition.
    /// </summary>
    /// <param name="sHeftId">The heft identifier.</param>
    /// <returns>IHttpActionResult.</returns>
    [NoCache]
    [HttpGet]
    [Route("GetMainIndexFieldDefinition/{sHeftId}")]
    public IHttpActionResult GetMainIndexFieldDefinition(string sHeftId)
    {
      PrintFunctionInfo.PrintInfo("GetMainIndexFieldDefinition");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      FeldInfo[] feldInfoArr = new FeldInfo[0];
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, sHeftId, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      var result = new ObservableResult<FeldInfo[]>(true);
      try
      {
        CDocumentData dat = null;
        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = Document.GetById(sHeftId, pConnection);
          if (dat != null && dat.Error == null)
          {
            // Documents whose target folder Ordner.IsSystemRechnungsordner accepts get a mask
            // chosen by the accounting system. Every other document uses the fields defined for
            // its folder.
            if (Ordner.IsSystemRechnungsordner(dat.ZIELARO))
            {
              string sMaskName = "";
              // DATEV, DORRINEX and WAC_FIBU each map to their own mask name. CLARION and any
              // other value leave the name empty.
              switch (gSettings.BaseSystemContext.ConContext.Fibu)
              {
                case Uniarchiv.Context.FIBU.DATEV:
                  sMaskName = "DATEV";

                  break;
                case Uniarchiv.Context.FIBU.DORRINEX:
                  sMaskName = "Dorrinex";

                  break;
                case Uniarchiv.Context.FIBU.CLARION:
                  sMaskName = "";

                  break;
                case Uniarchiv.Context.FIBU.WAC_FIBU:
                  sMaskName = "WAC";

                  break;
              }

              // An empty mask name ends the request with NotImplementedException, which becomes a
              // 500 response.
              if (string.IsNullOrWhiteSpace(sMaskName))
              {
                throw new NotImplementedException();
              }

              ErfMaskeInfo pErfMaske;
              UAManagement.Archiv.ErfMaske.GetByName(sMaskName, pConnection, out pErfMaske, true, 1);
              if (pErfMaske != null)
              {
                foreach (var feld in pErfMaske.Felder)
                {
                  // A blank TAG falls back to Name, because the mandatory-field and custom-file
                  // matching below both compare on TAG.
                  if (string.IsNullOrWhiteSpace(feld.TAG))
                  {
                    feld.TAG = feld.Name;
                  }

                  feld.ARO = dat.ZIELARO;
                  feld.XA = (int)(feld.XA * 1.2 - (1.2 - 1.0) * 10);
                  feld.XE = (int)(feld.XE * 1.2 - (1.2 - 1.0) * 10);
                  feld.YA = (int)(feld.YA * 1.0 - 0.0);
                  // Vertical end positions come from FieldHelper.GetFieldYEFromType instead of the
                  // file-based YE used elsewhere.
                  feld.YE = UAWebCommon.Helpers.FieldHelper.GetFieldYEFromType(feld);
                }

                feldInfoArr = Feld.OrderByMaskPosition(pErfMaske.Felder);
              }
            }
            else
            {
              // Folder fields are used without any coordinate scaling. A folder with no fields
              // leaves the array empty.
              var felder = Feld.GetByOrdner(dat.ZIELARO, pConnection, false, false);
              if (felder != null && felder.Length > 0)
              {
                feldInfoArr = Feld.OrderByMaskPosition(felder);
              }
            }
          }
          else
          {
            // A missing document or one carrying an error ends with an exception, so the caller
            // gets 500 instead of an empty list.
            if (dat == null)
            {
              throw new Exception($"Dokument mit ID: '{sHeftId}' existiert nicht.");
            }
            else
            {
              throw new Exception(dat.Error.ToString());
            }
          }

          // Each WF_PFLICHTFELDER row of the document's template flags the field whose TAG equals
          // FELDNAME. The flag is set on the same objects that are later remapped, so it survives
          // the custom-file step.
          string templateId = new WorkflowManagerBase(gSettings.BaseSystemContext).GetTemplateIdFromDocId(sHeftId);
          OdbcCommand comand = new OdbcCommand("select DATAFIELD_ID , FELDNAME from WF_PFLICHTFELDER where TEMPLATE_ID = ? " +
                                    "order by DATAFIELD_ID", pConnection);
          comand.Parameters.AddWithValue("", templateId ?? string.Empty);
          using (OdbcDataReader reader = comand.ExecuteReader())
          {
            FeldInfo dfi = null;
            while (reader.Read())
            {
              string feldname = reader["FELDNAME"].ToString();
              dfi = feldInfoArr.FirstOrDefault(f => f.TAG == feldname);
              if (dfi != null)
              {
                dfi.IsPflichtField = true;
              }
            }
          }

          string BinName = UAWebCommon.Helpers.SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomWebMask", gSettings.BaseSystemContext.ConContext.ConnStrUD);

          if (!string.IsNullOrWhiteSpace(BinName))
          {
            string masksFile = string.Empty;
            if (!string.IsNullOrEmpty(gSettings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(gSettings.BaseSystemContext.Dirs.DEF_SYNC))
            {
              masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_SYNC, BinName);
            }
            else
            {
              masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_DATA, BinName);
            }

            if (File.Exists(masksFile))
            {
              FieldInputMaskConfig masks = Feld.GetFieldInputMaskConfigData(masksFile);

              // This endpoint uses the file entries that do not end in " Splitt" and matches them
              // on TAG exactly.
              FieldElement[] masksSortedArray = masks.Fields.Where(c => !c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();

              List<FeldInfo> info = new List<FeldInfo>();

              foreach (FieldElement f in masksSortedArray)
              {
                string fieldName = f.Name;

                FeldInfo element = feldInfoArr.Where(c => c.TAG == fieldName).FirstOrDefault();

                if (element == null)
                {
                  if (fieldName == "SH")
                  {
                    element = info.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                    if (element != null)
                    {
                      element.XE = f.XE;
                    }
                  }

                  continue;
                }
                else
                {
                  element.ARO = dat.ZIELARO;
                  element.XA = (int)(f.XA * 1.2 - (1.2 - 1.0) * 10);
                  element.XE = (int)(f.XE * 1.2 - (1.2 - 1.0) * 10);
                  element.YA = (int)(f.YA * 1.0 - 0.0);
                  element.YE = (int)(f.YE * 1.0 - 0.0);

                  if (!string.IsNullOrWhiteSpace(element.ArcIdxKey))
                  {
                    element.TAG = element.ArcIdxKey;
                  }
                  else
                  {
                    element.TAG = f.Name.Replace(" Splitt", "");
                  }

                  element.Name = f.Label;
                  // Both Name and Label take the file's label here.
                  element.Label = f.Label;

                  info.Add(element);
                }
              }

              feldInfoArr = info.ToArray();
            }
            else
            {
              List<FeldInfo> info = new List<FeldInfo>();
              foreach (FeldInfo pInfo in feldInfoArr)
              {
                if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
                {
                  info.Add(pInfo);
                }
              }

              feldInfoArr = info.ToArray();
            }
          }
          else
          {
            List<FeldInfo> info = new List<FeldInfo>();
            foreach (FeldInfo pInfo in feldInfoArr)
            {
              if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
              {
                info.Add(pInfo);
              }
            }

            feldInfoArr = info.ToArray();
          }
        }

        result.ResultObject = feldInfoArr;
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      return this.Ok(result);
    }

    /// <summary>
    ///   Gets the invoice capture split index field definition.
    /// </summary>
    /// <param name="docUID">The heft identifier.</param>
    /// <returns>IHttpActionResult.</returns>
    [HttpGet]
    [Route("GetRechnungsErfassungSplitIndexFieldDefinition/{docUID}")]
    public IHttpActionResult GetRechnungsErfassungSplitIndexFieldDefinition(string docUID)
    {
      PrintFunctionInfo.PrintInfo("GetRechnungsErfassungSplitIndexFieldDefinition");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, docUID, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      FeldInfo[] feldInfoArr = new FeldInfo[0];
      var result = new ObservableResult<FeldInfo[]>(true);
      try
      {
        CDocumentData dat = null;
        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = UAManagement.Capture.Document.GetById(docUID, pConnection);

          string maskName = "";
          // Unlike the main-mask endpoint, CLARION has a mask here; other accounting-system values
          // still end in NotImplementedException.
          switch (gSettings.BaseSystemContext.ConContext.Fibu)
          {
            case Uniarchiv.Context.FIBU.DORRINEX:
              maskName = "DorrinexSplit";

              break;
            case Uniarchiv.Context.FIBU.DATEV:
              maskName = "DatevSplit";

              break;
            case Uniarchiv.Context.FIBU.CLARION:
              maskName = "WFBelegkostenerfassung";

              break;
            case Uniarchiv.Context.FIBU.WAC_FIBU:
              maskName = "WacSplit";

              break;
          }

          if (string.IsNullOrWhiteSpace(maskName))
          {
            throw new NotImplementedException();
          }

          ErfMaskeInfo pErfMaske;
          UAManagement.Archiv.ErfMaske.GetByName(maskName, pConnection, out pErfMaske, true, 1);
          if (pErfMaske != null)
          {
            // TAG is not given a fallback from Name here. A field with a blank TAG cannot be
            // flagged as mandatory or matched against the custom file.
            foreach (var feld in pErfMaske.Felder)
            {
              feld.ARO = dat.ZIELARO;
              feld.XA = (int)(feld.XA * 1.2 - (1.2 - 1.0) * 10);
              feld.XE = (int)(feld.XE * 1.2 - (1.2 - 1.0) * 10);
              feld.YA = (int)(feld.YA * 1.0 - 0.0);
              feld.YE = UAWebCommon.Helpers.FieldHelper.GetFieldYEFromType(feld);
            }

            feldInfoArr = Feld.OrderByMaskPosition(pErfMaske.Felder);
          }

          // Mandatory flags are set by TAG, as in GetMainIndexFieldDefinition, before the
          // custom-file step.
          string templateId = new WorkflowManagerBase(gSettings.BaseSystemContext).GetTemplateIdFromDocId(docUID);
          OdbcCommand comand = new OdbcCommand("select DATAFIELD_ID , FELDNAME from WF_PFLICHTFELDER where TEMPLATE_ID = ? " +
                                    "order by DATAFIELD_ID", pConnection);
          comand.Parameters.AddWithValue("", templateId ?? string.Empty);
          using (OdbcDataReader reader = comand.ExecuteReader())
          {
            FeldInfo dfi = null;
            while (reader.Read())
            {
              string feldname = reader["FELDNAME"].ToString();
              dfi = feldInfoArr.FirstOrDefault(f => f.TAG == feldname);
              if (dfi != null)
              {
                dfi.IsPflichtField = true;
              }
            }
          }
        }

        string BinName = UAWebCommon.Helpers.SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomWebMask", gSettings.BaseSystemContext.ConContext.ConnStrUD);

        if (!string.IsNullOrWhiteSpace(BinName))
        {
          string masksFile = string.Empty;

          if (!string.IsNullOrEmpty(gSettings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(gSettings.BaseSystemContext.Dirs.DEF_SYNC))
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_SYNC, BinName);
          }
          else
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_DATA, BinName);
          }

          if (File.Exists(masksFile))
          {
            FieldInputMaskConfig masks = Feld.GetFieldInputMaskConfigData(masksFile);

            // Uses the " Splitt" entries and matches their stripped names on TAG; Label is left as
            // loaded from the mask.
            FieldElement[] masksSortedArray = masks.Fields.Where(c => c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();

            List<FeldInfo> info = new List<FeldInfo>();

            using (OdbcConnection pConnection2 = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
            {
              pConnection2.Open();
              foreach (FieldElement f in masksSortedArray)
              {
                string fieldName = f.Name.Replace(" Splitt", "");

                FeldInfo element = feldInfoArr.Where(c => c.TAG == fieldName).FirstOrDefault();

                if (element == null)
                {
                  if (fieldName == "SH")
                  {
                    element = info.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                    if (element != null)
                    {
                      element.XE = f.XE;
                    }
                  }

                  continue;
                }
                else
                {
                  {
                    element.ARO = dat.ZIELARO;
                    element.XA = (int)(f.XA * 1.2 - (1.2 - 1.0) * 10);
                    element.XE = (int)(f.XE * 1.2 - (1.2 - 1.0) * 10);
                    element.YA = (int)(f.YA * 1.0 - 0.0);
                    element.YE = (int)(f.YE * 1.0 - 0.0);

                    if (!string.IsNullOrWhiteSpace(element.ArcIdxKey))
                    {
                      element.TAG = element.ArcIdxKey;
                    }
                    else
                    {
                      element.TAG = f.Name.Replace(" Splitt", "");
                    }

                    element.Name = f.Label;

                    info.Add(element);
                  }
                }
              }
            }

            feldInfoArr = info.ToArray();
          }
          else
          {
            List<FeldInfo> info = new List<FeldInfo>();
            foreach (FeldInfo pInfo in feldInfoArr)
            {
              if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
              {
                info.Add(pInfo);
              }
            }

            feldInfoArr = info.ToArray();
          }
        }
        else
        {
          List<FeldInfo> info = new List<FeldInfo>();
          foreach (FeldInfo pInfo in feldInfoArr)
          {
            if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
            {
              info.Add(pInfo);
            }
          }

          feldInfoArr = info.ToArray();
        }

        result.ResultObject = feldInfoArr;
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      return this.Ok(result);
    }

    /// <summary>
    ///   Gets the receipt cost capture split index field definition.
    /// </summary>
    /// <param name="docUID">The heft identifier.</param>
    /// <returns>IHttpActionResult.</returns>
    [NoCache]
    [HttpGet]
    [Route("GetBelegkostenErfassungSplitIndexFieldDefinition/{docUID}")]
    public IHttpActionResult GetBelegkostenErfassungSplitIndexFieldDefinition(string docUID)
    {
      PrintFunctionInfo.PrintInfo("GetBelegkostenErfassungSplitIndexFieldDefinition");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, docUID, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      FeldInfo[] feldInfoArr = new FeldInfo[0];
      var result = new ObservableResult<FeldInfo[]>(true);
      try
      {
        CDocumentData dat = null;
        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = UAManagement.Capture.Document.GetById(docUID, pConnection);

          string maskName = "";
          // DATEV, DORRINEX and WAC_FIBU all use the same mask; CLARION leaves the name empty and
          // ends in NotImplementedException.
          switch (gSettings.BaseSystemContext.ConContext.Fibu)
          {
            case Uniarchiv.Context.FIBU.DATEV:
            case Uniarchiv.Context.FIBU.DORRINEX:
            case Uniarchiv.Context.FIBU.WAC_FIBU:
              maskName = "WFBelegkostenerfassung";

              break;

          }

          if (string.IsNullOrWhiteSpace(maskName))
          {
            throw new NotImplementedException();
          }

          ErfMaskeInfo pErfMaske;
          UAManagement.Archiv.ErfMaske.GetByName(maskName, pConnection, out pErfMaske, true, 1);
          if (pErfMaske != null)
          {
            foreach (var feld in pErfMaske.Felder)
            {
              if (string.IsNullOrWhiteSpace(feld.TAG))
              {
                feld.TAG = feld.Name;
              }

              feld.ARO = dat.ZIELARO;
              feld.XA = (int)(feld.XA * 1.2 - (1.2 - 1.0) * 10);
              feld.XE = (int)(feld.XE * 1.2 - (1.2 - 1.0) * 10);
              feld.YA = (int)(feld.YA * 1.0 - 0.0);
              feld.YE = UAWebCommon.Helpers.FieldHelper.GetFieldYEFromType(feld);
            }

            feldInfoArr = Feld.OrderByMaskPosition(pErfMaske.Felder);
          }

          string templateId = new WorkflowManagerBase(gSettings.BaseSystemContext).GetTemplateIdFromDocId(docUID);
          OdbcCommand comand = new OdbcCommand("select DATAFIELD_ID , FELDNAME from WF_PFLICHTFELDER where TEMPLATE_ID = ? " +
                                    "order by DATAFIELD_ID", pConnection);
          comand.Parameters.AddWithValue("", templateId ?? string.Empty);
          using (OdbcDataReader reader = comand.ExecuteReader())
          {
            FeldInfo dfi = null;
            while (reader.Read())
            {
              string feldname = reader["FELDNAME"].ToString();
              dfi = feldInfoArr.FirstOrDefault(f => f.TAG == feldname);
              if (dfi != null)
              {
                dfi.IsPflichtField = true;
              }
            }
          }
        }

        string BinName = UAWebCommon.Helpers.SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomWebMask", gSettings.BaseSystemContext.ConContext.ConnStrUD);

        if (!string.IsNullOrWhiteSpace(BinName))
        {
          string masksFile = string.Empty;

          if (!string.IsNullOrEmpty(gSettings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(gSettings.BaseSystemContext.Dirs.DEF_SYNC))
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_SYNC, BinName);
          }
          else
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_DATA, BinName);
          }

          if (File.Exists(masksFile))
          {
            FieldInputMaskConfig masks = Feld.GetFieldInputMaskConfigData(masksFile);

            // Uses the entries without the " Splitt" suffix. Matching compares TAG and name after
            // upper-casing both. Matched fields keep the coordinates computed from the mask,
            // because no position is copied from the file here.
            FieldElement[] masksSortedArray = masks.Fields.Where(c => !c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();

            List<FeldInfo> info = new List<FeldInfo>();

            using (OdbcConnection pConnection2 = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
            {
              pConnection2.Open();
              foreach (FieldElement f in masksSortedArray)
              {
                string fieldName = f.Name;

                FeldInfo element = feldInfoArr.Where(c => c.TAG.ToUpper() == fieldName.Replace(" Splitt", "").ToUpper()).FirstOrDefault();

                if (element == null)
                {
                  // The SH check compares the unstripped entry name; since only names without the
                  // suffix reach this loop, it behaves the same as in the other endpoints.
                  if (fieldName == "SH")
                  {
                    element = info.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                    if (element != null)
                    {
                      element.XE = f.XE;
                    }
                  }

                  continue;
                }
                else
                {
                  {
                    element.ARO = dat.ZIELARO;

                    if (!string.IsNullOrWhiteSpace(element.ArcIdxKey))
                    {
                      element.TAG = element.ArcIdxKey;
                    }
                    else
                    {
                      element.TAG = f.Name.Replace(" Splitt", "");
                    }

                    element.Name = f.Label;

                    info.Add(element);
                  }
                }
              }
            }

            feldInfoArr = info.ToArray();
          }
          else
          {
            List<FeldInfo> info = new List<FeldInfo>();
            foreach (FeldInfo pInfo in feldInfoArr)
            {
              if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
              {
                info.Add(pInfo);
              }
            }

            feldInfoArr = info.ToArray();
          }
        }
        else
        {
          List<FeldInfo> info = new List<FeldInfo>();
          foreach (FeldInfo pInfo in feldInfoArr)
          {
            if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
            {
              info.Add(pInfo);
            }
          }

          feldInfoArr = info.ToArray();
        }

        result.ResultObject = feldInfoArr;
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      return this.Ok(result);
    }

    /// <summary>
    ///   Gets the split index field definition.
    /// </summary>
    /// <param name="docUID">The Document UID.</param>
    /// <returns>IHttpActionResult.</returns>
    [NoCache]
    [HttpGet]
    [Route("GetSplitIndexFieldDefinition/{docUID}")]
    public IHttpActionResult GetSplitIndexFieldDefinition(string docUID)
    {
      PrintFunctionInfo.PrintInfo("GetSplitIndexFieldDefinition");
      GlobalSettings gSettings = GlobalSettings.GetGlobalSettings();
      if (!WebIndexAccess.GetWFIndexAccess(gSettings.BaseSystemContext).Authorize(this.User, docUID, OAuthSettings.GetSecretIDBase64()))
      {
        return this.Unauthorized();
      }

      FeldInfo[] feldInfoArr = new FeldInfo[0];
      var result = new ObservableResult<FeldInfo[]>(true);
      try
      {
        CDocumentData dat = null;
        using (OdbcConnection pConnection = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
        {
          pConnection.Open();
          dat = UAManagement.Capture.Document.GetById(docUID, pConnection);

          string maskName = "";
          // Only DATEV, DORRINEX and WAC_FIBU have a split mask here; CLARION ends in
          // NotImplementedException.
          switch (gSettings.BaseSystemContext.ConContext.Fibu)
          {
            case Uniarchiv.Context.FIBU.DATEV:
              maskName = "DatevSplit";

              break;

            case Uniarchiv.Context.FIBU.DORRINEX:
              maskName = "DorrinexSplit";

              break;

            case Uniarchiv.Context.FIBU.WAC_FIBU:
              maskName = "WACSplit";

              break;
          }

          if (string.IsNullOrWhiteSpace(maskName))
          {
            throw new NotImplementedException();
          }

          ErfMaskeInfo pErfMaske;
          UAManagement.Archiv.ErfMaske.GetByName(maskName, pConnection, out pErfMaske, true, 1);
          if (pErfMaske != null)
          {
            foreach (var feld in pErfMaske.Felder)
            {
              if (string.IsNullOrWhiteSpace(feld.TAG))
              {
                feld.TAG = feld.Name;
              }

              feld.ARO = dat.ZIELARO;
              feld.XA = (int)(feld.XA * 1.2 - (1.2 - 1.0) * 10);
              feld.XE = (int)(feld.XE * 1.2 - (1.2 - 1.0) * 10);
              feld.YA = (int)(feld.YA * 1.0 - 0.0);
              feld.YE = UAWebCommon.Helpers.FieldHelper.GetFieldYEFromType(feld);
            }

            // This endpoint does not read WF_PFLICHTFELDER, so no field is flagged as mandatory.
            feldInfoArr = Feld.OrderByMaskPosition(pErfMaske.Felder);
          }
        }

        string BinName = UAWebCommon.Helpers.SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomWebMask", gSettings.BaseSystemContext.ConContext.ConnStrUD);

        if (!string.IsNullOrWhiteSpace(BinName))
        {
          string masksFile = string.Empty;

          if (!string.IsNullOrEmpty(gSettings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(gSettings.BaseSystemContext.Dirs.DEF_SYNC))
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_SYNC, BinName);
          }
          else
          {
            masksFile = Path.Combine(gSettings.BaseSystemContext.Dirs.DEF_DATA, BinName);
          }

          if (File.Exists(masksFile))
          {
            FieldInputMaskConfig masks = Feld.GetFieldInputMaskConfigData(masksFile);

            // Uses the " Splitt" entries matched on TAG, and sets both Name and Label from the
            // file's label.
            FieldElement[] masksSortedArray = masks.Fields.Where(c => c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();

            List<FeldInfo> info = new List<FeldInfo>();

            using (OdbcConnection pConnection2 = new OdbcConnection(gSettings.BaseSystemContext.ConContext.ConnStrUD))
            {
              pConnection2.Open();
              foreach (FieldElement f in masksSortedArray)
              {
                string fieldName = f.Name.Replace(" Splitt", "");

                FeldInfo element = feldInfoArr.Where(c => c.TAG == fieldName).FirstOrDefault();

                if (element == null)
                {
                  if (fieldName == "SH")
                  {
                    element = info.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                    if (element != null)
                    {
                      element.XE = f.XE;
                    }
                  }

                  continue;
                }
                else
                {
                  {
                    element.ARO = dat.ZIELARO;
                    element.XA = (int)(f.XA * 1.2 - (1.2 - 1.0) * 10);
                    element.XE = (int)(f.XE * 1.2 - (1.2 - 1.0) * 10);
                    element.YA = (int)(f.YA * 1.0 - 0.0);
                    element.YE = (int)(f.YE * 1.0 - 0.0);

                    if (!string.IsNullOrWhiteSpace(element.ArcIdxKey))
                    {
                      element.TAG = element.ArcIdxKey;
                    }
                    else
                    {
                      element.TAG = f.Name.Replace(" Splitt", "");
                    }

                    element.Name = f.Label;
                    element.Label = f.Label;

                    info.Add(element);
                  }
                }
              }
            }

            feldInfoArr = info.ToArray();
          }
          else
          {
            List<FeldInfo> info = new List<FeldInfo>();
            foreach (FeldInfo pInfo in feldInfoArr)
            {
              if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
              {
                info.Add(pInfo);
              }
            }

            feldInfoArr = info.ToArray();
          }
        }
        else
        {
          List<FeldInfo> info = new List<FeldInfo>();
          foreach (FeldInfo pInfo in feldInfoArr)
          {
            if (!pInfo.Name.Contains("SYS_STRING_") && !pInfo.Name.Contains("SYS_DATUM_"))
            {
              info.Add(pInfo);
            }
          }

          feldInfoArr = info.ToArray();
        }

        result.ResultObject = feldInfoArr;
      }
      catch (Exception ex)
      {
        return this.InternalServerError(ex);
      }

      return this.Ok(result);
    }
  }
}
