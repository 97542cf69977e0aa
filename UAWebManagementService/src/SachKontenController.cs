/*
 * Serves a mandant's bookkeeping accounts over HTTP: Sachkonten (read, create, rename, delete,
 * paged search), their Unterkonten, and a paged search over the LIEFERANTEN table. The controller
 * holds no fields. Each action reads the global settings, opens its own ODBC connection from
 * ConnStrUD and checks the caller's access before it touches account data. That check is either
 * Mandant.GetMandById2User, where a null mandant or one carrying an Error denies access, or
 * WebMandantAccess.GetKontoAccess(...).Authorize. The paging entry points GetSKwPaging and
 * GetPKwPaging read the raw query string and pass it to private paging methods. Those methods
 * build an ORDER BY clause through BuildSortingSQL and BuildSortExpressions, count the filtered
 * rows, then fetch one page through a ROW_NUMBER window.
 */
using common_cs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using UAManagement;
using UAManagement.Fibu;
using UAManagement.Helpers;
using UAWebCommon.Models;
using UAWebCommon.IndexAccess;
using Uniarchiv.Context;

namespace UAWebManagementService.Controller
{
    /// <summary>
    /// Every route below is relative to api/man/konten, and only callers in the members role reach
    /// any action; the per-mandant checks inside each action are applied on top of this role check.
    /// </summary>
    [RoutePrefix("api/man/konten")]
    [AuthorizeAttribute(Roles = "members")]
    public class SachKontenController : ApiController
    {
        /// <summary>
        /// Sets the V_ID of the Sachkonto described by skinfo. Failures are reported in the Error
        /// field of a 200 response, never as an HTTP error status.
        /// </summary>
        [HttpPost]
        [Route("setschlagwortv_id")]
        public IHttpActionResult SetSchlagwortV_ID(int mandNr, int kanzlei, string id, SachKontoInfo skinfo)
        {
            // The global settings supply the connection string, the database type and the Fibu
            // number that every query and access check in this controller is scoped to.
            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            ObservableResult<UAManagement.BoolResult> result = new ObservableResult<BoolResult>(true);

            // A new connection is opened for this request only and is disposed when the using
            // block ends.
            using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
            {
                fbCon.Open();

                // The mandant is looked up for the authenticated user name, so a mandant the user
                // has no rights to comes back as null, the same as a mandant that does not exist.
                MandantInfo mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, User.Identity.Name, fbCon);

                // Besides the mandant check, the account in the body must carry the same MANDNR
                // and KANZLEI as the query parameters and the configured Fibu, so a caller cannot
                // reach an account of another mandant by naming a mandant they do have access to.
                if (mandant == null || skinfo.MANDNR != mandNr || skinfo.KANZLEI != kanzlei || skinfo.FIBU != (int)globalOptions.BaseSystemContext.ConContext.Fibu)
                {
                    result.Error = new CManageError("Der Mandant existiert nicht oder die Zugriffsrechte sind unzureichend.");
                }
                else if (mandant.Error != null)
                {
                    // The mandant lookup can succeed but still carry an error; its message is
                    // copied into the response.
                    result.Error = new CManageError(mandant.Error.ErrorMsg);
                }
                else
                {
                    UAManagement.BoolResult res = null;
                    // A blank or whitespace-only id is passed on as null rather than as the blank
                    // string.
                    if (string.IsNullOrWhiteSpace(id))
                        id = null;
                    // SetV_ID works on the same open connection; only its Error is taken over, so
                    // a success leaves result.Error unset.
                    res = SachKonto.SetV_ID(skinfo, id, fbCon);
                    if (res.Error != null)
                        result.Error = res.Error;
                }
            }

            // This action has no try block, so an exception from opening the connection or from
            // SetV_ID leaves the method instead of being turned into a result.
            return Ok(result);
        }

