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
		public string Condition { get; internal set; }

		public string Expr { get; internal set; }

		public string Key { get; internal set; }

		public string Logic { get; internal set; }
	}

	public class SortMode
	{
		public static string Ascending = "Ascending";

		public static string Descending = "Descending";

		public SortMode()
		{
		}
	}

	public class SortExpression
	{
		public string Key { get; set; }

		public string Logic { get; set; }

		public string Mode { get; set; }
	}

	public static class IgGridResponseHelper
	{
		public static object ProcessGridData(IEnumerable dataOrigSrc, NameValueCollection queryString)
		{
			IQueryable queryables = Queryable.AsQueryable(dataOrigSrc);
			int totalRecordsCount = DynamicQueryable.Count(queryables);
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
				queryables = DynamicQueryable.Take(DynamicQueryable.Skip(queryables, pageIndex * pageSize), pageSize);
			}
			return new { totalRecordsCount = totalRecordsCount, records = queryables, summaries = summaries };
		}

		public static List<SortExpression> BuildSortExpressions(NameValueCollection queryString, string sortKey, bool isTable)
		{
			List<SortExpression> sortExpressions = new List<SortExpression>();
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

		public static IQueryable ApplySorting(NameValueCollection queryString, IQueryable data)
		{
			List<SortExpression> sortExpressions = IgGridResponseHelper.BuildSortExpressions(queryString, "sort", false);
			string ascendingMethod = "OrderBy";
			string descendingMethod = "OrderByDescending";
			foreach (SortExpression sortExpression in sortExpressions)
			{
				data = IgGridResponseHelper.ApplyOrder(data, sortExpression.Key, (sortExpression.Mode == SortMode.Ascending ? ascendingMethod : descendingMethod));
				ascendingMethod = "ThenBy";
				descendingMethod = "ThenByDescending";
			}
			return data;
		}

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
				if (!string.IsNullOrEmpty(sortingSql))
				{
					sortingSql = string.Concat(sortingSql, ",");
				}
				sortingSql = string.Concat(sortingSql, " ", sortExpression.Key, " ", (sortExpression.Mode == SortMode.Ascending ? "asc" : "desc"));
			}
			return sortingSql;
		}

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
				elementType = propertyInfo.PropertyType;
			}
			LambdaExpression lambdaExpression = Expression.Lambda(typeof(Func<,>).MakeGenericType(new Type[] { source.ElementType, elementType }), expression, new ParameterExpression[] { parameterExpression });
			return (IQueryable)Enumerable.Single<MethodInfo>(typeof(Queryable).GetMethods(), (MethodInfo method) => {
				if (method.Name != methodName || !method.IsGenericMethodDefinition || method.GetGenericArguments().Length != 2)
				{
					return false;
				}
				return method.GetParameters().Length == 2;
			}).MakeGenericMethod(new Type[] { source.ElementType, elementType }).Invoke(null, new object[] { source, lambdaExpression });
		}

		public static string ApplyFilterExpr(NameValueCollection queryString, string[] numericFieldNames, string[] dateFieldsNames)
		{
			List<FilterExpression> filterExpressions = new List<FilterExpression>();
			string empty = "";
			foreach (string key in queryString.Keys)
			{
				List<FilterExpression> filterExpressions1 = GetFilterExpressions(key, queryString[key]);
				int count = 0;
				StringBuilder stringBuilder = new StringBuilder();
				for (int i = 0; i < filterExpressions1.Count; i++)
				{
					if (count != 0 && count <= filterExpressions1.Count - 1)
					{
						stringBuilder.Append((filterExpressions1[i].Logic.ToLower() == "AND".ToLower() ? " AND " : " OR "));
					}
					count++;
					string condition = filterExpressions1[i].Condition;
					string expr = filterExpressions1[i].Expr;
					string str = filterExpressions1[i].Key;
					DateTime now = DateTime.Now;
					bool flag = false;
					if (Array.Exists<string>(dateFieldsNames, (string v) => {
						return v.ToUpper() == str.ToUpper();
					}) && !string.IsNullOrEmpty(expr) && Array.IndexOf(new[] { "on", "noton", "after", "before" }, condition.ToLower()) < 0)
					{
						try
						{
							string[] strArrays = expr.Split(new char[] { '.' });
							StringBuilder stringBuilder1 = new StringBuilder("__.__.____");
							int[] numArray = new int[] { 0, 3, 6 };
							for (int j = 0; j < (int)strArrays.Length; j++)
							{
								string str1 = strArrays[j];
								if (strArrays[j].Length == 1 && (int)strArrays.Length > j + 1)
								{
									str1 = string.Concat("0", str1);
								}
								StringBuilder stringBuilder2 = new StringBuilder(str1);
								for (int k = 0; k < stringBuilder2.Length; k++)
								{
									stringBuilder1[numArray[j] + k] = stringBuilder2[k];
								}
							}
							strArrays = stringBuilder1.ToString().Split(new char[] { '.' });
							expr = string.Join("-", Enumerable.Reverse<string>(strArrays));
						}
						catch
						{
							expr = "";
						}
					}
					if (expr != null)
					{
						expr = expr.Replace("'", "''");
					}
					switch (condition.ToLower())
					{
						case "startswith":
						{
							stringBuilder.Append(string.Concat(str, " like '", expr, "%'"));
							break;
						}
						case "contains":
						{
							stringBuilder.Append(string.Concat(str, " like '%", expr, "%'"));
							break;
						}
						case "doesnotcontain":
						{
							stringBuilder.Append(string.Concat(str, " not like '%", expr, "%'"));
							break;
						}
						case "doesnotequal":
						{
							if (!flag)
							{
								stringBuilder.Append(string.Concat(str, " <> '", expr, "'"));
							}
							else
							{
								stringBuilder.Append(string.Concat(str, " <> ", ToSqlNumber(expr)));
							}
							break;
						}
						case "empty":
						{
							if (!flag)
							{
								stringBuilder.Append(string.Concat(str, " = ''"));
							}
							else
							{
								stringBuilder.Append(string.Concat(str, " = 0"));
							}
							break;
						}
						case "endswith":
						{
							stringBuilder.Append(string.Concat(str, " like '%", expr, "'"));
							break;
						}
						case "equals":
						{
							if (!flag)
							{
								stringBuilder.Append(string.Concat(str, " = '", expr, "'"));
							}
							else
							{
								stringBuilder.Append(string.Concat(str, " = ", ToSqlNumber(expr)));
							}
							break;
						}
						case "greaterthan":
						{
							stringBuilder.Append(string.Concat(str, " > ", ToSqlNumber(expr)));
							break;
						}
						case "greaterthanorequalto":
						{
							stringBuilder.Append(string.Concat(str, " >= ", ToSqlNumber(expr)));
							break;
						}
						case "lessthan":
						{
							stringBuilder.Append(string.Concat(str, " < ", ToSqlNumber(expr)));
							break;
						}
						case "lessthanorequalto":
						{
							stringBuilder.Append(string.Concat(str, " <= ", ToSqlNumber(expr)));
							break;
						}
						case "notempty":
						{
							if (!flag)
							{
								stringBuilder.Append(string.Concat(str, " <> ''"));
							}
							else
							{
								stringBuilder.Append(string.Concat(str, " > 0"));
							}
							break;
						}
						case "notnull":
						{
							stringBuilder.Append(string.Concat(str, " is not null"));
							break;
						}
						case "null":
						{
							stringBuilder.Append(string.Concat(str, " is null"));
							break;
						}
						case "on":
						{
							DateTime dateTime = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime = dateTime.AddMilliseconds(double.Parse(expr));
							now = dateTime.ToUniversalTime();
							stringBuilder.Append(string.Concat(str, " = '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "noton":
						{
							DateTime dateTime1 = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime1 = dateTime1.AddMilliseconds(double.Parse(expr));
							now = dateTime1.ToUniversalTime();
							stringBuilder.Append(string.Concat(str, " <> '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "after":
						{
							DateTime dateTime2 = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime2 = dateTime2.AddMilliseconds(double.Parse(expr));
							now = dateTime2.ToUniversalTime();
							stringBuilder.Append(string.Concat(str, " > '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "before":
						{
							DateTime dateTime3 = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
							dateTime3 = dateTime3.AddMilliseconds(double.Parse(expr));
							now = dateTime3.ToUniversalTime();
							stringBuilder.Append(string.Concat(str, " < '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "today":
						{
							StringBuilder stringBuilder3 = stringBuilder;
							string str2 = str;
							string str3 = " = '";
							now = DateTime.Now;
							stringBuilder3.Append(string.Concat(str2, str3, now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "yesterday":
						{
							now = DateTime.Now;
							now = now.AddDays(-1);
							StringBuilder stringBuilder4 = stringBuilder;
							string str4 = str;
							string str5 = " = '";
							stringBuilder4.Append(string.Concat(str4, str5, now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "thismonth":
						{
							now = DateTime.Now;
							int year = now.Year;
							now = DateTime.Now;
							now = new DateTime(year, now.Month, 1);
							stringBuilder.Append(string.Concat(str, " >= '", now.ToString("yyyy-MM-dd"), "' AND ", str, " < '", now.AddMonths(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "lastmonth":
						{
							now = DateTime.Now;
							int year1 = now.Year;
							now = DateTime.Now;
							now = new DateTime(year1, now.Month, 1);
							DateTime dateTime4 = now.AddMonths(-1);
							stringBuilder.Append(string.Concat(str, " >= '", dateTime4.ToString("yyyy-MM-dd"), "' AND ", str, " < '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "nextmonth":
						{
							now = DateTime.Now;
							int year2 = now.Year;
							now = DateTime.Now;
							now = new DateTime(year2, now.Month, 1);
							DateTime dateTime5 = now.AddMonths(1);
							stringBuilder.Append(string.Concat(str, " >= '", dateTime5.ToString("yyyy-MM-dd"), "' AND ", str, " < '", dateTime5.AddMonths(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "thisyear":
						{
							now = DateTime.Now;
							DateTime dateTime6 = new DateTime(now.Year, 1, 1);
							stringBuilder.Append(string.Concat(str, " >= '", dateTime6.ToString("yyyy-MM-dd"), "' AND ", str, " < '", dateTime6.AddYears(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "lastyear":
						{
							now = DateTime.Now;
							now = new DateTime(now.Year, 1, 1);
							DateTime dateTime7 = now.AddYears(-1);
							stringBuilder.Append(string.Concat(str, " >= '", dateTime7.ToString("yyyy-MM-dd"), "' AND ", str, " < '", now.ToString("yyyy-MM-dd"), "'"));
							break;
						}
						case "nextyear":
						{
							now = DateTime.Now;
							now = new DateTime(now.Year, 1, 1);
							DateTime dateTime8 = now.AddYears(1);
							stringBuilder.Append(string.Concat(str, " >= '", dateTime8.ToString("yyyy-MM-dd"), "' AND ", str, " < '", dateTime8.AddYears(1).ToString("yyyy-MM-dd"), "'"));
							break;
						}
					}
				}
				if (stringBuilder.Length > 0)
				{
					if (!string.IsNullOrEmpty(empty))
					{
						empty = string.Concat(empty, " AND ");
					}
					empty = string.Concat(empty, string.Format("({0})", stringBuilder));
				}
			}
			return empty;
		}

		public static List<FilterExpression> GetFilterExpressions(string key, string value)
		{
			List<FilterExpression> filterExpressions = new List<FilterExpression>();
			if (!string.IsNullOrEmpty(key) && key.StartsWith("filter"))
			{
				string str = key.Substring(key.IndexOf("(")).Replace("(", "").Replace(")", "");
				if (!IsSafeColumnName(str))
				{
					return filterExpressions;
				}
				string str1 = "AND";
				Regex regex = new Regex(".+?\\(.+?\\) (?<logic>OR|AND) .+?\\(.+?\\)", RegexOptions.IgnoreCase);
				MatchCollection matches = regex.Matches(value);
				if (matches.Count > 0)
				{
					str1 = matches[0].Groups["logic"].Value;
				}
				Regex regex1 = new Regex("[a-z]+\\(.*?\\)", RegexOptions.IgnoreCase);
				MatchCollection matchCollections = regex1.Matches(value);
				string[] strArrays = new string[matchCollections.Count];
				int num = 0;
				foreach (Match match in matchCollections)
				{
					strArrays[num] = match.Value;
					num++;
				}
				for (num = 0; num < (int)strArrays.Length; num++)
				{
					FilterExpression filterExpression = new FilterExpression()
					{
						Logic = str1,
						Key = str,
						Condition = strArrays[num].Substring(0, strArrays[num].IndexOf("("))
					};
					if (!strArrays[num].StartsWith("contains()") && !strArrays[num].StartsWith("equals()") && !strArrays[num].StartsWith("startsWith()") && !strArrays[num].StartsWith("endsWith()") && !strArrays[num].StartsWith("doesNotContain()") && !strArrays[num].StartsWith("doesNotEqual()") || (filterExpression.Condition == "null" || filterExpression.Condition == "notNull" || filterExpression.Condition == "empty" || filterExpression.Condition == "notEmpty" || filterExpression.Condition == "today" || filterExpression.Condition == "yesterday" || filterExpression.Condition == "thisMonth" || filterExpression.Condition == "nextMonth" || filterExpression.Condition == "lastMonth" || filterExpression.Condition == "thisYear" || filterExpression.Condition == "nextYear" || filterExpression.Condition == "lastYear"))
					{
						filterExpression.Expr = strArrays[num].Substring(strArrays[num].IndexOf("(")).Replace("(", "").Replace(")", "");
						filterExpressions.Add(filterExpression);
					}
				}
			}
			return filterExpressions;
		}

		private static bool IsSafeColumnName(string name)
		{
			return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z0-9_.]+$");
		}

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
