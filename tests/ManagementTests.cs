/*
 * Exercises the management service's account endpoints over HTTP against a real database. Each
 * test first calls Mandant to reset and recreate its own client company with a right for user PKU,
 * then seeds rows with TestHost.Sql where needed. It drives the endpoints through Call, which
 * demands a 200 answer and parses the body, or through Send when the status code itself is
 * checked. Mandant grants NORIGHT no right on the company, so each test uses it to check refusal,
 * which is a 401 or a 200 carrying an Error object depending on the endpoint.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The management service (api/man): accounts.</summary>
    public class ManagementTests
    {
        private const int Fibu = 1; // DATEV, as in App.config

        /// <summary>A fresh client company (Betrieb 1) on which the user has a right; its accounts are removed.</summary>
        internal static void Mandant(int mandNr, string kuerzel)
        {
            // Rows that reference the client company are removed before the company row itself, so
            // a rerun starts from an empty company. The fixed numbers 5101 to 5106 keep the tests
            // apart.
            foreach (string table in new[] { "LIEFERANTEN", "KONTEN", "SYS_UKNR", "MANDANTEN" })
                TestHost.Sql("delete from " + table + " where MANDNR=?", mandNr);
            // All rights on the company are dropped, so afterwards only the user given as kuerzel
            // holds one; the NORIGHT checks rely on this.
            TestHost.Sql("delete from MANDANTENRECHTE where MANDANT=?", mandNr);
            // The company and the right both use KANZLEI 1 and the FIBU constant, which matches
            // the kanzlei=1 the tests send.
            TestHost.Sql("insert into MANDANTEN (MANDNR, KANZLEI, FIBU, BESCHR) values (?, 1, ?, ?)", mandNr, Fibu, "Mandant " + mandNr);
            TestHost.Sql("insert into MANDANTENRECHTE (MANDANT, KANZLEI, FIBU, KUERZEL) values (?, 1, ?, ?)", mandNr, Fibu, kuerzel);
        }

        /// <summary>
        /// Seeds a personal account of kind sa for Betrieb 1 directly in LIEFERANTEN, without going
        /// through the service. With no workflow, both workflow columns are empty strings. With
        /// one, its name goes into WORKFLOWNAME and the ID is the name prefixed with WF-, so
        /// Freigabe becomes WF-Freigabe. ENABLE_WFNOTES is 1 for every seeded account.
        /// </summary>
        internal static void PersonenKonto(int mandNr, long nr, int sa, string name, string workflow = null)
        {
            TestHost.Sql("insert into LIEFERANTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, SA, BEZEICHNUNG, WORKFLOWNAME, WORKFLOWID, ENABLE_WFNOTES) values (?, 1, ?, 1, ?, ?, ?, ?, ?, 1)",
                mandNr, Fibu, nr, sa, name, workflow ?? "", workflow == null ? "" : "WF-" + workflow);
        }

        /// <summary>
        /// Returns the raw response so callers can check status codes other than 200. The token
        /// carries the given roles, a JSON body goes as UTF-8 application/json, and the call blocks
        /// on Result.
        /// </summary>
        internal static HttpResponseMessage Send(string user, HttpMethod method, string url, string json = null, string roles = "members")
        {
            var request = new HttpRequestMessage(method, url);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return TestHost.Client("URL_MANAGEMENT_SERVICE", TestHost.Token(user, roles)).SendAsync(request).Result;
        }

        /// <summary>
        /// Without an explicit method, a call with no JSON body is a GET and one with a body is a
        /// POST. The test fails with status and body as its message unless the answer is 200. The
        /// whole parsed body is returned, so callers pick ResultObject or Error themselves.
        /// </summary>
        internal static JToken Call(string user, string url, string json = null, HttpMethod method = null)
        {
            var response = Send(user, method ?? (json == null ? HttpMethod.Get : HttpMethod.Post), url, json);
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + body);
            return JToken.Parse(body);
        }

        /// <summary>
        /// Personal account descriptions travel as Base64 of the text's default-encoding bytes. The
        /// result is escaped for the query string because Base64 can contain +, / and =.
        /// </summary>
        private static string B64(string text)
        {
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.Default.GetBytes(text)));
        }

        [Fact]
        public void PersonalAccountsAreAddedRenamedListedAndDeleted()
        {
            Mandant(5101, "PKU");
            // All actions share this query prefix; it ends in & so each caller can append its own
            // parameters.
            string q = "api/man/personenkonten/{0}?mandNr=5101&kanzlei=1&betriebNr=1&";
            Func<string, string> url = action => string.Format(q, action);

            // Adding returns the new account, with its number as the string KUNDENNR.
            JToken added = Call("PKU", url("personenkontoadd") + "nr=70001&SA=2&beschreibung=" + B64("Lieferant Alpha"))["ResultObject"];
            Assert.Equal("70001", (string)added["KUNDENNR"]);
            // A second add with the same number and kind still answers 200, but its ResultObject
            // is null.
            Assert.Equal(JTokenType.Null, Call("PKU", url("personenkontoadd") + "nr=70001&SA=2&beschreibung=" + B64("Doppelt"))["ResultObject"].Type);
            // An empty description is accepted.
            Call("PKU", url("personenkontoadd") + "nr=70002&SA=2&beschreibung=");
            Call("PKU", url("personenkontoadd") + "nr=10001&SA=1&beschreibung=" + B64("Kunde Beta"));

            Assert.Equal("Lieferant Omega", (string)Call("PKU", url("personenkontoedit") + "nr=70001&SA=2&beschreibung=" + B64("Lieferant Omega"))["ResultObject"]["BEZEICHNUNG"]);
            Assert.Equal("Lieferant Omega", (string)Call("PKU", url("getpersonenkonto") + "nr=70001")["BEZEICHNUNG"]);
            Assert.Equal(1, (int)Call("PKU", url("getpersonenkonto") + "nr=10001")["SA"]);
            // With an empty filter, accounts of both kinds come back in number order: the kind 1
            // account 10001 before the kind 2 accounts 70001 and 70002.
            Assert.Equal(new[] { 10001L, 70001L, 70002L }, Call("PKU", url("getpersonenkonten") + "filter=")["ResultObject"].Select(k => (long)k["NR"]));
            // The filter matches the description, so only the renamed account contains Omega.
            Assert.Equal(new[] { 70001L }, Call("PKU", url("getpersonenkonten") + "filter=Omega")["ResultObject"].Select(k => (long)k["NR"]));

            Assert.True((bool)Call("PKU", url("personenkontodelete") + "nr=10001&SA=1")["ResultObject"]["Result"]);
            // Deleting an account that is already gone answers 200, with Result false and an error
            // message.
            JToken missing = Call("PKU", url("personenkontodelete") + "nr=10001&SA=1")["ResultObject"];
            Assert.False((bool)missing["Result"]);
            Assert.NotNull((string)missing["Error"]["ErrorMsg"]);
            // Several accounts are deleted at once by posting a JSON array of number and kind
            // pairs.
            Assert.True((bool)Call("PKU", url("personenkontodeletemulti"), "[{\"NR\":70001,\"SA\":2},{\"NR\":70002,\"SA\":2}]")["ResultObject"]["Result"]);
            Assert.Empty(Call("PKU", url("getpersonenkonten") + "filter=")["ResultObject"]);

            // A user without a right on the client company is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("getpersonenkonten") + "filter=").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("personenkontoadd") + "nr=70003&SA=2&beschreibung=").StatusCode);
            // getpersonenkonto behaves differently: it answers 200 and carries the refusal in its
            // Error object.
            Assert.NotNull((string)Call("NORIGHT", url("getpersonenkonto") + "nr=70001")["Error"]["ErrorMsg"]);
        }

        [Fact]
        public void FreeNumbersFillTheFirstGapOrFollowTheLastAccountOfTheKind()
        {
            Mandant(5102, "PKU");
            // The kind 1 numbers 10000, 10001 and 10003 leave a gap at 10002.
            foreach (long nr in new long[] { 10000, 10001, 10003 })
                PersonenKonto(5102, nr, 1, "Kunde " + nr);
            string q = "api/man/personenkonten/{0}?mandNr=5102&kanzlei=1&betriebNr=1&sa={1}";
            // The first free number fills the gap, giving 10002. The last free number follows the
            // highest account: 10003 + 1 = 10004.
            Assert.Equal(10002L, (long)Call("PKU", string.Format(q, "personenkontogetfirstfree", 1))["ResultObject"]);
            Assert.Equal(10004L, (long)Call("PKU", string.Format(q, "personenkontogetlastfree", 1))["ResultObject"]);
            // Kind 2 has no accounts in this company, and both queries give 70000.
            Assert.Equal(70000L, (long)Call("PKU", string.Format(q, "personenkontogetfirstfree", 2))["ResultObject"]);
            Assert.Equal(70000L, (long)Call("PKU", string.Format(q, "personenkontogetlastfree", 2))["ResultObject"]);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, string.Format(q, "personenkontogetfirstfree", 1)).StatusCode);
        }

        [Fact]
        public void AccountPagesAreCountedFilteredAndSorted()
        {
            Mandant(5103, "PKU");
            string[] names = { "Anton", "Berta", "Caesar", "Dora", "Emil" };
            // Seeds personal accounts 70010 to 70014 with the five names. It also seeds ledger
            // accounts 4000 to 4004, named Konto plus the same name.
            for (int i = 0; i < names.Length; i++)
            {
                PersonenKonto(5103, 70010 + i, 2, names[i]);
                TestHost.Sql("insert into KONTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, BESCHREIBUNG) values (5103, 1, ?, 1, ?, ?)", Fibu, 4000 + i, "Konto " + names[i]);
            }

            // Page 2 of 3, in number order.
            JToken page = Call("PKU", "api/man/konten/getpersonenkonten2?mandNr=5103&kanzlei=1&betriebNr=1&pageIndex=1&pageSize=2");
            // pageIndex counts from zero. Page 1 with two rows per page holds the third and fourth
            // of five accounts, Caesar and Dora, while TotalRecordsCount counts all five.
            Assert.Equal(5, (int)page["TotalRecordsCount"]);
            Assert.Equal(new[] { "Caesar", "Dora" }, page["PersonenKonten"].Select(k => (string)k["BEZEICHNUNG"]));

            // This endpoint takes kanzleiNr instead of kanzlei. The string ends in filter=, so
            // whatever is appended next becomes the filter text.
            string paging = "mandNr=5103&kanzleiNr=1&betriebNr=1&pageIndex=0&pageSize=2&filter=";
            // Here the appended text starts a new parameter, so the filter stays empty and the
            // sort orders by name descending: Emil, then Dora.
            page = Call("PKU", "api/man/konten/GetPKwPaging?" + paging + "&sort(BEZEICHNUNG)=desc");
            Assert.Equal(new[] { "Emil", "Dora" }, page["PersonenKonten"].Select(k => (string)k["BEZEICHNUNG"]));
            page = Call("PKU", "api/man/konten/GetPKwPaging?" + paging + "a");
            // Three of the names contain a lowercase a (Berta, Caesar, Dora); Anton has only an
            // uppercase A.
            Assert.Equal(3, (int)page["TotalRecordsCount"]);
            page = Call("PKU", "api/man/konten/GetPKwPaging?" + paging + "7001");
            // The filter also matches numbers: each of 70010 to 70014 contains 7001.
            Assert.Equal(5, (int)page["TotalRecordsCount"]);

            // Ledger accounts page the same way. All five names contain Konto, and page index 2 of
            // size 2 holds only the fifth match, 4004.
            page = Call("PKU", "api/man/konten/GetSKwPaging?" + paging.Replace("pageIndex=0", "pageIndex=2") + "Konto");
            Assert.Equal(5, (int)page["TotalRecordsCount"]);
            Assert.Equal(new[] { 4004L }, page["SachKonten"].Select(k => (long)k["NR"]));

            // Without a right: an empty page with the error.
            page = Call("NORIGHT", "api/man/konten/GetPKwPaging?" + paging);
            Assert.Equal(0, (int)page["TotalRecordsCount"]);
            Assert.NotNull((string)page["Error"]["ErrorMsg"]);
        }

        [Fact]
        public void DocumentAccountTellsItsWorkflow()
        {
            Mandant(5104, "PKU");
            PersonenKonto(5104, 70020, 2, "Mit Workflow", "Freigabe");
            PersonenKonto(5104, 70021, 2, "Ohne Workflow");
            TestHost.Sql("delete from SYS_INDEX where HEFT_ID like 'MT5104%'");
            // MT5104A and MT5104B point through their Konto index field at the accounts with and
            // without a workflow. MT5104C has no Konto field at all.
            TestHost.Sql("insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values ('MT5104A', 'Konto', '70020'), ('MT5104B', 'Konto', '70021'), ('MT5104C', 'Datum', '01.02.2024')");

            // The document IDs are posted as a JSON array, and this endpoint's query parameters
            // carry an n prefix. The results in ResultObjectCollection are read by index in the
            // posted order.
            JToken res = Call("PKU", "api/man/personenkonten/personenkontocheckworkflowmulti?nMandNr=5104&nKanzlei=1&nBetriebNr=1", "[\"MT5104A\",\"MT5104B\",\"MT5104C\"]")["ResultObjectCollection"];
            Assert.True((bool)res[0]["HAS_WF"]);
            Assert.Equal("WF-Freigabe", (string)res[0]["WF_ID"]);
            Assert.True((bool)res[0]["HAS_ENABLE_WF_NOTES"]);
            Assert.False((bool)res[1]["HAS_WF"]);
            // An account without a workflow is still reported by number, together with an error
            // text.
            Assert.Equal(70021L, (long)res[1]["KONTO"]);
            Assert.Contains("kein Workflow", (string)res[1]["Error"]["ErrorMsg"]);
            // A document without a Konto index field is reported with KONTO -1 and an error.
            Assert.Equal(-1L, (long)res[2]["KONTO"]);
            Assert.NotNull(res[2]["Error"]["ErrorMsg"]);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Post, "api/man/personenkonten/personenkontocheckworkflowmulti?nMandNr=5104&nKanzlei=1&nBetriebNr=1", "[\"MT5104A\"]").StatusCode);
        }

        [Fact]
        public void LedgerAccountsAreAddedRenamedKeywordedAndDeleted()
        {
            Mandant(5105, "PKU");
            string q = "api/man/konten/{0}?mandNr=5105&kanzlei=1&betriebNr=1&";
            Func<string, string> url = action => string.Format(q, action);

            // Ledger descriptions are sent as plain query text, not as Base64 like personal
            // accounts.
            Assert.Equal(4400L, (long)Call("PKU", url("sachkontoadd") + "nr=4400&beschreibung=Erloese")["ResultObject"]["NR"]);
            // A duplicate number again answers 200 with a null ResultObject.
            Assert.Equal(JTokenType.Null, Call("PKU", url("sachkontoadd") + "nr=4400&beschreibung=Doppelt")["ResultObject"].Type);
            Call("PKU", url("sachkontoadd") + "nr=1200&beschreibung=Bank");
            Assert.True((bool)Call("PKU", url("sachkontoexists") + "nr=4400")["ResultObject"]);
            // The description is URL-encoded: %20 is the space and %25 the percent sign.
            Assert.Equal("Erloese 19%", (string)Call("PKU", url("sachkontoedit") + "nr=4400&beschreibung=Erloese%2019%25")["ResultObject"]["BEZEICHNUNG"]);
            Assert.Equal(new[] { 4400L }, Call("PKU", url("getsachkonten") + "filter=19")["ResultObject"].Select(k => (long)k["NR"]));

            // getbyid lists the company's ledger accounts in number order, 1200 before 4400.
            JToken all = Call("PKU", url("getbyid"))["ResultObject"];
            Assert.Equal(new[] { 1200L, 4400L }, all.Select(k => (long)k["NR"]));
            // The account object from the list is posted back as JSON, with the keyword ID in the
            // query. A null Error goes with V_ID reading SW7 afterwards.
            Assert.Equal(JTokenType.Null, Call("PKU", "api/man/konten/setschlagwortv_id?mandNr=5105&kanzlei=1&id=SW7", all[1].ToString())["Error"].Type);
            Assert.Equal("SW7", (string)Call("PKU", url("getbyid"))["ResultObject"][1]["V_ID"]);
            // The account posted must belong to the client company the right was checked on.
            TestHost.Sql("delete from KONTEN where MANDNR=5195");
            TestHost.Sql("insert into KONTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, BESCHREIBUNG) values (5195, 1, ?, 1, 4400, 'Fremd')", Fibu);
            Assert.NotNull((string)Call("PKU", "api/man/konten/setschlagwortv_id?mandNr=5105&kanzlei=1&id=SW8", all[1].ToString().Replace("5105", "5195"))["Error"]["ErrorMsg"]);

            // Sub-account 3 under 4400 lets the description lookup resolve the form
            // ledger-subaccount, as in 4400-3.
            Call("PKU", url("unterkontoadd") + "nr=4400&uknr=3&beschreibung=Inland");
            Assert.Equal("Erloese 19%", (string)Call("PKU", url("getsachkontodescription") + "gkonto=4400"));
            Assert.Equal("Inland", (string)Call("PKU", url("getsachkontodescription") + "gkonto=4400-3"));
            // An unknown account gives an empty string, not an error.
            Assert.Equal("", (string)Call("PKU", url("getsachkontodescription") + "gkonto=9999-3"));

            Assert.True((bool)Call("PKU", url("sachkontodelete") + "nr=4400")["ResultObject"]["Result"]);
            Assert.False((bool)Call("PKU", url("sachkontoexists") + "nr=4400")["ResultObject"]);
            // Deleting a ledger account that is already gone answers with Result false.
            Assert.False((bool)Call("PKU", url("sachkontodelete") + "nr=4400")["ResultObject"]["Result"]);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("getsachkonten") + "filter=").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("getbyid")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("sachkontoexists") + "nr=1200").StatusCode);
        }

        [Fact]
        public void SubAccountsLiveUnderTheirLedgerAccount()
        {
            Mandant(5106, "PKU");
            // Every action here works on ledger account 4400, so its number sits in the shared
            // query.
            string q = "api/man/konten/{0}?mandNr=5106&kanzlei=1&betriebNr=1&nr=4400&";
            Func<string, string> url = action => string.Format(q, action);
            // The ledger account is created before any sub-accounts are added under it.
            Call("PKU", url("sachkontoadd") + "beschreibung=Erloese");

            Assert.Equal(1, (int)Call("PKU", url("unterkontoadd") + "uknr=1&beschreibung=Nord")["ResultObject"]["UKNR"]);
            Call("PKU", url("unterkontoadd") + "uknr=2&beschreibung=Sued");
            // Adding sub-account 2 a second time answers 200 with a null ResultObject.
            Assert.Equal(JTokenType.Null, Call("PKU", url("unterkontoadd") + "uknr=2&beschreibung=Doppelt")["ResultObject"].Type);
            Assert.True((bool)Call("PKU", url("unterkontoexists") + "uknr=2")["ResultObject"]["Result"]);
            Assert.Equal("Ost", (string)Call("PKU", url("unterkontoedit") + "uknr=2&beschreibung=Ost")["ResultObject"]["BEZEICHNUNG"]);
            // Sub-accounts come back in number order, and sub-account 2 shows its new name.
            Assert.Equal(new[] { "Nord", "Ost" }, Call("PKU", url("getunterkonten"))["ResultObject"].Select(k => (string)k["BEZEICHNUNG"]));

            Assert.True((bool)Call("PKU", url("unterkontodelete") + "uknr=1")["ResultObject"]["Result"]);
            Assert.False((bool)Call("PKU", url("unterkontoexists") + "uknr=1")["ResultObject"]["Result"]);
            // Unlike the ledger account delete, deleting a missing sub-account answers 500 rather
            // than Result false.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("PKU", HttpMethod.Get, url("unterkontodelete") + "uknr=1").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("unterkontoadd") + "uknr=5&beschreibung=X").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("NORIGHT", HttpMethod.Get, url("getunterkonten")).StatusCode);
        }
    }
}