        /// <summary>
        /// Returns the Sachkonten of a mandant and Betrieb matching filter, wrapped in an
        /// ObservableResult.
        /// </summary>
        [HttpGet]
        [Route("getsachkonten")]
        public IHttpActionResult GetSachkonten(int mandNr, int kanzlei, int betriebNr, string filter)
        {
            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            SachKontoInfos ktos = new SachKontoInfos();

            ObservableResult<SachKontoInfo[]> result = new ObservableResult<SachKontoInfo[]>(true);

            try
            {
                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    MandantInfo mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, User.Identity.Name, fbCon);

                    // A missing or forbidden mandant yields 401 with an empty message; a mandant
                    // that carries an error yields 401 with its message.
                    if (mandant == null)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception("")));
                    }
                    else if (mandant.Error != null)
                    {
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandant.Error.ErrorMsg)));
                    }

                    // The helper is given only the numbers and the filter, not fbCon; the open
                    // connection here serves just the access check before it.
                    ktos = UAWebCommon.Sachkonten.SachkontenHelper.GetSachkonten(mandNr, kanzlei, betriebNr, filter);
                    result.ResultObject = ktos.Result;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the helper, is returned as its full ToString
                // text inside a 200 response.
                result.Error = new CManageError(ex.ToString());
            }

            return Ok(result);
        }

        /// <summary>
        /// Returns the description for gkonto, which may name a Sachkonto alone or a Sachkonto with
        /// an Unterkonto, as a plain string.
        /// </summary>
        [HttpGet]
        [Route("getsachkontodescription")]
        public IHttpActionResult GetSachkontoDescription(int mandNr, int kanzlei, int betriebNr, string gkonto)
        {
            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            string bezeichnung = "";

            try
            {
                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    MandantInfo mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, User.Identity.Name, fbCon);

                    // An unknown or forbidden mandant gives 401, while a mandant that carries an
                    // error gives 500 with its message.
                    if (mandant == null)
                    {
                        return Unauthorized();
                    }
                    else if (mandant.Error != null)
                    {
                        return InternalServerError(new Exception(mandant.Error.ErrorMsg));
                    }

                    try
                    {
                        // Both parts start at -1, and UKNr still being -1 after the split is what
                        // selects the Sachkonto's own description below.
                        int UKNr = -1;
                        long sachKontoID = -1;

                        // SplitGKonto fills the Sachkonto number and the Unterkonto number from
                        // the combined gkonto string.
                        CHelpers.SplitGKonto(gkonto, out sachKontoID, out UKNr);

                        SachKontoInfo sachKonto = SachKonto.GetById(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, sachKontoID, fbCon);

                        // If the split yields an Unterkonto number, the description comes from the
                        // matching entry of the account's Unterkonten; with UKNr -1 the account's
                        // own BEZEICHNUNG is used.
                        if (UKNr != -1 && sachKonto != null)
                        {
                            // FirstOrDefault yields null when no Unterkonto has that number, so
                            // the response body can then be null.
                            bezeichnung = sachKonto.Unterkonten.Where(c => c.UKNR == UKNr).Select(c => c.BEZEICHNUNG).FirstOrDefault();
                        }
                        else if (sachKonto != null)
                        {
                            bezeichnung = sachKonto.BEZEICHNUNG;
                        }

                        // The error check comes after the description lookup, so an account that
                        // carries an error gives 500 even if a description was found.
                        if (sachKonto != null && sachKonto.Error != null)
                        {
                            return InternalServerError(new Exception(sachKonto.Error.ErrorMsg));
                        }

                        // When no account is found, the initial empty string is returned with 200.
                        return Ok(bezeichnung);
                    }
                    catch (Exception ex)
                    {
                        // The inner catch covers the split and the lookups, while the outer catch
                        // covers opening the connection and the mandant check; both give 500 with
                        // the exception.
                        return InternalServerError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

        }


        /// <summary>
        /// Get list of personal accounts for paging
        /// </summary>
        /// <param name="pageIndex">current page index</param>
        /// <param name="pageSize">page size</param>
        /// <param name="mandNr">mandant ID</param>
        /// <param name="kanzlei">Kanzlei ID</param>
        /// <param name="betriebNr">company ID (FiBu)</param>
        /// <returns>PersonenKontoInfoPaging object</returns>
        [HttpGet]
        [Route("getpersonenkonten2")]
        public PersonenKontoInfoPaging GetPersonenKontenPaging2(int mandNr, int kanzlei, int betriebNr, int pageIndex, int pageSize)
        {
            // The model is returned as constructed whenever the mandant check fails or a query
            // throws, so a caller cannot tell a failure from an empty list.
            PersonenKontoInfoPaging returnModel = new PersonenKontoInfoPaging();

            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            //paging
            int startIndex = pageIndex * pageSize;
            // For pageIndex 2 and pageSize 25, startIndex is 50 and endIndex is 75, which selects
            // rows 51 through 75 in the query below.
            int endIndex = (pageIndex + 1) * pageSize;

            //sorting
            string orderBySQL = " order by NR";

            try
            {
                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    MandantInfo mandant = Mandant.GetMandById2User(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, User.Identity.Name, fbCon);

                    // A missing mandant or one carrying an error skips the queries entirely, with
                    // no error set on the model.
                    if (mandant != null && mandant.Error == null)
                    {

                        string sqlString = "";
                        string sqlN = "";
                        string filterStr = "";

                        // The SQL strings are built only when the configured database type is
                        // Firebird.
                        if (globalOptions.BaseSystemContext.ConContext.DbType == DBType.Firebird)
                        {
                            // This version has no search filter, so filterStr stays empty and
                            // every LIEFERANTEN row of the mandant, Kanzlei, Fibu and Betrieb is
                            // selected.
                            sqlString = string.Format(@"SELECT NR, BEZEICHNUNG
from LIEFERANTEN where MANDNR={0} and KANZLEI={1} and FIBU={2} and BETRIEBNR={3} {4}", mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, filterStr);

                            // The base query is numbered with ROW_NUMBER in NR order and cut to
                            // RowNum greater than startIndex and less than endIndex + 1; with 50
                            // and 75 that keeps RowNum 51 to 75.
                            sqlN = string.Format(@"
select * from(
select num_suchtab.*, ROW_NUMBER() OVER ( {3}) AS RowNum from
({0}) as num_suchtab 
) as res
where res.RowNum>{1} and res.RowNum<{2}
", sqlString, startIndex, endIndex + 1, orderBySQL);

                        }


                        try
                        {
                            List<PersonenKontoInfo> kontosForPaging = new List<PersonenKontoInfo>();

                            // The total is counted over the unpaged query, so it reports all
                            // matching rows rather than the page size.
                            int totalRecordsCount = 0;

                            //total result count
                            using (OdbcCommand cmd2 = new OdbcCommand(string.Format(@"select count(*) as AGR_COUNT_ALL  from ({0}) as num_tab", sqlString), fbCon))
                            {
                                using (OdbcDataReader r = cmd2.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        // ConvertDBValueSafe reads the count column as an int.
                                        totalRecordsCount = CDbFunctions.ConvertDBValueSafe<int>(r["AGR_COUNT_ALL"]);
                                    }
                                }
                            }

                            using (OdbcCommand cmd = new OdbcCommand(sqlN, fbCon))
                            {
                                using (OdbcDataReader r = cmd.ExecuteReader())
                                {
                                    while (r.Read())
                                    {
                                        long nNR = 0;
                                        // Rows whose NR does not parse as a long are left out of
                                        // the page but are still included in the total count.
                                        if (long.TryParse(r["NR"].ToString(), out nNR))
                                        {
                                            PersonenKontoInfo p = new PersonenKontoInfo()
                                            {
                                                NR = nNR,
                                                BEZEICHNUNG = r["BEZEICHNUNG"].ToString()
                                            };

                                            kontosForPaging.Add(p);
                                        }
                                    }

                                }
                            }

                            // The page and the total are set only after both queries have
                            // finished; an exception in either leaves both unset.
                            returnModel.PersonenKonten = kontosForPaging.ToArray();
                            returnModel.TotalRecordsCount = totalRecordsCount;

                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }
            catch (Exception)
            {
            }

            // The empty catch blocks above mean every exception ends here with the model in
            // whatever state it had reached.
            return returnModel;
        }



        /// <summary>
        /// Reads paging, mandant numbers, filter and sort keys from the raw query string and passes
        /// them to GetPersonenKontenPaging for the current user.
        /// </summary>
        [HttpGet]
        [Route("GetPKwPaging")]
        public PersonenKontoInfoPaging GetPKwPaging()
        {
            int pageIndex = 0;
            int pageSize = 25;
            // The raw pairs are read by hand because the sort keys take the form sort(COLUMN) and
            // cannot be bound as fixed parameters.
            IEnumerable<KeyValuePair<string, string>> queryString = Request.GetQueryNameValuePairs();
            // First throws when pageIndex is absent, and this method has no try block; when the
            // value is not numeric, TryParse writes 0.
            int.TryParse(queryString.First(f => f.Key == "pageIndex").Value, out pageIndex);
            // A non-numeric pageSize becomes 0, which gives startIndex 0 and endIndex 0, so the
            // page window RowNum > 0 and < 1 returns no rows.
            int.TryParse(queryString.First(f => f.Key == "pageSize").Value, out pageSize);


            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            int mandNr = -1;
            // Note the key here is kanzleiNr, not kanzlei as in the bound actions.
            int.TryParse(queryString.First(f => f.Key == "mandNr").Value, out mandNr);
            int kanzleiNr = -1;
            int.TryParse(queryString.First(f => f.Key == "kanzleiNr").Value, out kanzleiNr);
            int betriebNr = -1;
            int.TryParse(queryString.First(f => f.Key == "betriebNr").Value, out betriebNr);
            int fibu = (int)globalOptions.BaseSystemContext.ConContext.Fibu;
            // The filter parameter must also be present, even when empty, or First throws.
            string filter = queryString.First(f => f.Key == "filter").Value.ToString();
            // All pairs, the sort keys among them, are copied into a NameValueCollection, which is
            // the form BuildSortingSQL reads.
            NameValueCollection qs = new NameValueCollection();
            foreach (var item in queryString)
            {
                qs.Add(item.Key, item.Value);
            }

            // The Fibu comes from the settings, not from the query string, and the user name
            // serves as the identity for the mandant check.
            return GetPersonenKontenPaging(mandNr, kanzleiNr, betriebNr, fibu, User.Identity.Name, filter, pageIndex, pageSize, qs);
        }

        /// <summary>
        /// Pages through LIEFERANTEN with an optional text filter and an optional sort order taken
        /// from the query string; every failure sets Error, a total of 0 and an empty array.
        /// </summary>
        private PersonenKontoInfoPaging GetPersonenKontenPaging(int mandantNr, int kanzleiNr, int betriebNr, int fibu, string kuerzel, string sFilter = "", int pageIndex = 0, int pageSize = 0, NameValueCollection queryCollection = null)
        {
            PersonenKontoInfoPaging returnModel = new PersonenKontoInfoPaging();

            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            //wir behandeln hier das growingLoad
            //pageIndex entspricht dem growindIndex
            //deswegen rechnen wir dies so um, dass in diesem Filter somit wieder page-bücher verwendet werden können

            //such-grenzen
            int startIndex = pageIndex * pageSize;
            // The bounds are computed as page numbers: pageIndex 1 with pageSize 25 gives
            // startIndex 25 and endIndex 50, later applied as RowNum 26 to 50.
            int endIndex = (pageIndex + 1) * pageSize;

            // Sorting by NR is the default when the query string holds no usable sort key.
            string orderBySQL = " order by NR";

            if (queryCollection != null)
            {
                // BuildSortingSQL returns an empty string when no key passes its checks, and that
                // empty result keeps the NR default.
                string sortingSQL = BuildSortingSQL(queryCollection);
                if (!string.IsNullOrEmpty(sortingSQL))
                {
                    orderBySQL = " order by " + sortingSQL;
                }

            }

            try
            {
                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // The kuerzel parameter is the user name passed through from GetPKwPaging.
                    MandantInfo mandant = Mandant.GetMandById2User(mandantNr, kanzleiNr, fibu, kuerzel, fbCon);
                    if (mandant == null)
                    {
                        // Both denial paths fill the model with an empty array and a zero total,
                        // so callers always get an array rather than null.
                        returnModel.Error = new CManageError("Der Mandant existiert nicht oder die Zugriffsrechte sind unzureichend.");
                        returnModel.TotalRecordsCount = 0;
                        returnModel.PersonenKonten = new PersonenKontoInfo[0];
                    }
                    else if (mandant.Error != null)
                    {
                        returnModel.Error = new CManageError(mandant.Error.ErrorMsg);
                        returnModel.TotalRecordsCount = 0;
                        returnModel.PersonenKonten = new PersonenKontoInfo[0];
                    }
                    else
                    {
                        string sql = "";
                        string sqlN = "";

                        //filter hat sich geändert, nun wird gesucht
                        string filterStr = "";

                        //Suche in der Suchmaske wird verwendet
                        if (!string.IsNullOrEmpty(sFilter))
                        {
                            // Each single quote, together with any whitespace around it, becomes
                            // two quotes, so the search text stays inside the quoted LIKE literal;
                            // for example, "O 'Neil" becomes "O''Neil".
                            sFilter = Regex.Replace(sFilter, @"(\s*[\']\s*)", "''");

                            string nrFilter = "";
                            int nr = 0;
                            // The number match on NR is added only when the whole filter parses as
                            // an int.
                            bool resTryParse = int.TryParse(sFilter, out nr);
                            if (resTryParse)
                            {
                                nrFilter = string.Format(" or NR like('%{0}%')", sFilter);
                            }

                            // For filter "400" this produces " and ( BEZEICHNUNG like('%400%')
                            // or NR like('%400%') )", which matches the text anywhere in the name
                            // or the number.
                            filterStr = string.Format(" and ( BEZEICHNUNG like('%{0}%')  {1} )", sFilter, nrFilter);
                        }

                        // Only the Firebird branch fills sql and sqlN.
                        if (globalOptions.BaseSystemContext.ConContext.DbType == DBType.Firebird)
                        {
                            sql = string.Format(@"SELECT NR, BEZEICHNUNG
from LIEFERANTEN where MANDNR={0} and KANZLEI={1} and FIBU={2} and BETRIEBNR={3} {4}", mandantNr, kanzleiNr, fibu, betriebNr, filterStr);

                            // The sort order goes inside the OVER clause, so it decides which rows
                            // are numbered into the requested page, not just their order on the
                            // screen.
                            sqlN = string.Format(@"
select * from(
select num_suchtab.*, ROW_NUMBER() OVER ( {3}) AS RowNum from
({0}) as num_suchtab 
) as res
where res.RowNum>{1} and res.RowNum<{2}
", sql, startIndex, endIndex + 1, orderBySQL);

                        }


                        try
                        {
                            List<PersonenKontoInfo> kontosForPaging = new List<PersonenKontoInfo>();

                            // The count runs over the same filtered query, so TotalRecordsCount
                            // reflects the search rather than the whole table.
                            int totalRecordsCount = 0;

                            //total result count
                            using (OdbcCommand cmd2 = new OdbcCommand(string.Format(@"select count(*) as AGR_COUNT_ALL  from ({0}) as num_tab", sql), fbCon))
                            {
                                using (OdbcDataReader r = cmd2.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        totalRecordsCount = CDbFunctions.ConvertDBValueSafe<int>(r["AGR_COUNT_ALL"]);
                                    }
                                }
                            }

                            using (OdbcCommand cmd = new OdbcCommand(sqlN, fbCon))
                            {
                                using (OdbcDataReader r = cmd.ExecuteReader())
                                {
                                    while (r.Read())
                                    {
                                        long nNR = 0;
                                        // Rows whose NR does not parse as a long are skipped but
                                        // remain in the total.
                                        if (long.TryParse(r["NR"].ToString(), out nNR))
                                        {
                                            PersonenKontoInfo p = new PersonenKontoInfo()
                                            {
                                                NR = nNR,
                                                BEZEICHNUNG = r["BEZEICHNUNG"].ToString()
                                            };

                                            kontosForPaging.Add(p);
                                        }
                                    }

                                }
                            }

                            returnModel.PersonenKonten = kontosForPaging.ToArray();
                            returnModel.TotalRecordsCount = totalRecordsCount;

                        }
                        catch (Exception ex)
                        {
                            // A failure in either query clears any partial results, so the model
                            // never mixes an error with data.
                            returnModel.Error = new CManageError(ex.ToString());
                            returnModel.TotalRecordsCount = 0;
                            returnModel.PersonenKonten = new PersonenKontoInfo[0];
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures in opening the connection or in the mandant check are reported the same
                // way as query failures.
                returnModel.Error = new CManageError(ex.ToString());
                returnModel.TotalRecordsCount = 0;
                returnModel.PersonenKonten = new PersonenKontoInfo[0];
            }


            return returnModel;
        }

        /// <summary>
        /// Lists the Unterkonten stored in SYS_UKNR for one Sachkonto, given by nr, of the mandant,
        /// Kanzlei, Betrieb and configured Fibu.
        /// </summary>
        [HttpGet]
        [Route("getunterkonten")]
        public IHttpActionResult GetUnterkonten(int mandNr, int kanzlei, int betriebNr, Int64 nr)
        {
            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            System.Collections.Generic.List<UKNRInfo> uknrs = new System.Collections.Generic.List<UKNRInfo>();

            ObservableResult<UKNRInfo[]> result = new ObservableResult<UKNRInfo[]>(true);

            try
            {
                // Access is checked by user name, mandant, Kanzlei and Betrieb, together with the
                // OAuth secret from the settings; this happens before any connection is opened.
                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    // A denied check returns 401 with the message from the access result.
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    OdbcCommand fbCmd = new OdbcCommand("", fbCon);

                    // ODBC placeholders are positional, so the values must be added below in
                    // exactly this column order; the parameter names are ignored.
                    fbCmd.CommandText = @"select * from SYS_UKNR where MANDNR=? and KANZLEI=? and BETRIEBNR=? and FIBU=? and SK_NR=?";

                    // The order is MANDNR, KANZLEI, BETRIEBNR, FIBU, SK_NR, matching the
                    // placeholders.
                    fbCmd.Parameters.AddWithValue("", mandNr);
                    fbCmd.Parameters.AddWithValue("", kanzlei);
                    fbCmd.Parameters.AddWithValue("", betriebNr);
                    fbCmd.Parameters.AddWithValue("", (int)globalOptions.BaseSystemContext.ConContext.Fibu);
                    fbCmd.Parameters.AddWithValue("", nr);

                    using (OdbcDataReader fbRd = fbCmd.ExecuteReader())
                    {
                        while (fbRd.Read())
                        {
                            // The direct casts expect the exact column types; a NULL or a
                            // differently typed column throws, and the catch turns that into a
                            // 500.
                            uknrs.Add(new UKNRInfo()
                            {
                                BETRIEBNR = (int)fbRd["BETRIEBNR"],
                                BEZEICHNUNG = fbRd["BEZEICHNUNG"].ToString(),
                                FIBU = (int)fbRd["FIBU"],
                                KANZLEI = (int)fbRd["KANZLEI"],
                                MANDNR = (int)fbRd["MANDNR"],
                                SK_NR = (Int64)fbRd["SK_NR"],
                                UKNR = (int)fbRd["UKNR"]
                            });
                        }
                    }
                }

                // An account without Unterkonten yields an empty array, not an error.
                result.ResultObject = uknrs.ToArray();

            }
            catch (Exception ex)
            {
                // Any failure, from the access check to reading rows, becomes a 500 with the
                // exception.
                return InternalServerError(ex);
            }

            return Ok(result);
        }

        /// <summary>
        /// Reports whether the Unterkonto uknr of Sachkonto nr exists, wrapped as a BoolResult
        /// inside the ObservableResult.
        /// </summary>
        [HttpGet]
        [Route("unterkontoexists")]
        public IHttpActionResult UnterkontoExists(int mandNr, int kanzlei, int betriebNr, Int64 nr, Int64 uknr)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<BoolResult> result = new ObservableResult<BoolResult>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // A null from GetById is taken to mean the Unterkonto does not exist; any
                    // other result means it does.
                    if (UAManagement.Fibu.UKNR.GetById(mandNr, kanzlei, betriebNr, (int)globalOptions.BaseSystemContext.ConContext.Fibu, nr, uknr, fbCon) == null)
                    {
                        result.ResultObject = new BoolResult(false);
                    }
                    else
                    {
                        result.ResultObject = new BoolResult(true);
                    }

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Creates Unterkonto uknr with description beschreibung under Sachkonto nr and returns
        /// what UKNR.Create gives back.
        /// </summary>
        [HttpGet]
        [Route("unterkontoadd")]
        public IHttpActionResult UnterkontoAdd(int mandNr, int kanzlei, int betriebNr, Int64 nr, int uknr, string beschreibung)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<UKNRInfo> result = new ObservableResult<UKNRInfo>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // Whatever Create returns is passed through unchanged, so any error it reports
                    // stays inside the returned UKNRInfo.
                    UKNRInfo uknrInfo = UAManagement.Fibu.UKNR.Create(mandNr, kanzlei, betriebNr, (int)globalOptions.BaseSystemContext.ConContext.Fibu, nr, uknr, beschreibung, fbCon);

                    result.ResultObject = uknrInfo;

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Renames an existing Unterkonto: it is loaded first, its description is replaced, and it
        /// is written back.
        /// </summary>
        [HttpGet]
        [Route("unterkontoedit")]
        public IHttpActionResult UnterkontoEdit(int mandNr, int kanzlei, int betriebNr, Int64 nr, Int64 uknr, string beschreibung)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<UKNRInfo> result = new ObservableResult<UKNRInfo>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());


                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // The record is loaded so that Update receives all existing fields and only
                    // BEZEICHNUNG is changed.
                    UKNRInfo uknrInfo = UAManagement.Fibu.UKNR.GetById(mandNr, kanzlei, betriebNr, (int)globalOptions.BaseSystemContext.ConContext.Fibu, nr, uknr, fbCon);

                    if (uknrInfo == null)
                    {
                        // A missing Unterkonto is reported as a 500 with a fixed message rather
                        // than as 404.
                        return InternalServerError(new Exception("Unterkonto nicht vorhanden!"));
                    }
                    else
                    {
                        uknrInfo.BEZEICHNUNG = beschreibung;
                        UAManagement.Fibu.UKNR.Update(uknrInfo, fbCon);

                        result.ResultObject = uknrInfo;
                        return Ok(result);
                    }
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Deletes one Unterkonto and answers with the BoolResult from UKNR.Delete.
        /// </summary>
        [HttpGet]
        [Route("unterkontodelete")]
        public IHttpActionResult UnterkontoDelete(int mandNr, int kanzlei, int betriebNr, Int64 nr, Int64 uknr)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<BoolResult> result = new ObservableResult<BoolResult>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());


                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    BoolResult bresResult = UAManagement.Fibu.UKNR.Delete(mandNr, kanzlei, betriebNr, (int)globalOptions.BaseSystemContext.ConContext.Fibu, nr, uknr, fbCon);

                    // An error from Delete becomes a 500 with its message; otherwise the
                    // BoolResult is returned as it is.
                    if (bresResult.Error != null)
                    {
                        return InternalServerError(new Exception(bresResult.Error.ErrorMsg));
                    }
                    else
                    {
                        result.ResultObject = bresResult;
                        return Ok(result);
                    }
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Reports whether Sachkonto nr exists as a plain bool in the ObservableResult.
        /// </summary>
        [HttpGet]
        [Route("sachkontoexists")]
        public IHttpActionResult Exists(int mandNr, int kanzlei, int betriebNr, Int64 nr)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<bool> result = new ObservableResult<bool>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // Existence is decided only by whether GetById returns null.
                    if (SachKonto.GetById(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, nr, fbCon) == null)
                    {
                        result.ResultObject = false;
                    }
                    else
                    {
                        result.ResultObject = true;
                    }

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Renames an existing Sachkonto. It is loaded, its BEZEICHNUNG is replaced, and the whole
        /// record is written back through SachKonto.Update.
        /// </summary>
        [HttpGet]
        [Route("sachkontoedit")]

        public IHttpActionResult Edit(int mandNr, int kanzlei, int betriebNr, Int64 nr, string beschreibung)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<SachKontoInfo> result = new ObservableResult<SachKontoInfo>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    SachKontoInfo sachKonto = SachKonto.GetById(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, nr, fbCon);
                    if (sachKonto == null)
                    {
                        return InternalServerError(new Exception("Sachkonto nicht vorhanden!"));
                    }
                    else
                    {
                        // Only the description changes; the other fields keep the values just
                        // loaded.
                        sachKonto.BEZEICHNUNG = beschreibung;
                        UAManagement.BoolResult res = SachKonto.Update(sachKonto, fbCon);

                        // A failed update becomes a 500 whose message adds a fixed German prefix
                        // to the error text.
                        if (res.Error == null)
                            result.ResultObject = sachKonto;
                        else
                            return InternalServerError(new Exception("Fehler beim Aktualisieren des Sachkonto: " + res.Error.ErrorMsg));

                        return Ok(result);

                    }
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Creates Sachkonto nr with the given description and returns the created record.
        /// </summary>
        [HttpGet]
        [Route("sachkontoadd")]
        public IHttpActionResult Add(int mandNr, int kanzlei, int betriebNr, Int64 nr, string beschreibung)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();


                ObservableResult<SachKontoInfo> result = new ObservableResult<SachKontoInfo>(true);

                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                // A null or blank description is stored as an empty string.
                if (string.IsNullOrWhiteSpace(beschreibung))
                {
                    beschreibung = "";
                }

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // Create is given two further empty strings; what it returns, null included,
                    // is placed in the result as it is.
                    SachKontoInfo sachKonto = SachKonto.Create(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, nr, beschreibung, "", "", fbCon);

                    if (sachKonto == null)
                    {
                        result.ResultObject = sachKonto;
                    }
                    else
                    {
                        result.ResultObject = sachKonto;
                    }

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Deletes Sachkonto nr. A failure is reported as a BoolResult with Result false inside a
        /// 200 response.
        /// </summary>
        [HttpGet]
        [Route("sachkontodelete")]
        public IHttpActionResult Delete(int mandNr, int kanzlei, int betriebNr, Int64 nr)
        {
            try
            {
                UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

                ObservableResult<BoolResult> result = new ObservableResult<BoolResult>(true);


                BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

                if (!mandantAccess.Result)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
                }

                // The BoolResult starts as true and is turned to false only when Delete returns an
                // error.
                BoolResult deleteResult = new BoolResult(true);

                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    // SachKonto.Delete signals success by returning null and failure by returning
                    // a CManageError.
                    CManageError res = SachKonto.Delete(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, nr, fbCon);
                    if (res == null)
                    {
                        result.ResultObject = deleteResult;
                    }
                    else
                    {
                        // The error and the false flag travel together, so clients can check
                        // either one.
                        deleteResult.Error = res;
                        deleteResult.Result = false;
                        result.ResultObject = deleteResult;
                    }

                    return Ok(result);

                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Despite its name, this returns every Sachkonto of the mandant and Betrieb that
        /// SachKonto.GetByMandant yields, not a single account.
        /// </summary>
        [HttpGet]
        [Route("getbyid")]
        public IHttpActionResult GetById(int mandNr, int kanzlei, int betriebNr)
        {
            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            BoolResult mandantAccess = WebMandantAccess.GetKontoAccess(globalOptions.BaseSystemContext).Authorize(User.Identity.Name, mandNr, kanzlei, betriebNr, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64());

            if (!mandantAccess.Result)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, new Exception(mandantAccess.Error.ErrorMsg)));
            }

            using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
            {
                ObservableResult<SachKontoInfo[]> result = new ObservableResult<SachKontoInfo[]>(true);

                // An error from GetByMandant goes to result.Error and leaves ResultObject unset;
                // the response is 200 in both cases.
                SachKontoInfos sachKonten = SachKonto.GetByMandant(mandNr, kanzlei, (int)globalOptions.BaseSystemContext.ConContext.Fibu, betriebNr, fbCon);
                if (sachKonten.Error != null)
                {
                    result.Error = sachKonten.Error;
                }
                else
                {
                    result.ResultObject = sachKonten.Result;
                }

                return Ok(result);
            }
        }



        /// <summary>
        /// Reads the query string for the Sachkonten paging grid and passes it to
        /// GetSachKontenPaging for the current user; the parsing follows GetPKwPaging.
        /// </summary>
        [HttpGet]
        [Route("GetSKwPaging")]
        public SachKontoInfoPaging GetSKwPaging()
        {
            int pageIndex = 0;
            int pageSize = 25;

            IEnumerable<KeyValuePair<string, string>> queryString = Request.GetQueryNameValuePairs();

            // A missing pageIndex or pageSize key makes First throw, and a non-numeric value makes
            // TryParse write 0.
            int.TryParse(queryString.First(f => f.Key == "pageIndex").Value, out pageIndex);
            int.TryParse(queryString.First(f => f.Key == "pageSize").Value, out pageSize);


            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            int mandNr = -1;
            int.TryParse(queryString.First(f => f.Key == "mandNr").Value, out mandNr);
            int kanzleiNr = -1;
            int.TryParse(queryString.First(f => f.Key == "kanzleiNr").Value, out kanzleiNr);
            int betriebNr = -1;
            int.TryParse(queryString.First(f => f.Key == "betriebNr").Value, out betriebNr);
            int fibu = (int)globalOptions.BaseSystemContext.ConContext.Fibu;
            // The filter key must be present, even if empty, or First throws.
            string filter = queryString.First(f => f.Key == "filter").Value.ToString();

            // The full set of pairs is copied so BuildSortingSQL can find the sort(COLUMN) keys
            // among them.
            NameValueCollection qs = new NameValueCollection();
            foreach (var item in queryString)
            {
                qs.Add(item.Key, item.Value);
            }

            return GetSachKontenPaging(mandNr, kanzleiNr, betriebNr, fibu, User.Identity.Name, filter, pageIndex, pageSize, qs);
        }

        /// <summary>
        /// Turns query keys such as sort(NR) into SortExpression entries. The part inside the
        /// parentheses is the column, and the key's value picks the direction.
        /// </summary>
        public static System.Collections.Generic.List<SortExpression> BuildSortExpressions(NameValueCollection queryString, string sortKey, bool isTable)
        {
            //Used to Parse the Querystring and return the SortExpressions
            System.Collections.Generic.List<SortExpression> SortBy = new System.Collections.Generic.List<SortExpression>();
            System.Collections.Generic.List<string> KeyTracker = new System.Collections.Generic.List<string>();

            foreach (String key in queryString.Keys)
            {
                // Only keys that start with sortKey and contain an opening parenthesis count as
                // sort keys; all other query parameters are ignored.
                if (!string.IsNullOrEmpty(key) && key.StartsWith(sortKey) && key.Contains("("))
                {
                    SortExpression se = new SortExpression();
                    // Everything from the first parenthesis on, with the parentheses removed,
                    // becomes the column: "sort(BESCHREIBUNG)" gives "BESCHREIBUNG".
                    se.Key = key.Substring(key.IndexOf("(")).Replace("(", "").Replace(")", "");
                    se.Logic = "AND";
                    // Any value starting with "asc" in any case sorts ascending; every other
                    // value, the empty string included, sorts descending.
                    se.Mode = queryString[key].ToLower().StartsWith("asc") ? SortMode.Ascending : SortMode.Descending;
                    SortBy.Add(se);
                    KeyTracker.Add(key);
                }
            }
            return SortBy;
        }

        /// <summary>
        /// Joins the parsed sort expressions into the column list of an ORDER BY clause, or returns
        /// an empty string when none is usable.
        /// </summary>
        public static string BuildSortingSQL(NameValueCollection queryString)
        {
            System.Collections.Generic.List<SortExpression> se = BuildSortExpressions(queryString, "sort", false);

            var sql = "";

            foreach (SortExpression item in se)
            {
                // Keys that contain anything besides letters, digits and underscore are skipped,
                // so only bare column names reach the SQL text.
                if (item.Key == null || !Regex.IsMatch(item.Key, "^[A-Za-z0-9_]+$"))
                {
                    continue;
                }
                // A comma is placed only between items, never before the first one.
                if (!string.IsNullOrEmpty(sql))
                {
                    sql += ",";
                }
                // For sort(NR)=asc and sort(BESCHREIBUNG)=desc this yields " NR asc, BESCHREIBUNG
                // desc", which the caller prefixes with " order by ".
                sql += " " + item.Key + " " + (item.Mode == SortMode.Ascending ? "asc" : "desc");
            }

            return sql;
        }

        /// <summary>
        /// Get list of accounts with a specific filter for paging with the option to sort 
        /// </summary>
        /// <param name="mandantNr">mandant ID</param>
        /// <param name="kanzleiNr">Kanzlei ID</param>
        /// <param name="betriebNr">company ID (FiBu)</param>
        /// <param name="fibu">FiBu type</param>
        /// <param name="kuerzel">user name</param>
        /// <param name="sFilter">search filter</param>
        /// <param name="pageIndex">current page index</param>
        /// <param name="pageSize">page size</param>
        /// <param name="queryCollection">query string holding the sort order</param>
        /// <returns>SachKontoInfoPaging object</returns>
        private SachKontoInfoPaging GetSachKontenPaging(int mandantNr, int kanzleiNr, int betriebNr, int fibu, string kuerzel, string sFilter = "", int pageIndex = 0, int pageSize = 0, NameValueCollection queryCollection = null)
        {
            // Follows the same steps as GetPersonenKontenPaging but reads NR and BESCHREIBUNG from
            // KONTEN, and an exception in the two queries is swallowed rather than reported.
            SachKontoInfoPaging returnModel = new SachKontoInfoPaging();

            UAWebCommon.Helpers.GlobalSettings globalOptions = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings();

            //wir behandeln hier das growingLoad
            //pageIndex entspricht dem growindIndex
            //deswegen rechnen wir dies so um, dass in diesem Filter somit wieder page-bücher verwendet werden können

            //such-grenzen
            int startIndex = pageIndex * pageSize;
            int endIndex = (pageIndex + 1) * pageSize;

            string orderBySQL = " order by NR";

            if (queryCollection != null)
            {
                string sortingSQL = BuildSortingSQL(queryCollection);
                if (!string.IsNullOrEmpty(sortingSQL))
                {
                    orderBySQL = " order by " + sortingSQL;
                }

            }

            try
            {
                using (OdbcConnection fbCon = new OdbcConnection(globalOptions.BaseSystemContext.ConContext.ConnStrUD))
                {
                    fbCon.Open();

                    MandantInfo mandant = Mandant.GetMandById2User(mandantNr, kanzleiNr, fibu, kuerzel, fbCon);
                    if (mandant == null)
                    {
                        // The two denial paths fill the model with an empty array and a zero
                        // total, as in the Lieferanten version.
                        returnModel.Error = new CManageError("Der Mandant existiert nicht oder die Zugrifsrechte sind unzureichend.");
                        returnModel.TotalRecordsCount = 0;
                        returnModel.SachKonten = new SachKontoInfo[0];
                    }
                    else if (mandant.Error != null)
                    {
                        returnModel.Error = new CManageError(mandant.Error.ErrorMsg);
                        returnModel.TotalRecordsCount = 0;
                        returnModel.SachKonten = new SachKontoInfo[0];
                    }
                    else
                    {
                        string sql = "";
                        string sqlN = "";

                        //filter
                        string filterStr = "";

                        //Suche in der Suchmaske wird verwendet
                        if (!string.IsNullOrEmpty(sFilter))
                        {
                            // Quotes in the search text are doubled, together with the whitespace
                            // around them, before it is placed in the LIKE literal.
                            sFilter = Regex.Replace(sFilter, @"(\s*[\']\s*)", "''");

                            string nrFilter = "";
                            int nr = 0;
                            bool resTryParse = int.TryParse(sFilter, out nr);
                            if (resTryParse)
                            {
                                nrFilter = string.Format(" or NR like('%{0}%')", sFilter);
                            }

                            // The text filter here matches the BESCHREIBUNG column, while a
                            // numeric filter also matches NR, as for the Lieferanten search.
                            filterStr = string.Format(" and ( BESCHREIBUNG like('%{0}%')  {1} )", sFilter, nrFilter);
                        }

                        if (globalOptions.BaseSystemContext.ConContext.DbType == DBType.Firebird)
                        {
                            // The column list must name NR and BESCHREIBUNG because the reader
                            // below takes both by name.
                            sql = string.Format(@"SELECT NR, BESCHREIBUNG
from KONTEN where MANDNR={0} and KANZLEI={1} and FIBU={2} and BETRIEBNR={3} {4}", mandantNr, kanzleiNr, fibu, betriebNr, filterStr);

                            sqlN = string.Format(@"
select * from(
select num_suchtab.*, ROW_NUMBER() OVER ( {3}) AS RowNum from
({0}) as num_suchtab 
) as res
where res.RowNum>{1} and res.RowNum<{2}
", sql, startIndex, endIndex + 1, orderBySQL);

                        }


                        try
                        {
                            List<SachKontoInfo> kontosForPaging = new List<SachKontoInfo>();

                            int totalRecordsCount = 0;

                            //total result count
                            using (OdbcCommand cmd2 = new OdbcCommand(string.Format(@"select count(*) as AGR_COUNT_ALL  from ({0}) as num_tab", sql), fbCon))
                            {
                                using (OdbcDataReader r = cmd2.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        totalRecordsCount = CDbFunctions.ConvertDBValueSafe<int>(r["AGR_COUNT_ALL"]);
                                    }
                                }
                            }

                            using (OdbcCommand cmd = new OdbcCommand(sqlN, fbCon))
                            {
                                using (OdbcDataReader r = cmd.ExecuteReader())
                                {
                                    while (r.Read())
                                    {
                                        long nNR = 0;
                                        if (long.TryParse(r["NR"].ToString(), out nNR))
                                        {
                                            // The BESCHREIBUNG column is mapped onto the
                                            // BEZEICHNUNG property of SachKontoInfo.
                                            SachKontoInfo p = new SachKontoInfo()
                                            {
                                                NR = nNR,
                                                BEZEICHNUNG = r["BESCHREIBUNG"].ToString()
                                            };

                                            kontosForPaging.Add(p);
                                        }
                                    }

                                }
                            }

                            // When either query throws, the empty catch below leaves SachKonten
                            // and TotalRecordsCount as the model was constructed, with no Error
                            // set.
                            returnModel.SachKonten = kontosForPaging.ToArray();
                            returnModel.TotalRecordsCount = totalRecordsCount;

                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only failures before the queries, in opening the connection or in the mandant
                // check, set Error here; the total and the array are left untouched.
                returnModel.Error = new CManageError(ex.ToString());
            }


            return returnModel;
        }

        /// <summary>
        /// One parsed sort instruction: Key holds the column name, Mode holds one of the SortMode
        /// strings, and Logic is always set to "AND" by BuildSortExpressions.
        /// </summary>
        public class SortExpression
        {
            public string Key { get; set; }
            public string Logic { get; set; }
            public string Mode { get; set; }
        }
        /// <summary>
        /// Holds the two mode strings; Mode is compared to them with string equality, so only the
        /// exact value "Ascending" produces asc in BuildSortingSQL.
        /// </summary>
        public class SortMode
        {
            public static string Ascending = "Ascending";
            public static string Descending = "Descending";
        }
    }
}
