/*
 * Runs paged archive searches against a search mask for members, describes the grid columns of a
 * mask, reads and writes per-user search settings, and maintains the search masks themselves.
 * GetData and GetGridColumnProfile share one path: they fill an STT_GLB_SETTINGS from
 * GlobalSettings, get field lists from ArcSearch.GetResultColumns or the system fields, build an
 * ArcSearch and call BuildDataTable, then reshape its result into anonymous objects. The mask
 * actions work on the SYS_SUCHMASKE and SYS_ANZEIGEMASKE tables, either with positional ODBC
 * commands or through CUASearchMask, and several allow more only to members of the ADMINISTRATOREN
 * group. Filter and column lists in query strings arrive as Base64 JSON and are decoded before
 * use.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Results;
using common_cs;
using Newtonsoft.Json;
using UAManagement;
using UAManagement.Archiv;
using UAManagement.BBS;
using UAManagement.Helpers;
using UAMaskSearch;
using UAMaskSearch.ServerCore.Extensions;
using UAWebArchivService.Models;
using UAWebArchivService.Security;
using UAWebCommon.Helpers;
using UAWebCommon.Models;

#endregion

namespace UAWebArchivService
{
  /// <summary>
  /// Every action is reached under api/arc/ArcSearch and only by callers in the members role;
  /// User.Identity.Name is used throughout as the user key (Kuerzel) for database lookups and
  /// ownership checks.
  /// </summary>
  [RoutePrefix("api/arc/ArcSearch")]
  [Authorize(Roles = "members")]
  public class ArcSearchController : ApiController
  {
    #region GetData

    /// <summary>
    /// Returns one page as {TotalRecordsCount, ExpectedRecordsCount, Records, aggregates}; paging,
    /// mask, filters, sorting and summaries are all read from the raw query string, and the whole
    /// query string is also passed on to the filter, sort and search builders.
    /// </summary>
    [HttpGet]
    [Route("GetData")]
    public object GetData()
    {
      // Get Params and Paging request:
      // /api/arc/ArcSearch/GetData?pageIndex=0&pageSize=20&col_prof=1
      var m_Params = Request.GetQueryNameValuePairs();
      // Both default to zero, so a request without paging parameters asks for rows 0 to 0; a
      // non-numeric value also ends as 0 because TryParse sets its out value to 0 on failure.
      var pageIndex = 0;
      var pageSize = 0;
      // A missing key yields a default pair whose Value is null, which the IsNullOrEmpty check
      // treats like an empty value.
      var paging_param = m_Params.FirstOrDefault(f => f.Key == "pageIndex");
      if (!string.IsNullOrEmpty(paging_param.Value))
      {
        int.TryParse(paging_param.Value, out pageIndex);
      }
      paging_param = m_Params.FirstOrDefault(f => f.Key == "pageSize");
      if (!string.IsNullOrEmpty(paging_param.Value))
      {
        int.TryParse(paging_param.Value, out pageSize);
      }

      // Example: pageIndex=2 and pageSize=20 give from_row=40 and anz_row=20, so BuildDataTable is
      // later asked for rows 40 to 60.
      var from_row = pageIndex * pageSize;
      var anz_row = pageSize;

      Console.WriteLine("Von: " + from_row + " Bis: " + (from_row + anz_row));

      // SingleOrDefault throws when the same key occurs more than once in the query string; a
      // missing key gives a null mask name, filter or column list.
      var mask_param = m_Params.SingleOrDefault(f => f.Key == "col_prof");
      string maskname = mask_param.Value;

      var filter_param = m_Params.SingleOrDefault(f => f.Key == "ua_filter");
      string filter = filter_param.Value;
      var vt_col_param = m_Params.SingleOrDefault(f => f.Key == "vt_cols");
      string vt_cols = vt_col_param.Value;

      // Holds the user's search values keyed by field, passed to GetResultColumns to build the
      // search fields.
      var m_QueryUserMaskeSetings = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(filter))
      {
        // The filter is URL-unescaped, Base64-decoded and read with the system default code page
        // (Encoding.Default), giving a JSON array of key/value objects.
        byte[] m_QueryData = Convert.FromBase64String(Uri.UnescapeDataString(filter));
        string m_Data = Encoding.Default.GetString(m_QueryData);

        // Renames the JSON property names _dicKey and _dicValue to DicKey and DicValue by plain
        // text replacement so Json.NET can map them onto StringKeyValuePaarInfo.
        var jSonSettings = m_Data.Replace(@"_dicKey", "DicKey").Replace("_dicValue", "DicValue");
        var jqSetting = JsonConvert.DeserializeObject<StringKeyValuePaarInfo[]>(jSonSettings);

        foreach (var itm in jqSetting)
        {
          // Dictionary.Add throws on a repeated DicKey, so each key may appear only once in the
          // decoded array.
          m_QueryUserMaskeSetings.Add(itm.DicKey, itm.DicValue);
        }
      }

      // Stays empty when vt_cols is absent and is then passed to GetResultColumns as an empty
      // array.
      List<string> m_visCols = new List<string>();
      if (!string.IsNullOrEmpty(vt_cols))
      {
        // Decoded the same way as the filter, but into a plain JSON list of visible column names.
        byte[] m_QueryData = Convert.FromBase64String(Uri.UnescapeDataString(vt_cols));
        string m_Data = Encoding.Default.GetString(m_QueryData);

        m_visCols = JsonConvert.DeserializeObject<List<string>>(m_Data);
      }

      // Built from global configuration plus the caller's name as Kuerzel; the ArcSearch below
      // receives it.
      var m_Settings = new STT_GLB_SETTINGS();

      m_Settings.ConnStrUD = GlobalSettings.GetValue<string>("ODBC_CONNECTION");
      m_Settings.DbType = GlobalSettings.GetValue<Uniarchiv.Context.DBType>("DB_TYPE");
      m_Settings.FieldRightEnabled = GlobalSettings.GetValue<bool>("FieldRightEnabled");
      m_Settings.UA_VIEW_LAST_YEAR_LIMIT = GlobalSettings.GetValue<bool>("UA_VIEW_LAST_YEAR_LIMIT");
      m_Settings.UV_SEARCH_LIKE_HINT = GlobalSettings.GetValue<bool>("UV_SEARCH_LIKE_HINT");
      m_Settings.StrKuerzel = User.Identity.Name;

      m_Settings.ShowFibuDeleted = false;

      var m_ODBC_CONNECTION = GlobalSettings.GetValue<string>("ODBC_CONNECTION");

      // Search Result
      NameValueCollection m_SearchParams = new NameValueCollection();
      // Copies every query pair into a NameValueCollection, the form taken by IgGridResponseHelper
      // and BuildDataTable; a key repeated in the query collects its values comma-joined under one
      // name.
      foreach (var itm in m_Params)
      {
        m_SearchParams.Add(itm.Key, itm.Value);
      }

      FelderbeschrBase[] m_tab_fields;
      Tuple<FelderbeschrBase, string>[] m_suche_fields;
      FelderbeschrBase[] m_result_cols;

      // Resolves for the mask the table fields, the search fields with their values and the result
      // columns; the three out arrays feed the ArcSearch constructor and the filter step below.
      ArcSearch.GetResultColumns(m_ODBC_CONNECTION, maskname, User.Identity.Name, m_QueryUserMaskeSetings,
        m_visCols.ToArray(), out m_tab_fields,
        out m_suche_fields, out m_result_cols);

      /* Overwrite global Setting: Allways show deleted items */
      m_Settings.ShowFibuDeleted = true;
      ArcSearch m_ArcSearch = new ArcSearch(m_Settings, m_tab_fields, true, m_tab_fields, m_suche_fields);

      string m_WhereClause = "";
      // Any key containing "filter" switches on filter building; ua_filter itself matches, so a
      // request carrying a mask filter always enters this branch.
      bool m_FilterText = m_SearchParams.AllKeys.Where(x => x.Contains("filter")).Count() != 0;
      if (m_FilterText)
      {
        // Only result columns whose _art is a date/date-time kind or a single-line, memo or blob
        // text kind go to ApplyFilterExpr, split into date names and text names so each group can
        // be filtered by type.
        FelderbeschrBase[] datum_fields = Array.FindAll(m_result_cols, v => v._art == (int)MaskenInputType.eDate || v._art == (int)MaskenInputType.eDateTime);
        FelderbeschrBase[] text_fields = Array.FindAll(m_result_cols, v => v._art == (int)MaskenInputType.eSingle || v._art == (int)MaskenInputType.eMemo || v._art == (int)MaskenInputType.eBlob);
        m_WhereClause = IgGridResponseHelper.ApplyFilterExpr(m_SearchParams, text_fields.Select(s => s._internName).ToArray(), datum_fields.Select(s => s._internName).ToArray());
        // Applied to the whole clause text, so every AROEXT substring, in a column name or a
        // value, becomes ARO.
        m_WhereClause = m_WhereClause.Replace("AROEXT", "ARO");
      }

      // BuildSortingSQL returns only the sort list; the " order by " keyword is added here and
      // only when the list is non-empty, so an unsorted request passes an empty string.
      string m_OrderbyClause = IgGridResponseHelper.BuildSortingSQL(m_SearchParams);
      if (!string.IsNullOrEmpty(m_OrderbyClause))
      {
        m_OrderbyClause = " order by " + m_OrderbyClause;
      }

      // Only the exact text "true" turns revision search on; a missing key gives null and so
      // false.
      var m_useSearchRevision = m_SearchParams["searchRevision"] == "true";

      // The result holds the page rows, TotalRowsCount over all matches and SummeriesResult with
      // aggregate values, all read by the loops below.
      SuchTabTypedPaging m_TabPages = m_ArcSearch.BuildDataTable(from_row, from_row + anz_row, m_WhereClause, m_OrderbyClause, m_SearchParams, m_useSearchRevision, true, true);

      // Result
      dynamic m_outObj = null;

      // An ExpandoObject lets field names become JSON properties at runtime.
      m_outObj = new ExpandoObject();
      IDictionary<string, object> out_dict = m_outObj as IDictionary<string, object>;

      foreach (var itm in m_SearchParams.AllKeys)
      {
        var agr_field_name = "";
        // Drops the 10-character prefix "summaries(" and the closing parenthesis:
        // "summaries(NAME)" has length 15, so Substring(10, 4) gives "NAME".
        if (itm.Contains("summaries("))
        {
          agr_field_name = itm.Substring(10, itm.Length - 11);
          // Columns without any values in the result are left out of aggregates entirely.
          if (m_TabPages.IsColumnEmpty(agr_field_name))
          {
            continue;
          }
          // The value lists aggregate kinds comma-separated; "count,sum" for NAME looks up
          // AGR_count_NAME and AGR_sum_NAME in SummeriesResult.
          var agr_types = m_SearchParams[itm].Split(',');
          dynamic agr_values = new ExpandoObject();// Returns expando
          IDictionary<string, object> agr_values_dict = agr_values as IDictionary<string, object>;
          foreach (var agr in agr_types)
          {
            var agrcol = string.Format("AGR_{0}_{1}", agr, agr_field_name);

            // With no matching rows every requested aggregate is reported as 0 instead of being
            // read from SummeriesResult.
            if (m_TabPages.TotalRowsCount > 0)
            {
              agr_values_dict.Add(agr, m_TabPages.SummeriesResult[agrcol]);
            }
            else
            {
              agr_values_dict.Add(agr, 0);
            }

          }

          // Produces nested output such as aggregates = { NAME: { count: 12 } }, one property per
          // requested kind.
          out_dict.Add(agr_field_name, agr_values);
        }
      }

      List<dynamic> m_outArr = new List<dynamic>();
      // Each DataRow becomes an expando keyed by column internal name.
      for (int i = 0; i < m_TabPages.Rows.Count; i++)
      {
        dynamic m_outrow = new ExpandoObject();// Returns expando
        IDictionary<string, object> m_outrowCell = m_outrow as IDictionary<string, object>;
        DataRow m_row = m_TabPages.Rows[i];

        // Cells are read by position c, so the DataTable's column order must match
        // ArcSearch.ResultColumns; a column that is empty in the whole result outputs "" without
        // touching the row.
        for (int c = 0; c < m_ArcSearch.ResultColumns.Length; c++)
        {
          object m_val = "";
          string col_intern_name = m_ArcSearch.ResultColumns[c]._internName;
          if (!m_TabPages.IsColumnEmpty(col_intern_name))
          {
            m_val = m_row[c];
          }

          // Null, DBNull and empty strings all become "", so the client never receives null cells.
          if (m_val == null || m_val == DBNull.Value || (m_val is string && string.IsNullOrEmpty(m_val.ToString())))
          {
            m_val = "";
          }
          else
          {
            if (m_val is DateTime)
            {
              // Dates are sent as day.month.year text; the time of day is dropped even for
              // date-time columns.
              m_val = ((DateTime)m_val).ToString("dd.MM.yyyy");
            }

            // The cell must hold a decimal for this cast; the minus sign is decided from the
            // decimal value and written in front of the text that CHelpers.NormUmsatz returns.
            if (col_intern_name == "UMSATZ")
            {
              m_val = ((decimal)m_val < 0 ? "-" : "") + CHelpers.NormUmsatz(m_val.ToString());
            }
          }
          m_outrowCell.Add(col_intern_name, m_val);
        }

        m_outArr.Add(m_outrow);
      }

      // Both counts carry the total number of matches over all pages, not the size of this page.
      return new { TotalRecordsCount = m_TabPages.TotalRowsCount, ExpectedRecordsCount = m_TabPages.TotalRowsCount, Records = m_outArr.ToArray(), aggregates = m_outObj };
    }
    #endregion

    #region GetSearchRevisionState

    /// <summary>
    /// True only when the stored VIEWER_SEARCH_LAST_REVISION setting of the caller is exactly "1";
    /// any other value, including null, gives false.
    /// </summary>
    [HttpGet]
    [Route("GetSearchRevisionState")]
    public bool GetSearchRevisionState()
    {

      var m_Context = new CConnectionContext();
      m_Context.Init();

      // The connection is handed to LoadUserSetting unopened and is disposed when the using block
      // ends.
      using (OdbcConnection m_OdbUnidesConn = new OdbcConnection(m_Context.UnidesConnectionString))
      {
        string sOut;
        string err;
        UAManagement.BBS.User.LoadUserSetting(User.Identity.Name, "VIEWER_SEARCH_LAST_REVISION", out sOut, out err, m_OdbUnidesConn);

        return sOut == "1";
      }
    }

    #endregion

    #region ChangeSearchRevisionState

    /// <summary>
    /// Stores the flag as "1" or "0" under VIEWER_SEARCH_LAST_REVISION, the same key and format
    /// GetSearchRevisionState reads back.
    /// </summary>
    [HttpPut]
    [Route("ChangeSearchRevisionState")]
    public void ChangeSearchRevisionState(bool searchRevision)
    {
      var m_Context = new CConnectionContext();
      m_Context.Init();

      using (OdbcConnection m_OdbUnidesConn = new OdbcConnection(m_Context.UnidesConnectionString))
      {
        UAManagement.BBS.User.SaveUserSettingExt(User.Identity.Name, "VIEWER_SEARCH_LAST_REVISION", searchRevision ? "1" : "0", "", m_OdbUnidesConn);
      }
    }

    #endregion

    #region GetColumnProfil

    /// <summary>
    /// Returns the grid column list for a mask plus the total match count; in aggregate mode
    /// (full-text mask or no result columns) a column is listed only when the search finds values
    /// for it.
    /// </summary>
    [HttpGet]
    [Route("GetColumnProfil")]
    public object GetGridColumnProfile(string maskName, string filter)
    {
      var m_ODBC_CONNECTION = GlobalSettings.GetValue<string>("ODBC_CONNECTION");

      var m_QueryUserMaskeSetings = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(filter))
      {
        // Unlike GetData, the filter is Base64-decoded here without URL-unescaping first.
        byte[] m_QueryData = Convert.FromBase64String(filter);
        string m_Data = Encoding.Default.GetString(m_QueryData);

        var jSonSettings = m_Data.Replace(@"_dicKey", "DicKey").Replace("_dicValue", "DicValue");
        var jqSetting = JsonConvert.DeserializeObject<StringKeyValuePaarInfo[]>(jSonSettings);

        foreach (var itm in jqSetting)
        {
          m_QueryUserMaskeSetings.Add(itm.DicKey, itm.DicValue);
        }
      }

      var m_Settings = new STT_GLB_SETTINGS();

      m_Settings.ConnStrUD = GlobalSettings.GetValue<string>("ODBC_CONNECTION");
      m_Settings.DbType = GlobalSettings.GetValue<Uniarchiv.Context.DBType>("DB_TYPE");
      m_Settings.FieldRightEnabled = GlobalSettings.GetValue<bool>("FieldRightEnabled");
      m_Settings.UA_VIEW_LAST_YEAR_LIMIT = GlobalSettings.GetValue<bool>("UA_VIEW_LAST_YEAR_LIMIT");
      m_Settings.UV_SEARCH_LIKE_HINT = GlobalSettings.GetValue<bool>("UV_SEARCH_LIKE_HINT");
      m_Settings.StrKuerzel = User.Identity.Name;

      m_Settings.ShowFibuDeleted = false;

      FelderbeschrBase[] m_tab_fields = null;
      Tuple<FelderbeschrBase, string>[] m_suche_fields = null;
      FelderbeschrBase[] m_result_cols;

      // Without a mask name the system fields serve as both result columns and table fields, and
      // the search fields stay null.
      if (string.IsNullOrEmpty(maskName))
      {
        m_result_cols = ArcSearch.GetSystemFields();
        m_tab_fields = m_result_cols;
      }
      else
      {
        // Passing null instead of a visible-column list, unlike GetData.
        ArcSearch.GetResultColumns(m_ODBC_CONNECTION, maskName, User.Identity.Name, m_QueryUserMaskeSetings,
          null, out m_tab_fields,
          out m_suche_fields, out m_result_cols);
      }

      NameValueCollection nv = new NameValueCollection();
      // For the full-text mask or an empty result column list, a count summary is requested for
      // every table field, such as summaries(A_NAME)=count, so the search below reports which
      // columns hold data.
      if (maskName == "Volltextsuche" || m_result_cols.Length == 0)
      {
        foreach (var itm in m_tab_fields)
        {
          nv.Add(string.Format("summaries({0})", itm.InternName), "count");
        }
      }

      ArcSearch m_ArcSearch = new ArcSearch(m_Settings, m_tab_fields, true, m_tab_fields, m_suche_fields);

      // Asks for rows 0 to 0 with revision search on, so the call serves for TotalRowsCount and
      // the count aggregates rather than for row data.
      var m_TabPages = m_ArcSearch.BuildDataTable(0, 0, "", "", nv, true, true, true);
      List<ArcSearchColumnProfile> m_arcColProfs = new List<ArcSearchColumnProfile>();

      var m_masken_felder = new List<FelderbeschrBase>(m_tab_fields);
      // Puts UID_THIS first; First throws if no table field has that external name, and the later
      // copy of it in the list is passed over by the Exists check below.
      m_masken_felder.Insert(0, m_tab_fields.First(f => f._externName == "UID_THIS"));

      // Same condition as the summary request above, so the count aggregates read below exist
      // exactly when this is true.
      var m_useAggregat = maskName == "Volltextsuche" || m_result_cols.Length == 0;
      foreach (var itm in m_masken_felder)
      {
        if (m_useAggregat)
        {
          // In aggregate mode, fields absent from the result table get no profile.
          if (!m_TabPages.IsColumnExist(itm.InternName))
          {
            // ok column not available, skip
            continue;
          }

          // columns that should always appear in Profile list
          switch (itm.InternName)
          {
            // These four system columns are kept whatever their count.
            case "A_NAME":
            case "A_DATUM":
            case "A_ZEIT":
            case "ARCHIVAR":
              break;
            default:
              // Example: AGR_count_X of 0 drops column X; the cast needs the aggregate to be a
              // boxed int.
              if ((int)m_TabPages.SummeriesResult[string.Format("AGR_count_{0}", itm.InternName)] < 1)
                continue;
              break;
          }

        }


        if (!m_arcColProfs.Exists(c => c.key == itm.InternName))
        {
          // Every column starts at width 200.
          ArcSearchColumnProfile m_ArcCol = new ArcSearchColumnProfile();
          m_ArcCol.key = itm._internName;
          m_ArcCol.headerText = itm._externName;
          m_ArcCol.width = 200;

          switch (itm._internName)
          {
            // Identifier and structure columns are sent but hidden.
            case "UID_THIS":
            case "ArcNr":
            case "ARO":
            case "CHILD_COUNT":
            case "UID_PARENT":
            case "UID_HEFT":
            case "UID_BASE":
              m_ArcCol.hidden = true;
              break;
            default:
              m_ArcCol.hidden = false;
              break;
          }

          // Outside aggregate mode, fields of the mask that are not among its result columns are
          // still listed but hidden.
          if (!m_useAggregat && m_result_cols.FirstOrDefault(f => f._internName == itm._internName) == null)
          {
            m_ArcCol.hidden = true;
          }

          switch (itm._internName)
          {
            // These four columns are neither filterable nor sortable, matching the next switch.
            case "ARCHIVAR":
            case "FULLNAME":
            case "HAS_ORIGIN":
            case "SYS_STATUS":
              m_ArcCol.filterable = false;
              break;
            default:
              m_ArcCol.filterable = true;
              break;
          }

          switch (itm._internName)
          {
            case "ARCHIVAR":
            case "FULLNAME":
            case "HAS_ORIGIN":
            case "SYS_STATUS":
              m_ArcCol.sortable = false;
              break;
            default:
              m_ArcCol.sortable = true;
              break;
          }

          // more strings types could be added there
          switch ((enumMaskenElemente)itm._art)
          {
            case enumMaskenElemente.eSingle:
            case enumMaskenElemente.eMemo:
            case enumMaskenElemente.eBlob:
            case enumMaskenElemente.eNotSave:
            case enumMaskenElemente.eRecordNumber:
              m_ArcCol.dataType = "string";
              break;
            case enumMaskenElemente.eDate:
            case enumMaskenElemente.eDateTime:
              m_ArcCol.dataType = "string";
              break;
            case enumMaskenElemente.eSingleDouble:
            case enumMaskenElemente.eEMail:
            case enumMaskenElemente.eURL:
            case enumMaskenElemente.eBinary:
            case enumMaskenElemente.ePasswort:
            case enumMaskenElemente.eCalcNumber:
            case enumMaskenElemente.eCalcDate:
            case enumMaskenElemente.eCombined:
            default:
              m_ArcCol.dataType = "string";
              break;
          }

          m_arcColProfs.Add(m_ArcCol);
        }
      }

      // ArcTotalCount comes from the 0-to-0 run above, so it is the number of matches, not of
      // profiles.
      return new { ArcColProfiles = m_arcColProfs.ToArray(), ArcTotalCount = m_TabPages.TotalRowsCount };
    }
    #endregion

    #region GetSearchMaskFromUser

    /// <summary>
    /// get search masks
    /// </summary>
    /// <param name="kuerzel"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetSearchMaskFromUser")]
    public IHttpActionResult GetSearchMasksFromUser(string kuerzel)
    {
      // Returns the mask headers for the given kuerzel parameter, which need not be the caller;
      // any exception becomes a 500 response carrying it.
      try
      {
        var oResult = new ObservableResult<CUASearchMaskHeaderInfo[]>(true);

        var connStr = GlobalSettings.GetValue<string>("ODBC_CONNECTION");

        var searchMasks = CUASearchMask.GetAllMaskNamesByUser(kuerzel, connStr);

        oResult.ResultObject = searchMasks;

        return Ok(oResult);
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }
    #endregion

    #region GetDisplayFields4Mask

    /// <summary>
    /// Anzeigefeld der Suchmaske lesen
    /// </summary>
    /// <param name="maskName">Name der Suchmaske</param>
    /// <param name="withSysFields">Bit: Un/Mit Systemfelder</param>
    /// <param name="kuerzel">Kuerzel des angemeldeten Benutzers</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetDisplayFields4Mask")]
    public IHttpActionResult GetDisplayFields4Mask(string maskName, bool withSysFields, string kuerzel)
    {
      // Delegates to CUASearchMask with the configured ODBC connection; any exception becomes a
      // 500 response.
      try
      {
        var oResult = new ObservableResult<SEARCH_FIELD[]>(true);

        var connStr = GlobalSettings.GetValue<string>("ODBC_CONNECTION");

        var oSearchFields = CUASearchMask.GetDisplayFields4Mask(maskName, withSysFields, kuerzel, connStr);

        oResult.ResultObject = oSearchFields;

        return Ok(oResult);
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }
    #endregion

    #region GetSearchFields4Mask

    /// <summary>
    /// Suchmaske lesen
    /// </summary>
    /// <param name="maskName">Name der Suchmaske</param>
    /// <param name="kuerzel">Kuerzel des angemeldeten Benutzers</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetSearchFields4Mask")]
    public IHttpActionResult GetSearchFields4Mask(string maskName, string kuerzel)
    {
      // Same pattern as GetDisplayFields4Mask, but returns the search fields of the mask.
      try
      {
        var oResult = new ObservableResult<SEARCH_FIELD[]>(true);

        var connStr = GlobalSettings.GetValue<string>("ODBC_CONNECTION");

        var oSearchFields = CUASearchMask.GetSearchFields4Mask(maskName, kuerzel, connStr);

        oResult.ResultObject = oSearchFields;

        return Ok(oResult);
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }
    #endregion

    #region GetAROByUserWithReadRights

    /// <summary>
    /// Aro Objektsuch Results (ro, folder..)
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("GetAROByUserWithReadRights")]
    public IHttpActionResult GetAROByUserWithReadRights()
    {
      // Lists the folder objects the caller may read, using the base system connection; the result
      // goes into ResultObjectCollection rather than ResultObject.
      var m_Settings = GlobalSettings.GetGlobalSettings();

      var result = new ObservableResult<OrdnerInfo>(false);
      using (OdbcConnection m_connection = new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD))
      {
        m_connection.Open();

        OrdnerInfos arr = Ordner.GetAROByUserWithReadRights(User.Identity.Name, m_connection, false, false, false);
        result.ResultObjectCollection = arr.Result;
        return Ok(result);
      }
    }

    #endregion

    #region GetSearchFieldComboValues

    /// <summary>
    /// Felder mit Links auf
    /// </summary>
    /// <returns>list FElder  </returns>
    [HttpGet]
    [Route("GetSearchFieldComboValues")]
    public IHttpActionResult GetSearchFieldComboValues(string fieldname)
    {
      // Returns the list entries of the named field for combo boxes; the connection is opened here
      // and closed by the using block before the response is built.
      try
      {
        var oResult = new ObservableResult<String[]>(true);

        using (var connection =
          new OdbcConnection(GlobalSettings.GetValue<string>("ODBC_CONNECTION")))
        {
          connection.Open();

          var arr = Feld.GetListFieldEntries(connection, fieldname);

          oResult.ResultObject = arr;
        }
        return Ok(oResult);
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }
    #endregion

    #region GetAllSearchableFields

    /// <summary>
    /// Get all searchable fields
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("GetAllSearchableFields")]
    public IHttpActionResult GetAllSearchableFields(bool bWhithSysFields)
    {
      // FELDER.ART codes this action treats as date (1, 14) and combo box (9, 10) fields.
      const int m_ArtDate = 1;
      const int m_ArtDateTime = 14;
      const int m_ArtCombo1 = 9;
      const int m_ArtCombo2 = 10;

      List<SEARCH_FIELD> m_SearchFields = new List<SEARCH_FIELD>();
      var oResult = new ObservableResult<SEARCH_FIELD[]>(true);//return oject

      var m_Settings = GlobalSettings.GetGlobalSettings();
      OdbcConnection oConnection = new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD);

      // DISTINCT covers NAME and ART together, so a name stored with several ART values returns
      // more than once; the loop keeps only its first row.
      string m_nonImagedFields = @"
SELECT distinct NAME, ART     
  FROM FELDER 
where NAME<>'A_Name' and NAME<>'A_Datum' and NAME<>'A_Zeit'
order by NAME
";

      var FieldNameDat = new Dictionary<string, bool>();

      OdbcDataReader m_NonImagedFieldsReader = null;
      try
      {
        //read user defined Field input config
        var m_user_field_config_name =
          SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomMask", m_Settings.BaseSystemContext.ConContext.ConnStrUD);

        Dictionary<string, string> m_userDefDisplayName = null;
        if (!string.IsNullOrWhiteSpace(m_user_field_config_name))
        {
          FieldInputMaskConfig m_userFieldDefConfig = null;

          var m_configPath = "";
          // DEF_SYNC is used when set and existing on disk, otherwise DEF_DATA.
          if (!string.IsNullOrEmpty(m_Settings.BaseSystemContext.Dirs.DEF_SYNC) &&
              Directory.Exists(m_Settings.BaseSystemContext.Dirs.DEF_SYNC))
            m_configPath = Path.Combine(m_Settings.BaseSystemContext.Dirs.DEF_SYNC, m_user_field_config_name);
          else
            m_configPath = Path.Combine(m_Settings.BaseSystemContext.Dirs.DEF_DATA, m_user_field_config_name);

          m_userFieldDefConfig = Feld.GetFieldInputMaskConfigData(m_configPath);
          if (m_userFieldDefConfig != null)
          {
            m_userDefDisplayName = new Dictionary<string, string>();
            foreach (FieldElement m_field in m_userFieldDefConfig.Fields)
            {
              // Fields whose name ends in " Splitt" get no label; a repeated name makes Add throw,
              // which the catch turns into a 500 response.
              if (!m_field.Name.EndsWith(" Splitt"))
                m_userDefDisplayName.Add(m_field.Name, m_field.Label);
            }
          }
        }


        oConnection =
          new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD);

        OdbcCommand nonImagedFieldsCommand = new OdbcCommand(m_nonImagedFields, oConnection);
        oConnection.Open();
        m_NonImagedFieldsReader = nonImagedFieldsCommand.ExecuteReader();

        while (m_NonImagedFieldsReader.Read())
        {
          var sFieldName = m_NonImagedFieldsReader["NAME"].ToString();
          //FieldName validity check
          if (FieldNameDat.ContainsKey(sFieldName))
            continue;

          SEARCH_FIELD m_Field = new SEARCH_FIELD();
          m_Field.Feldname = sFieldName;
          if (m_userDefDisplayName == null || !m_userDefDisplayName.ContainsKey(m_Field.Feldname))
            m_Field.DisplayName = m_Field.Feldname;
          else
          {
            m_Field.DisplayName = m_userDefDisplayName[m_Field.Feldname];
          }

          int iWert = 0;
          m_Field.IstDatum = false;
          m_Field.IstComboBox = false;
          // An ART value that does not parse leaves both flags false.
          if (Int32.TryParse(m_NonImagedFieldsReader["ART"].ToString(), out iWert))
          {
            m_Field.IstDatum = iWert == m_ArtDate || iWert == m_ArtDateTime;
            m_Field.IstComboBox = iWert == m_ArtCombo1 || iWert == m_ArtCombo2;
          }
          m_SearchFields.Add(m_Field);
          FieldNameDat.Add(m_Field.Feldname, m_Field.IstDatum);
        }
        // The three system fields excluded by the query are added back with fixed flags only on
        // request; of them only A_Datum is a date.
        if (bWhithSysFields)
        {
          m_SearchFields.Add(new SEARCH_FIELD() { Feldname = "A_Name", DisplayName = "A_Name", IstDatum = false, IstComboBox = false });
          m_SearchFields.Add(new SEARCH_FIELD() { Feldname = "A_Datum", DisplayName = "A_Datum", IstDatum = true, IstComboBox = false });
          m_SearchFields.Add(new SEARCH_FIELD() { Feldname = "A_Zeit", DisplayName = "A_Zeit", IstDatum = false, IstComboBox = false });
        }
        // Sorting is by display name, so custom labels, not field names, decide the order.
        m_SearchFields = new List<SEARCH_FIELD>(m_SearchFields.OrderBy(c => c.DisplayName).ToArray());
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
      finally
      {
        // Runs also after the return in the catch, closing reader and connection in every case.
        if (m_NonImagedFieldsReader != null)
          m_NonImagedFieldsReader.Close();
        if (oConnection != null && oConnection.State != ConnectionState.Closed)
          oConnection.Close();
      }

      oResult.ResultObject = m_SearchFields.ToArray();

      return Ok(oResult);
    }
    #endregion

    #region SaveSearchMask

    /// <summary>
    /// Save a search mask
    /// </summary>
    /// <param name="searchMaskDefinition">name, owner, search fields and display fields of the mask to be saved. The owner can contain the ** placeholder, so that the mask is global available.</param>
    /// <returns></returns>
    [HttpPost]
    [Route("SaveSearchMask")]
    public IHttpActionResult SaveSearchMask(SearchMaskDefinition searchMaskDefinition)
    {
      // Replaces a mask as a whole: existing rows of the mask and owner are deleted from both
      // tables and the new rows inserted in one transaction; false comes back for a missing name
      // or owner, for a forbidden owner, and for any exception.
      var m_Settings = GlobalSettings.GetGlobalSettings();
      var result = new ObservableResult<Boolean>(true);
      var owner = searchMaskDefinition.Owner;

      if (String.IsNullOrEmpty(searchMaskDefinition.MaskName) || String.IsNullOrEmpty(owner))
      {
        result.ResultObject = false;
        return Ok(result);
      }
      OdbcConnection oConnection = new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD);

      string m_SearchDeleteQuery = "DELETE FROM {0} WHERE MASKNAME = ? AND KUERZEL= ?";
      const string m_SearchFieldsInsertQuery = "INSERT INTO SYS_SUCHMASKE (MASKNAME,KUERZEL,FELDNAME,POS,VALUE,IST_DATUM,IST_COMBOBOX, IST_BAUM) values(?,?,?,?,?,?,?,?);";
      const string m_DisplayFieldsInsertQuery = "INSERT INTO SYS_ANZEIGEMASKE (MASKNAME,KUERZEL,FELDNAME,POS) values(?,?,?,?)";

      var m_query = new OdbcCommand(String.Format(m_SearchDeleteQuery, "SYS_SUCHMASKE"), oConnection);
      try
      {

        oConnection.Open();

        // The owner is compared to the login case-insensitively; only ADMINISTRATOREN members
        // (name compared case-insensitively) may save under another owner, including the global
        // owner **.
        if (!string.Equals(owner, User.Identity.Name, StringComparison.OrdinalIgnoreCase))
        {
          var isAdmin = Gruppe.GetByUser(User.Identity.Name, false, oConnection).Result
            .Where(c => c.NAME.ToUpper() == "ADMINISTRATOREN")
            .FirstOrDefault() != null;
          if (!isAdmin)
          {
            result.ResultObject = false;
            return Ok(result);
          }
        }

        // One command is reused for all statements; its parameters are positional for the ?
        // markers, so the order of AddWithValue calls must match the column lists.
        m_query.Transaction = oConnection.BeginTransaction();
        m_query.Parameters.Clear();
        m_query.Parameters.AddWithValue("", searchMaskDefinition.MaskName);
        m_query.Parameters.AddWithValue("", owner);
        m_query.ExecuteNonQuery();

        // The MaskName and owner parameters of the previous delete remain and apply unchanged to
        // this table.
        m_query.CommandText = String.Format(m_SearchDeleteQuery, "SYS_ANZEIGEMASKE");
        m_query.ExecuteNonQuery();

        m_query.CommandText = m_SearchFieldsInsertQuery;

        foreach (var si in searchMaskDefinition.SearchFields)
        {
          m_query.Parameters.Clear();
          m_query.Parameters.AddWithValue("", searchMaskDefinition.MaskName);
          m_query.Parameters.AddWithValue("", owner);
          m_query.Parameters.AddWithValue("", si.Feldname);
          m_query.Parameters.AddWithValue("", si.Pos);
          // Null or empty values are stored as an empty string, not as NULL.
          if (string.IsNullOrEmpty(si.Value))
          {
            m_query.Parameters.AddWithValue("", string.Empty);
          }
          else
          {
            m_query.Parameters.AddWithValue("", si.Value);
          }
          // Booleans are written as 1/0.
          m_query.Parameters.AddWithValue("", (si.IstDatum) ? 1 : 0);
          m_query.Parameters.AddWithValue("", (si.IstComboBox) ? 1 : 0);
          m_query.Parameters.AddWithValue("", (si.IstBaum) ? 1 : 0);
          m_query.ExecuteNonQuery();
        }

        m_query.CommandText = m_DisplayFieldsInsertQuery;

        foreach (var si in searchMaskDefinition.DisplayFields)
        {
          m_query.Parameters.Clear();
          m_query.Parameters.AddWithValue("", searchMaskDefinition.MaskName);
          m_query.Parameters.AddWithValue("", owner);
          m_query.Parameters.AddWithValue("", si.Feldname);
          m_query.Parameters.AddWithValue("", si.Pos);
          m_query.ExecuteNonQuery();
        }
        // Commit runs only after every insert succeeded, so no partial mask is committed.
        m_query.Transaction.Commit();
      }
      catch (Exception)
      {
        // Failures are reported as false inside a 200 response, unlike the actions that return a
        // 500.
        result.ResultObject = false;
        return Ok(result);
      }
      finally
      {
        if (oConnection != null && oConnection.State != ConnectionState.Closed)
          oConnection.Close();
      }

      result.ResultObject = true;
      return Ok(result);
    }
    #endregion

    #region DeleteSearchMask

    /// <summary>
    /// Suchmaske löschen
    /// </summary>
    /// <param name="sMaskName">Name der Suchmaske</param>
    /// <returns>true: ok</returns>
    [HttpGet]
    [Route("DeleteSearchMask")]
    public bool DeleteSearchMask(string sMaskName)
    {
      // Deletes a mask from both tables; admins delete it under its recorded owner, others only
      // under their own name, and a non-admin asking for a global ** mask gets false.
      var bOk = true;

      var m_Settings = GlobalSettings.GetGlobalSettings();

      string kuerzel = User.Identity.Name;
      bool isAdmin = false;

      if (string.IsNullOrEmpty(sMaskName) || String.IsNullOrEmpty(kuerzel))
      {
        return false;
      }

      using (var oConnection = new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD))
      {
        oConnection.Open();
        if (Gruppe.GetByUser(User.Identity.Name, false, oConnection).Result
            .Where(c => c.NAME.ToUpper() == "ADMINISTRATOREN")
            .FirstOrDefault() == null)
        {
          isAdmin = false;
        }
        else { isAdmin = true; }
        // The header is looked up by name alone; for an admin its owner becomes the key for the
        // delete.
        CUASearchMaskHeaderInfo maskheader = CUASearchMask.GetMaskByName(sMaskName, m_Settings.BaseSystemContext.ConContext.ConnStrUD);
        if (maskheader != null && isAdmin)
        {
          kuerzel = maskheader.Owner;
        }
        // For a non-admin the delete stays limited to rows under their own name, so a mask owned
        // by another user is not removed.
        if (!isAdmin && maskheader != null && maskheader.Owner == "**")
        {
          return false;
        }

        const string searchDeleteQuery = "DELETE FROM {0} WHERE MASKNAME =? and KUERZEL = ?;";

        var query = new OdbcCommand(String.Format(searchDeleteQuery, "SYS_SUCHMASKE"), oConnection);

        try
        {
          query.Parameters.Clear();
          query.Parameters.AddWithValue("", sMaskName);
          query.Parameters.AddWithValue("", kuerzel);
          // The same name and owner parameters serve both deletes; an exception in either turns
          // the result to false.
          query.ExecuteNonQuery();

          query.CommandText = String.Format(searchDeleteQuery, "SYS_ANZEIGEMASKE");
          query.ExecuteNonQuery();
        }
        catch (Exception)
        {
          bOk = false;
        }
      }

      return bOk;
    }
    #endregion

    #region PublishMask

    /// <summary>
    /// Copy a user mask to a global mask. Global masks have kuerzel = **
    /// </summary>
    /// <param name="sNewName">the new name of the copied mask</param>
    /// <param name="maskHeader">the mask to copy for automatic domain-replacement</param>
    /// <returns></returns>
    [HttpPost]
    [Route("PublishMask")]
    public IHttpActionResult PublishMask(string sNewName, CUASearchMaskHeaderInfo maskHeader)
    {
      // Admin-only: a non-admin gets the initial result with no ResultObject set; a name already
      // published is refused, the same name is published in place, and a new name is saved under
      // ** and then removed from its old owner.
      var m_Settings = GlobalSettings.GetGlobalSettings();

      var result = new ObservableResult<BoolResult>(false);
      using (var oConnection = new OdbcConnection(m_Settings.BaseSystemContext.ConContext.ConnStrUD))
      {
        oConnection.Open();

        var isAdmin = Gruppe.GetByUser(User.Identity.Name, false, oConnection)
        .Result
                        .Where(c => c.NAME.ToUpper() == "ADMINISTRATOREN")
                        .FirstOrDefault();

        var isAdminOk = false;

        if (isAdmin == null)
        {
          isAdminOk = false;
        }
        else
        {
          isAdminOk = true;
        }

        if (isAdminOk)
        {
          if (CUASearchMask.IsMaskNameWasPublished(sNewName, m_Settings.BaseSystemContext.ConContext.ConnStrUD))
          {
            result.ResultObject = new BoolResult(false, "Suchmaske '" + maskHeader.Name + "' existiert bereits.");
            return Ok(result);
          }

          if (maskHeader.Name == sNewName)
          {
            if (!CUASearchMask.Publish(maskHeader, m_Settings.BaseSystemContext.ConContext.ConnStrUD))
            {
              result.ResultObject = new BoolResult(false, "Suchmaske '" + maskHeader.Name + "' konnte nicht kopiert werden.");
              return Ok(result);
            }
            else
            {
              result.ResultObject = new BoolResult(true);
            }
          }
          else
          {
            if (!CUASearchMask.SaveAs(maskHeader, sNewName, "**", m_Settings.BaseSystemContext.ConContext.ConnStrUD))
            {
              result.ResultObject = new BoolResult(false, "Suchmaske '" + maskHeader.Name + "' konnte nicht kopiert werden.");
              return Ok(result);
            }
            else
            {
              // Completes the move: the copy under ** exists, then the original is removed from
              // its owner and success is reported.
              CUASearchMask.DeleteSearchMask(maskHeader.Name, maskHeader.Owner, m_Settings.BaseSystemContext.ConContext.ConnStrUD);
              result.ResultObject = new BoolResult(true);
            }
          }
        }
      }

      return Ok(result);
    }
    #endregion

    #region CopyMask

    /// <summary>
    /// Copy a user mask to a user mask
    /// </summary>
    /// <param name="sNewName">the new name of the copied mask</param>
    /// <param name="maskHeader">the mask to copy for automatic domain-replacement</param>
    /// <returns></returns>
    [HttpPost]
    [Route("CopyMask")]
    public IHttpActionResult CopyMask(string sNewName, CUASearchMaskHeaderInfo maskHeader)
    {
      // Saves a copy under the new name for the caller, whoever owns the source mask; success or
      // failure is reported as a BoolResult.
      var m_Settings = GlobalSettings.GetGlobalSettings();

      var result = new ObservableResult<BoolResult>(false);

      if (!CUASearchMask.SaveAs(maskHeader, sNewName, User.Identity.Name, m_Settings.BaseSystemContext.ConContext.ConnStrUD))
      {
        result.ResultObject = new BoolResult(false, "Suchmaske '" + maskHeader.Name + "' konnte nicht kopiert werden.");
      }
      else
      {
        result.ResultObject = new BoolResult(true);
      }

      return Ok(result);
    }
    #endregion
  }
}
