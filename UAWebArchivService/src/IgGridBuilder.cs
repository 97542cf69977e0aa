/*
 * Turns grid query-string parameters into data operations: paging and counting a sequence,
 * ordering an IQueryable by property paths through lambdas built with reflection, and building SQL
 * ORDER BY and WHERE fragments as strings. BuildSortExpressions parses keys of the form
 * sort(Column) once, and both ApplySorting (which calls ApplyOrder per key) and BuildSortingSQL
 * use its result. GetFilterExpressions parses keys of the form filter(Column) into
 * FilterExpression items, which ApplyFilterExpr renders per column and joins. Column names are
 * placed into SQL text only after matching the letters, digits, underscore and dot pattern in
 * IsSafeColumnName.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UAWebArchivService
{
	public class FilterExpression
	{
		/// <summary>
		/// Condition name as written in the query string, e.g. "startsWith"; ApplyFilterExpr
		/// lower-cases it before matching.
		/// </summary>
		public string Condition { get; internal set; }

		/// <summary>
		/// Text inside the condition's parentheses; for on, noton, after and before it must parse
		/// as a number of milliseconds.
		/// </summary>
		public string Expr { get; internal set; }

		/// <summary>
		/// Column name taken from the filter(...) key.
		/// </summary>
		public string Key { get; internal set; }

		/// <summary>
		/// "AND" or "OR", shared by every condition of one column key.
		/// </summary>
		public string Logic { get; internal set; }
	}

	public class SortMode
	{
		public static string Ascending = "Ascending";

		/// <summary>
		/// Any query value not starting with "asc" (case-insensitive) maps to this mode.
		/// </summary>
		public static string Descending = "Descending";
	}

	public class SortExpression
	{
		public string Key { get; set; }

		public string Logic { get; set; }

		public string Mode { get; set; }
	}

	public static class IgGridResponseHelper
	{
		/// <summary>
		/// Applies Skip/Take only when both pageSize and pageIndex parse as integers; a missing,
		/// unparsable or negative value returns every record. Example: pageSize=25 and pageIndex=2
		/// skip 50 and take 25. The summaries object is always returned empty.
		/// </summary>
		public static object ProcessGridData(IEnumerable dataOrigSrc, NameValueCollection queryString)
		{
			IQueryable records = Queryable.AsQueryable(dataOrigSrc);
			// Counted before paging, so the total reflects the unpaged data.
			int totalRecordsCount = DynamicQueryable.Count(records);
			object summaries = new ExpandoObject();
			int pageSize = 0;
			if (!int.TryParse(queryString["pageSize"], out pageSize))
			{
				pageSize = -1;
			}
			int pageIndex = 0;
			if (!int.TryParse(queryString["pageIndex"], out pageIndex))
			{
				pageIndex = -1;
			}
			if (pageSize > -1 && pageIndex > -1)
			{
				records = DynamicQueryable.Take(DynamicQueryable.Skip(records, pageIndex * pageSize), pageSize);
			}
			return new { totalRecordsCount = totalRecordsCount, records = records, summaries = summaries };
		}

		/// <summary>
		/// Collects every key beginning with sortKey (case-sensitive); the column is the text from
		/// the first "(" on with all parentheses removed, so "sort(Name)" gives "Name". A matching
		/// key needs a "(" for Substring to succeed.
		/// </summary>
		public static List<SortExpression> BuildSortExpressions(NameValueCollection queryString, string sortKey, bool isTable)
		{
			List<SortExpression> sortExpressions = new List<SortExpression>();
			// Key order here becomes sort priority in ApplySorting and BuildSortingSQL.
			foreach (string key in queryString.Keys)
			{
				if (string.IsNullOrEmpty(key) || !key.StartsWith(sortKey))
				{
					continue;
				}
				SortExpression sortExpression = new SortExpression()
				{
					Key = key.Substring(key.IndexOf("(")).Replace("(", "").Replace(")", ""),
					Logic = "AND",
					Mode = (queryString[key].ToLower().StartsWith("asc") ? SortMode.Ascending : SortMode.Descending)
				};
				sortExpressions.Add(sortExpression);
			}
			return sortExpressions;
		}

		/// <summary>
		/// Applies the sort keys in query-string order; the first becomes the primary ordering and
		/// each later one only breaks ties of the earlier keys.
		/// </summary>
		public static IQueryable ApplySorting(NameValueCollection queryString, IQueryable data)
		{
			List<SortExpression> sortExpressions = IgGridResponseHelper.BuildSortExpressions(queryString, "sort", false);
			string ascendingMethod = "OrderBy";
			string descendingMethod = "OrderByDescending";
			foreach (SortExpression sortExpression in sortExpressions)
			{
				data = IgGridResponseHelper.ApplyOrder(data, sortExpression.Key, (sortExpression.Mode == SortMode.Ascending ? ascendingMethod : descendingMethod));
				// After the first key, ThenBy keeps earlier keys as primary; another OrderBy would
				// discard them.
				ascendingMethod = "ThenBy";
				descendingMethod = "ThenByDescending";
			}
			return data;
		}

		/// <summary>
		/// Builds a comma-separated ORDER BY list without the ORDER BY keyword and drops keys whose
		/// column fails IsSafeColumnName. Example: sort(Name)=asc and sort(Date)=desc give " Name
		/// asc, Date desc". With no valid keys the result is "".
		/// </summary>
		public static string BuildSortingSQL(NameValueCollection queryString)
		{
			List<SortExpression> sortExpressions = IgGridResponseHelper.BuildSortExpressions(queryString, "sort", false);
			string sortingSql = "";
			foreach (SortExpression sortExpression in sortExpressions)
			{
				if (!IsSafeColumnName(sortExpression.Key))
				{
					continue;
				}
				// Adds a comma only between entries, so the first entry has none.
				if (!string.IsNullOrEmpty(sortingSql))
				{
					sortingSql = string.Concat(sortingSql, ",");
				}
				sortingSql = string.Concat(sortingSql, " ", sortExpression.Key, " ", (sortExpression.Mode == SortMode.Ascending ? "asc" : "desc"));
			}
			return sortingSql;
		}

		/// <summary>
		/// Builds x =&gt; x.P1.P2 from a dotted path and invokes the matching Queryable method
		/// through reflection, because the key type is known only at run time. Each segment must
		/// name a public property (case-sensitive) of the previous segment's type; otherwise
		/// GetProperty returns null and Expression.Property throws.
		/// </summary>
		public static IQueryable ApplyOrder(IQueryable source, string property, string methodName)
		{
			string[] propertyNames = property.Split(new char[] { '.' });
			Type elementType = source.ElementType;
			ParameterExpression parameterExpression = Expression.Parameter(elementType, "x");
			Expression expression = parameterExpression;
			foreach (string propertyName in propertyNames)
			{
				PropertyInfo propertyInfo = elementType.GetProperty(propertyName);
				expression = Expression.Property(expression, propertyInfo);
				// Moves to the segment's type, so the next name is looked up on it and the last
				// type becomes the lambda's result type.
				elementType = propertyInfo.PropertyType;
			}
			LambdaExpression lambdaExpression = Expression.Lambda(typeof(Func<,>).MakeGenericType(new Type[] { source.ElementType, elementType }), expression, new ParameterExpression[] { parameterExpression });
			// Picks the overload with two generic arguments and two parameters (source,
			// keySelector), which excludes the IComparer overload; Single throws unless exactly
			// one matches.
			return (IQueryable)Enumerable.Single<MethodInfo>(typeof(Queryable).GetMethods(), (MethodInfo method) => {
				if (method.Name != methodName || !method.IsGenericMethodDefinition || method.GetGenericArguments().Length != 2)
				{
					return false;
				}
				return method.GetParameters().Length == 2;
			}).MakeGenericMethod(new Type[] { source.ElementType, elementType }).Invoke(null, new object[] { source, lambdaExpression });
		}

		/// <summary>
		/// Renders every filter(...) key into SQL. Conditions of one column are joined with that
		/// column's AND/OR and wrapped in parentheses, and column groups are joined with AND.
		/// Example: filter(Name)=startsWith(ab) OR endsWith(z) yields "(Name like 'ab%' OR Name
		/// like '%z')". The result has no WHERE keyword and is "" when no condition applies.
		/// </summary>
		public static string ApplyFilterExpr(NameValueCollection queryString, string[] textFieldNames, string[] dateFieldsNames)
		{
			string whereClause = "";
			foreach (string key in queryString.Keys)
			{
				List<FilterExpression> filterExpressions = GetFilterExpressions(key, queryString[key]);
				int count = 0;
				StringBuilder columnFilter = new StringBuilder();
				for (int i = 0; i < filterExpressions.Count; i++)
				{
					// Puts the separator before every condition except the first.
					if (count != 0 && count <= filterExpressions.Count - 1)
					{
						columnFilter.Append((filterExpressions[i].Logic.ToLower() == "AND".ToLower() ? " AND " : " OR "));
					}
					count++;
					string condition = filterExpressions[i].Condition;
					string expr = filterExpressions[i].Expr;
					string columnName = filterExpressions[i].Key;
					DateTime date = DateTime.Now;
					bool isNumeric = false;
					// For columns in dateFieldsNames (case-insensitive), and for conditions other
					// than the millisecond-based ones, typed d.m.yyyy text is rewritten into
					// year-month-day order so it can be compared as a string.
					if (Array.Exists<string>(dateFieldsNames, (string v) => {
						return v.ToUpper() == columnName.ToUpper();
					}) && !string.IsNullOrEmpty(expr) && Array.IndexOf(new[] { "on", "noton", "after", "before" }, condition.ToLower()) < 0)
					{
						try
						{
							string[] dateParts = expr.Split(new char[] { '.' });
							StringBuilder paddedDate = new StringBuilder("__.__.____");
							int[] partPositions = new int[] { 0, 3, 6 };
							for (int j = 0; j < dateParts.Length; j++)
							{
								string part = dateParts[j];
								// Zero-pads a one-digit part only when another part follows, so
								// the last part is never padded.
								if (dateParts[j].Length == 1 && dateParts.Length > j + 1)
								{
									part = string.Concat("0", part);
								}
								StringBuilder partChars = new StringBuilder(part);
								for (int k = 0; k < partChars.Length; k++)
								{
									// Writes the characters into fixed slots of "__.__.____" at
									// offsets 0, 3 and 6. Unfilled slots keep '_', which SQL LIKE
									// treats as a one-character wildcard. Example: "5.3" becomes
									// "05.3_.____" and then "____-3_-05".
									paddedDate[partPositions[j] + k] = partChars[k];
								}
							}
							dateParts = paddedDate.ToString().Split(new char[] { '.' });
							// Reversing day, month and year gives year-month-day order joined by
							// '-'.
							expr = string.Join("-", Enumerable.Reverse<string>(dateParts));
						}
						catch
						{
							// Writing past the end of the buffer (a fourth part, or a last part
							// running beyond the final slot) throws; the exception is caught and
							// the value becomes empty.
							expr = "";
						}
					}
					if (expr != null)
					{
						// Doubling single quotes keeps the value inside the SQL string literal it
						// is placed in.
						expr = expr.Replace("'", "''");
					}
					// Conditions are matched lower-cased; a condition not listed here appends
					// nothing.
					switch (condition.ToLower())
					{
						case "startswith":
						{
							columnFilter.Append(string.Concat(columnName, " like '", expr, "%'"));
							break;
						}
						case "contains":
						{
							columnFilter.Append(string.Concat(columnName, " like '%", expr, "%'"));
							break;
						}
						case "doesnotcontain":
						{
							columnFilter.Append(string.Concat(columnName, " not like '%", expr, "%'"));
							break;
						}
						case "doesnotequal":
						{
							if (!isNumeric)
							{
								columnFilter.Append(string.Concat(columnName, " <> '", expr, "'"));
							}
							else
							{
								columnFilter.Append(string.Concat(columnName, " <> ", ToSqlNumber(expr)));
							}
							break;
						}
						case "empty":
						{
							if (!isNumeric)
							{
								columnFilter.Append(string.Concat(columnName, " = ''"));
							}
							else
							{
								columnFilter.Append(string.Concat(columnName, " = 0"));
							}
							break;
						}
						case "endswith":
						{
							columnFilter.Append(string.Concat(columnName, " like '%", expr, "'"));
							break;
						}
						case "equals":
						{
							if (!isNumeric)
							{
								columnFilter.Append(string.Concat(columnName, " = '", expr, "'"));
							}
							else
							{
								columnFilter.Append(string.Concat(columnName, " = ", ToSqlNumber(expr)));
							}
							break;
						}
						// The ordering comparisons pass the value through ToSqlNumber, so numbers
						// stay bare and other text is quoted.
						case "greaterthan":
						{
							columnFilter.Append(string.Concat(columnName, " > ", ToSqlNumber(expr)));
							break;
						}
						case "greaterthanorequalto":
						{
							columnFilter.Append(string.Concat(columnName, " >= ", ToSqlNumber(expr)));
							break;
						}
						case "lessthan":
						{
							columnFilter.Append(string.Concat(columnName, " < ", ToSqlNumber(expr)));
							break;
						}
						case "lessthanorequalto":
						{
							columnFilter.Append(string.Concat(columnName, " <= ", ToSqlNumber(expr)));
							break;
						}
						case "notempty":
						{
							if (!isNumeric)
							{
								columnFilter.Append(string.Concat(columnName, " <> ''"));
							}
							else
							{
								columnFilter.Append(string.Concat(columnName, " > 0"));
							}
							break;
						}
						case "notnull":
						{
							columnFilter.Append(string.Concat(columnName, " is not null"));
							break;
						}
						case "null":
						{
							columnFilter.Append(string.Concat(columnName, " is null"));
							break;
						}
						case "on":
						{
							// Reads the argument as milliseconds added to the fixed UTC base
							// written here and compares only the calendar day. double.Parse throws
							// on non-numeric text.
							DateTime dateTime = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime = dateTime.AddMilliseconds(double.Parse(expr));
							date = dateTime.ToUniversalTime();
							columnFilter.Append(string.Concat(columnName, " = '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "noton":
						{
							DateTime dateTime = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime = dateTime.AddMilliseconds(double.Parse(expr));
							date = dateTime.ToUniversalTime();
							columnFilter.Append(string.Concat(columnName, " <> '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "after":
						{
							DateTime dateTime = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime = dateTime.AddMilliseconds(double.Parse(expr));
							date = dateTime.ToUniversalTime();
							columnFilter.Append(string.Concat(columnName, " > '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "before":
						{
							DateTime dateTime = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime = dateTime.AddMilliseconds(double.Parse(expr));
							date = dateTime.ToUniversalTime();
							columnFilter.Append(string.Concat(columnName, " < '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						// Relative conditions use the server's local DateTime.Now and compare
						// against yyyy-MM-dd strings.
						case "today":
						{
							date = DateTime.Now;
							columnFilter.Append(string.Concat(columnName, " = '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "yesterday":
						{
							date = DateTime.Now;
							date = date.AddDays(-1);
							columnFilter.Append(string.Concat(columnName, " = '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						// Month ranges are half-open, from the first of the month inclusive to the
						// first of the following month exclusive. AddMonths carries across year
						// ends, so in December the upper bound is January 1 of the next year.
						case "thismonth":
						{
							date = DateTime.Now;
							int year = date.Year;
							date = DateTime.Now;
							date = new DateTime(year, date.Month, 1);
							columnFilter.Append(string.Concat(columnName, " >= '", date.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", date.AddMonths(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "lastmonth":
						{
							date = DateTime.Now;
							int year = date.Year;
							date = DateTime.Now;
							date = new DateTime(year, date.Month, 1);
							DateTime previousMonth = date.AddMonths(-1);
							columnFilter.Append(string.Concat(columnName, " >= '", previousMonth.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "nextmonth":
						{
							date = DateTime.Now;
							int year = date.Year;
							date = DateTime.Now;
							date = new DateTime(year, date.Month, 1);
							DateTime nextMonth = date.AddMonths(1);
							columnFilter.Append(string.Concat(columnName, " >= '", nextMonth.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", nextMonth.AddMonths(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						// Year ranges take the same half-open form, from January 1 of one year to
						// January 1 of the next.
						case "thisyear":
						{
							date = DateTime.Now;
							DateTime yearStart = new DateTime(date.Year, 1, 1);
							columnFilter.Append(string.Concat(columnName, " >= '", yearStart.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", yearStart.AddYears(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "lastyear":
						{
							date = DateTime.Now;
							date = new DateTime(date.Year, 1, 1);
							DateTime previousYear = date.AddYears(-1);
							columnFilter.Append(string.Concat(columnName, " >= '", previousYear.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", date.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "nextyear":
						{
							date = DateTime.Now;
							date = new DateTime(date.Year, 1, 1);
							DateTime nextYear = date.AddYears(1);
							columnFilter.Append(string.Concat(columnName, " >= '", nextYear.ToString("yyyy-MM-dd"), "' AND ", columnName, " < '", nextYear.AddYears(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
					}
				}
				// A key that produced no conditions adds nothing, so unrelated query keys leave
				// the clause unchanged.
				if (columnFilter.Length > 0)
				{
					if (!string.IsNullOrEmpty(whereClause))
					{
						whereClause = string.Concat(whereClause, " AND ");
					}
					whereClause = string.Concat(whereClause, string.Format("({0})", columnFilter));
				}
			}
			return whereClause;
		}

		/// <summary>
		/// Parses one query pair, such as key filter(Name) with value "startsWith(ab) OR
		/// endsWith(z)", into one FilterExpression per condition. Keys that do not start with
		/// "filter", or whose column fails IsSafeColumnName, return an empty list.
		/// </summary>
		public static List<FilterExpression> GetFilterExpressions(string key, string value)
		{
			List<FilterExpression> filterExpressions = new List<FilterExpression>();
			if (!string.IsNullOrEmpty(key) && key.StartsWith("filter"))
			{
				string columnName = key.Substring(key.IndexOf("(")).Replace("(", "").Replace(")", "");
				if (!IsSafeColumnName(columnName))
				{
					return filterExpressions;
				}
				string logic = "AND";
				// Takes the logic from the first "cond(...) AND|OR cond(...)" match in the value
				// and applies it to every condition of this key; with a single condition it stays
				// AND.
				Regex logicRegex = new Regex(".+?\\(.+?\\) (?<logic>OR|AND) .+?\\(.+?\\)", RegexOptions.IgnoreCase);
				MatchCollection logicMatches = logicRegex.Matches(value);
				if (logicMatches.Count > 0)
				{
					logic = logicMatches[0].Groups["logic"].Value;
				}
				// Each condition is a run of letters followed by the shortest parenthesised text,
				// so an argument containing ")" is cut at that character.
				Regex conditionRegex = new Regex("[a-z]+\\(.*?\\)", RegexOptions.IgnoreCase);
				MatchCollection conditionMatches = conditionRegex.Matches(value);
				string[] conditions = new string[conditionMatches.Count];
				int i = 0;
				foreach (Match match in conditionMatches)
				{
					conditions[i] = match.Value;
					i++;
				}
				for (i = 0; i < conditions.Length; i++)
				{
					FilterExpression filterExpression = new FilterExpression()
					{
						Logic = logic,
						Key = columnName,
						Condition = conditions[i].Substring(0, conditions[i].IndexOf("("))
					};
					// Drops text conditions with empty parentheses, such as "contains()", so an
					// empty input adds no clause. The check is case-sensitive, and argument-free
					// conditions such as "today()" are kept.
					if (!conditions[i].StartsWith("contains()") && !conditions[i].StartsWith("equals()") && !conditions[i].StartsWith("startsWith()") && !conditions[i].StartsWith("endsWith()") && !conditions[i].StartsWith("doesNotContain()") && !conditions[i].StartsWith("doesNotEqual()") || (filterExpression.Condition == "null" || filterExpression.Condition == "notNull" || filterExpression.Condition == "empty" || filterExpression.Condition == "notEmpty" || filterExpression.Condition == "today" || filterExpression.Condition == "yesterday" || filterExpression.Condition == "thisMonth" || filterExpression.Condition == "nextMonth" || filterExpression.Condition == "lastMonth" || filterExpression.Condition == "thisYear" || filterExpression.Condition == "nextYear" || filterExpression.Condition == "lastYear"))
					{
						// Removes every parenthesis and leaves the argument text, e.g.
						// "startsWith(ab)" gives "ab".
						filterExpression.Expr = conditions[i].Substring(conditions[i].IndexOf("(")).Replace("(", "").Replace(")", "");
						filterExpressions.Add(filterExpression);
					}
				}
			}
			return filterExpressions;
		}

		private static bool IsSafeColumnName(string name)
		{
			// Accepts only letters, digits, underscore and dot, so dotted names such as "t.Col"
			// pass while spaces, quotes and brackets are rejected.
			return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z0-9_.]+$");
		}

		/// <summary>
		/// Returns the value unchanged if it parses as a float in the invariant culture, otherwise
		/// wraps it in single quotes; e.g. "12.5" stays 12.5 and "1,5" becomes '1,5'.
		/// </summary>
		private static string ToSqlNumber(string value)
		{
			double number;
			if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return value;
			}
			return string.Concat("'", value, "'");
		}
	}
}
