using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using common_cs;
using UAManagement.Archiv;
using UAManagement.Helpers;

namespace UAWebArchivService
{
	/// <summary>
	/// tabelarische Darstellung seiten-basiert
	/// Basiert auf STT_TYPED_EXT
	/// </summary>
	public class SuchTabTypedPaging : SuchTabTypedExt
	{
		private int _iLimitFrom;
		private int _iLimitTo;
		private string _customPagingOrderSQL;
		private Dictionary<string, object> _igSummeriesResult = new Dictionary<string, object>();
		/// <summary>
		/// Aggregation results for igSummeries
		/// </summary>
		public Dictionary<string, object> SummeriesResult
		{
			get { return _igSummeriesResult; }
			set { _igSummeriesResult = value; }
		}

		public int TotalRowsCount { get; set; }

		/// <param name="resFields">Suchfelder, deren Rückgabewert benötigt wird (null -> Standardausgabe)</param>
		/// <param name="tDataFilter">Array mit 2-Tupeln (Suchfelder+Filterwerte)</param>
		/// <param name="sCustomFilter">eigener WHERE-Filter (optional)</param>
		/// <param name="iLimit">Limitierung der Ergebnisse</param>
		/// <param name="bSearchAllRevisionDocs">Wenn True werden auch ältere Dokumentenversonen durchsucht</param>
		/// <param name="userContext">Info über eingelogten User</param>
		/// <param name="igSummeries">igSummeries filter</param>
		/// <param name="limitFrom">Rows before the page for igLike limit (pageIndex * pageSize)</param>
		/// <param name="limitTo">Last row of the page for igLike limit (limitFrom + pageSize)</param>
		/// <param name="customPagingOrderSQL">custom order for paging</param>
		/// <param name="bFillDataRows">Wenn True werden die Datenzeilen geladen</param>
		/// <param name="bFillSummeryRows">Wenn True werden die Aggregationen berechnet</param>
		public SuchTabTypedPaging(
			FelderbeschrBase[] resFields,
			Tuple<FelderbeschrBase, string>[] tDataFilter,
			string sCustomFilter,
			int iLimit,
			bool bSearchAllRevisionDocs,
			STT_GLB_SETTINGS userContext,
			bool bSilentMode,
			int limitFrom,
			int limitTo,
			string customPagingOrderSQL,
			NameValueCollection igSummeries = null,
			bool bFillDataRows = true,
			bool bFillSummeryRows = true)
			: base(resFields, tDataFilter, sCustomFilter, iLimit, bSearchAllRevisionDocs, userContext, bSilentMode)
		{
			_iLimitFrom = limitFrom;
			_iLimitTo = limitTo;
			_customPagingOrderSQL = customPagingOrderSQL;

			//add total records count 
			using (var odbcconn = new System.Data.Odbc.OdbcConnection(userContext.ConnStrUD))
			{
				odbcconn.Open();
				// Die entsprechenden Kürzel und OrderNums werden besorgt, passend zum eingeloggten User
				using (var userKuerzelOrdernums = TempTableHandler.Create_TAB_V_KUERZEL_ORDNER_EXT(userContext.DbType, userContext.StrKuerzel, odbcconn))
				{
					if (bFillDataRows)
						base.BuildSQLQueryAndExecute(odbcconn, userKuerzelOrdernums);

					//build summaries query
					var summariesSrct = "";
					if (bFillSummeryRows && igSummeries != null)
					{
						foreach (var key in igSummeries.AllKeys)
						{
							var colKey = "";
							if (key.Contains("summaries("))
							{
								colKey = key.Substring(10, key.Length - 11);

								if (IsColumnExist(colKey))
								{
									var isDate = Columns[colKey].DataType == typeof(DateTime);

									foreach (var f in igSummeries[key].Split(','))
									{
										if (!Regex.IsMatch(f, "^[A-Za-z_]+$")) continue;

										if (!string.IsNullOrEmpty(summariesSrct)) summariesSrct += " , ";
										var fResKey = $"AGR_{f}_{colKey}";

										if (f == "count")
										{
											if (isDate)
												summariesSrct += $"count(CASE WHEN LEN({colKey}) > 0 AND  {colKey} <> '1900-01-01' THEN 1 END) as {fResKey}";
											else
												summariesSrct += $"count(CASE WHEN LEN({colKey}) > 0 THEN 1 END) as {fResKey}";
										}
										else
										{
											summariesSrct += $"{f}({colKey}) as {fResKey}";
										}

										SummeriesResult.Add(fResKey, 0);
									}
								}

							}
						}
					}

					if (!string.IsNullOrEmpty(summariesSrct))
						summariesSrct = " , " + summariesSrct;

					var innerJoinquery = base.BuildQuery(CustumDataFilter, Math.Min(Limit, 1000), SearchAllRevisionDocs, userKuerzelOrdernums, true, "");

					var num_max_query = new System.Data.Odbc.OdbcCommand($"select count(*) as AGR_COUNT_ALL {summariesSrct} from ({innerJoinquery}) as num_tab", odbcconn);
					using (var reader = num_max_query.ExecuteReader())
					{
						if (reader.Read())
						{
							TotalRowsCount = CDbFunctions.ConvertDBValueSafe<int>(reader["AGR_COUNT_ALL"]);

							foreach (var key in SummeriesResult.Keys.ToArray())
								SummeriesResult[key] = reader[key];
						}
					}
				}
			}
		}

		/// <summary>
		/// Ausführung erfolgt im Konstruktor dieser Klasse
		/// </summary>
		protected override void BuildSQLQueryAndExecute(System.Data.Odbc.OdbcConnection conn, common_cs.TempTableHandler TMP_V_KUERZEL_ORDNER_EXT)
		{
		}


		#region - Query bauen -
		/// <summary>
		/// Query bauen
		/// </summary>
		/// <param name="sCustumDataFilter"></param>
		/// <param name="iLimit"></param>
		/// <param name="bSearchAllRevisionDocs"></param>
		/// <param name="TMP_V_KUERZEL_ORDNER_EXT">Temporäre Daten</param>
		/// <returns>SQL-Query</returns>
		protected override string BuildQuery(string sCustumDataFilter, int iLimit, bool bSearchAllRevisionDocs, common_cs.TempTableHandler TMP_V_KUERZEL_ORDNER_EXT, bool bUseStdSort = true, string sCustomOrder = "")
		{
			var bStdOrderBy = false;
			var customOrderSQL = _customPagingOrderSQL;
			if (String.IsNullOrEmpty(_customPagingOrderSQL))
			{
				customOrderSQL = "order by A_DATUM desc, A_ZEIT desc";
				bStdOrderBy = true;
			}

			var innerJoinquery = base.BuildQuery(sCustumDataFilter, Math.Min(iLimit, _iLimitTo), bSearchAllRevisionDocs, TMP_V_KUERZEL_ORDNER_EXT, bStdOrderBy, customOrderSQL);

			var query = $@"
select * from(
select num_suchtab.*, ROW_NUMBER() OVER ( {customOrderSQL}) AS RowNum from
({innerJoinquery}) as num_suchtab 
) as res
where res.RowNum>{_iLimitFrom} and res.RowNum<={_iLimitTo} order by RowNum asc
";
			return query;
		}

		#endregion
	}
}
