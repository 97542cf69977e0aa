/*
 * Drives the archive web service over HTTP after seeding its database directly through
 * TestHost.Sql. The seeded data covers users with their folder tables, archive, shelf and folder
 * rows with index fields, documents in the search table and saved masks. Helpers build names with
 * Id, so rows of different tests do not collide. Send issues a request with a token for the given
 * user, roles and claims; Get also requires status 200 and parses the JSON body. The tests cover
 * grid paging, sorting, sums and filters, the search form, mask management by owner and admin, the
 * per-user revision flag, and the index view with its access rules.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The archive service (api/arc): search grid, search form, masks, revision preference, index view.</summary>
    public class ArchiveTests
    {
        private static string Id(string prefix)
        {
            // The prefix plus the first 7 hex digits of a new GUID in upper case, for example
            // "U3F9A0C1".
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
        }

        /// <summary>A user with his folder table holding the folders.</summary>
        private static string User(params string[] aros)
        {
            // The user's short name also names his folder table; only the folders listed there
            // appear in his searches, as the tests with a second folder show.
            string kuerzel = Id("U");
            TestHost.Sql("create table " + kuerzel + "_ORDNER (ARO varchar(30))");
            foreach (string aro in aros)
                TestHost.Sql("insert into " + kuerzel + "_ORDNER (ARO) values (?)", aro);
            // The name stored here comes back as Fullname in the document history.
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME) values (?, ?)", kuerzel, "Name " + kuerzel);
            return kuerzel;
        }

        /// <summary>A folder "Archiv:Regal:Ordner" with the fields Firma, Belegdatum (date) and Umsatz.</summary>
        private static string Folder()
        {
            // The folder's display path "Archiv:Regal:Ordner" comes back as AROEXT, built from the
            // descriptions of archive, shelf and folder.
            string aro = Id("F"), a = Id("A"), r = Id("R");
            TestHost.Sql("insert into ARCHIVE (ANAME, BESCHR) values (?, 'Archiv')", a);
            TestHost.Sql("insert into REGALE (RNAME, BESCHR) values (?, 'Regal')", r);
            TestHost.Sql("insert into ORDNER (ARO, ANAME, RNAME, BESCHR) values (?, ?, ?, 'Ordner')", aro, a, r);
            // Firma is stored with area 100 to 200 by 10 to 30; the index view test expects these
            // coordinates in a transformed form.
            Field(aro, "Firma", "FIRMA", 0, 0, 100, 200, 10, 30, 0);
            Field(aro, "Belegdatum", "BELEGDATUM", 1, 0, 100, 200, 40, 60, 0);
            Field(aro, "Umsatz", "UMSATZ", 6, 0, 10, 90, 70, 90, 0);
            return aro;
        }

        /// <summary>
        /// The coordinate arguments give the field's box on the document, and appended is written
        /// to APPENDED_FLAG.
        /// </summary>
        private static void Field(string aro, string name, string column, int art, int extArt, int xa, int xe, int ya, int ye, int appended)
        {
            TestHost.Sql("insert into FELDER (ARO, NAME, INDEX_BEZ, ART, EXT_ART, XA, XE, YA, YE, APPENDED_FLAG, BESCHREIBUNG, INFO) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, '', '')",
                aro, name, column, art, extArt, xa, xe, ya, ye, appended);
        }

        private static string Doc(string aro, string name, DateTime datum, decimal umsatz, string firma, int alteRevision = 0)
        {
            string uid = Id("D");
            // Each document is its own booklet (UID_HEFT = UID_THIS). A nonzero ALTE_REVISION
            // marks an older revision, which searches skip unless revisions are asked for.
            TestHost.Sql("insert into SYS_SUCHTAB (UID_THIS, UID_HEFT, ARO, A_NAME, A_DATUM, A_ZEIT, ARCHIVAR, UMSATZ, FIRMA, ALTE_REVISION) values (?, ?, ?, ?, ?, '10:00:00', 'SU', ?, ?, ?)",
                uid, uid, aro, name, datum, umsatz, firma, alteRevision);
            return uid;
        }

        /// <summary>A mask of the owner: search field Firma (stored value), display fields A_Name, A_Datum, Firma, Umsatz.</summary>
        private static string Mask(string owner, string firma = "")
        {
            string mask = Id("M");
            // The stored value of Firma is what a search with this mask uses when the user sends
            // none; the grid test with "Schmidt" relies on it.
            TestHost.Sql("insert into SYS_SUCHMASKE (MASKNAME, KUERZEL, FELDNAME, POS, VALUE, IST_DATUM, IST_COMBOBOX, IST_BAUM) values (?, ?, 'Firma', 1, ?, 0, 0, 0)", mask, owner, firma);
            string[] display = { "A_Name", "A_Datum", "Firma", "Umsatz" };
            // Display positions 0 to 3 keep the grid's columns in this order.
            for (int i = 0; i < display.Length; i++)
                TestHost.Sql("insert into SYS_ANZEIGEMASKE (MASKNAME, KUERZEL, FELDNAME, POS) values (?, ?, ?, ?)", mask, owner, display[i], i);
            return mask;
        }

        private static HttpResponseMessage Send(string kuerzel, HttpMethod method, string path, object body = null, string roles = "members", params string[] claims)
        {
            // Paths are relative to api/arc/ on the base address of the client configured for
            // URL_ARCHIV_SERVICE.
            var request = new HttpRequestMessage(method, "api/arc/" + path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The token carries the user's short name, roles and any extra claims; .Result blocks
            // until the response arrives.
            return TestHost.Client("URL_ARCHIV_SERVICE", TestHost.Token(kuerzel, roles, 60, claims)).SendAsync(request).Result;
        }

        private static JToken Get(string kuerzel, string path, string roles = "members", params string[] claims)
        {
            var response = Send(kuerzel, HttpMethod.Get, path, null, roles, claims);
            string text = response.Content.ReadAsStringAsync().Result;
            // The body text is part of the failure message, so a server error shows its details.
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + text);
            return JToken.Parse(text);
        }

        private static string Base64(object value)
        {
            // JSON encoded as Windows-1252 and then Base64, matching the client's ANSI encoding.
            // Escaping is needed because Base64 can contain '+', '/' and '='.
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.GetEncoding(1252).GetBytes(JsonConvert.SerializeObject(value))));
        }

        [Fact]
        public void GridGivesColumnProfileAndPagesWithSortAndSums()
        {
            string aro = Folder();
            string user = User(aro);
            string mask = Mask(user);
            // Documents dated from the 1st to the 5th of one month with amounts -1000.5 × i, so
            // Dok1 has the highest amount and Dok5 the newest date.
            for (int i = 1; i <= 5; i++)
                Doc(aro, "Dok" + i, new DateTime(2020, 1, i), -1000.5m * i, "Firma" + i);

            // The column profile reports the hit count and, per column, a key plus its hidden and
            // sortable flags.
            var profile = Get(user, "ArcSearch/GetColumnProfil?maskName=" + mask + "&filter=");
            Assert.Equal(5, (int)profile["ArcTotalCount"]);
            var columns = profile["ArcColProfiles"];
            Assert.Equal("UID_THIS", (string)columns[0]["key"]);
            Assert.True((bool)columns.Single(c => (string)c["key"] == "ARO")["hidden"]);
            Assert.False((bool)columns.Single(c => (string)c["key"] == "FIRMA")["hidden"]);
            Assert.True((bool)columns.Single(c => (string)c["key"] == "ARCHIVAR")["hidden"]);
            Assert.False((bool)columns.Single(c => (string)c["key"] == "FULLNAME")["sortable"]);
            // Without a mask name the count still covers all five documents.
            Assert.Equal(5, (int)Get(user, "ArcSearch/GetColumnProfil?maskName=&filter=")["ArcTotalCount"]);

            // page 1 of 2 rows in the standard order (newest first): documents 3 and 2
            var page = Get(user, "ArcSearch/GetData?pageIndex=1&pageSize=2&col_prof=" + mask + "&summaries(UMSATZ)=sum,count");
            // Newest first gives Dok5 and Dok4 on page 0, so page 1 with two rows holds Dok3 and
            // Dok2.
            Assert.Equal(5, (int)page["TotalRecordsCount"]);
            Assert.Equal(new[] { "Dok3", "Dok2" }, page["Records"].Select(r => (string)r["A_NAME"]));
            Assert.Equal("02.01.2020", (string)page["Records"][1]["A_DATUM"]);
            // Dok2's amount -2001 comes back formatted as "-2.001,00" with a German thousands dot
            // and decimal comma.
            Assert.Equal("-2.001,00", (string)page["Records"][1]["UMSATZ"]);
            Assert.Equal("Archiv:Regal:Ordner", (string)page["Records"][1]["AROEXT"]);
            // The sum is -1000.5 × (1+2+3+4+5) = -15007.5 over all five hits, not only the page.
            Assert.Equal(-15007.5m, (decimal)page["aggregates"]["UMSATZ"]["sum"]);
            Assert.Equal(5, (int)page["aggregates"]["UMSATZ"]["count"]);

            var sorted = Get(user, "ArcSearch/GetData?pageIndex=0&pageSize=3&col_prof=" + mask + "&sort(UMSATZ)=desc");
            // Descending amount puts -1000.5 (Dok1) first, then -2001 and -3001.5.
            Assert.Equal(new[] { "Dok1", "Dok2", "Dok3" }, sorted["Records"].Select(r => (string)r["A_NAME"]));
        }

        [Fact]
        public void GridFiltersByGridMaskValuesRevisionsAndFolders()
        {
            string aro = Folder(), other = Folder();
            string user = User(aro);
            // Alt is an older revision and Fremd lies in a folder the user cannot read, so neither
            // appears in plain searches.
            Doc(aro, "Alt", new DateTime(2021, 3, 1), 1, "Müller GmbH", 1);
            Doc(aro, "Neu", new DateTime(2021, 3, 2), 2, "Müller GmbH");
            Doc(aro, "Dritter", new DateTime(2021, 3, 2), 3, "Schmidt");
            Doc(aro, "Vierter", new DateTime(2021, 3, 4), 4, "Weber");
            Doc(other, "Fremd", new DateTime(2021, 3, 2), 5, "Müller GmbH");
            // The relative documents are placed around the first of the current month, so the
            // period filters are tested against today's date.
            DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            Doc(aro, "Vormonat", month.AddMonths(-1), 6, "X");
            Doc(aro, "Vorjahr", month.AddYears(-1), 7, "X");
            Doc(aro, "Heute", DateTime.Today, 8, "X");
            Doc(aro, "Später", month.AddYears(2), 9, "X");
            Func<string, string[]> names = query => Get(user, "ArcSearch/GetData?pageIndex=0&pageSize=10&" + query)["Records"]
                .Select(r => (string)r["A_NAME"]).OrderBy(n => n).ToArray();

            // igGrid filters: text columns as text, date columns by the day they name
            string mask = Mask(user);
            // "ller" matches three documents with the same company, but only Neu is a current
            // revision in the user's folder.
            Assert.Equal(new[] { "Neu" }, names("col_prof=" + mask + "&filter(FIRMA)=contains(ller)"));
            Assert.Equal(new[] { "Dritter", "Neu" }, names("col_prof=" + mask + "&filter(A_DATUM)=equals(2.3.2021)"));
            Assert.Equal(new[] { "Vierter" }, names("col_prof=" + mask + "&filter(A_DATUM)=equals(4.3.2021) OR equals(5.3.2021)"));
            // the grid's day filters send the local midnight (here of 2.3.2021) as UTC milliseconds; periods end where they should
            string q = "col_prof=" + mask + "&filter(A_DATUM)=";
            // The value is 1614639600000 ms, 23:00 UTC on the day before, which is the local
            // midnight the filter must map to the 2nd.
            Assert.Equal(new[] { "Dritter", "Neu" }, names(q + "on(" + (new DateTime(2021, 3, 1, 23, 0, 0) - new DateTime(1970, 1, 1)).TotalMilliseconds + ")"));
            Assert.Equal(new[] { "Vormonat" }, names(q + "lastMonth()"));
            // The same month a year ago lies within lastYear, while today must not.
            Assert.Contains("Vorjahr", names(q + "lastYear()"));
            Assert.DoesNotContain("Heute", names(q + "lastYear()"));
            // A document two years ahead may fall into none of the current or next month or year
            // filters.
            Assert.DoesNotContain("Später", new[] { "thisMonth()", "nextMonth()", "thisYear()", "nextYear()" }.SelectMany(f => names(q + f)));

            // search values: the user's (ANSI Base64 of the client) before the mask's stored ones; older revisions only if asked
            string filter = Base64(new[] { new { _dicKey = "Firma", _dicValue = "Müller*" } });
            // "Müller*" works as a wildcard; Alt is added only when revisions are requested.
            Assert.Equal(new[] { "Neu" }, names("col_prof=" + mask + "&ua_filter=" + filter));
            Assert.Equal(new[] { "Alt", "Neu" }, names("col_prof=" + mask + "&ua_filter=" + filter + "&searchRevision=true"));
            // A mask with a stored value and no ua_filter searches for that value, giving only
            // Schmidt's document.
            Assert.Equal(new[] { "Schmidt" }, Get(user, "ArcSearch/GetData?pageIndex=0&pageSize=10&col_prof=" + Mask(user, "Schmidt"))["Records"].Select(r => (string)r["FIRMA"]));

            // full-text mask (all revisions): every column with a value, counted over the hits
            var profile = Get(user, "ArcSearch/GetColumnProfil?maskName=Volltextsuche&filter=" + filter);
            // The two hits are Alt and Neu; this mask counts older revisions too.
            Assert.Equal(2, (int)profile["ArcTotalCount"]);
            var keys = profile["ArcColProfiles"].Select(c => (string)c["key"]).ToArray();
            Assert.Contains("FIRMA", keys);
            // No document sets BELEGDATUM, so that column is left out of the profile.
            Assert.DoesNotContain("BELEGDATUM", keys);
        }

        [Fact]
        public void SearchFormGivesFieldsComboValuesAndFolders()
        {
            string aro = Folder();
            string user = User(aro);
            string mask = Mask(user, "Weber");
            string combo = Id("Liste");
            // A field stored with type 9 is reported as a combo box by the searchable-fields
            // endpoint below.
            Field(aro, combo, "BELEGNR", 9, 0, 0, 0, 0, 0, 0);
            // The list entries are inserted out of order so the expected "Eins", "Zwei" shows that
            // values come back sorted by POS.
            TestHost.Sql("insert into FELDLISTE (FELDNAME, POS, EINTRAG) values (?, 2, 'Zwei'), (?, 1, 'Eins')", combo, combo);

            var search = Get(user, "ArcSearch/GetSearchFields4Mask?maskName=" + mask + "&kuerzel=" + user)["ResultObject"];
            Assert.Equal("Firma", (string)search.Single()["Feldname"]);
            Assert.Equal("Weber", (string)search.Single()["Value"]);

            var display = Get(user, "ArcSearch/GetDisplayFields4Mask?maskName=" + mask + "&withSysFields=false&kuerzel=" + user)["ResultObject"];
            // Without system fields A_Name and A_Datum are dropped, leaving the two folder fields
            // in mask order.
            Assert.Equal(new[] { "Firma", "Umsatz" }, display.Select(f => (string)f["Feldname"]));
            var withSys = Get(user, "ArcSearch/GetDisplayFields4Mask?maskName=" + mask + "&withSysFields=true&kuerzel=" + user)["ResultObject"];
            Assert.True((bool)withSys.Single(f => (string)f["Feldname"] == "A_Datum")["IstDatum"]);

            var all = Get(user, "ArcSearch/GetAllSearchableFields?bWhithSysFields=true")["ResultObject"];
            Assert.True((bool)all.Single(f => (string)f["Feldname"] == combo)["IstComboBox"]);
            Assert.True((bool)all.Single(f => (string)f["Feldname"] == "A_Datum")["IstDatum"]);
            // With bWhithSysFields=false the system field A_Datum is not offered.
            Assert.DoesNotContain(Get(user, "ArcSearch/GetAllSearchableFields?bWhithSysFields=false")["ResultObject"], f => (string)f["Feldname"] == "A_Datum");

            Assert.Equal(new[] { "Eins", "Zwei" }, Get(user, "ArcSearch/GetSearchFieldComboValues?fieldname=" + combo)["ResultObject"].Select(e => (string)e));

            // The folders returned are exactly those in the user's folder table.
            var folders = Get(user, "ArcSearch/GetAROByUserWithReadRights")["ResultObjectCollection"];
            Assert.Equal(aro, (string)folders.Single()["ARO"]);
        }

        [Fact]
        public void MasksAreSavedCopiedPublishedAndDeletedByOwnerAndAdmin()
        {
            string user = User(), admin = User(), other = User();
            // Membership in the group Administratoren is what lets admin publish masks and delete
            // global ones.
            TestHost.Sql("insert into GRPBEN (GRPNAME, BENKUERZEL) values ('Administratoren', ?)", admin);
            string mask = Id("M"), copy = Id("C"), global = Id("G");
            Func<string, object> definition = owner => new
            {
                MaskName = mask, Owner = owner,
                SearchFields = new[] { new { Feldname = "Firma", Pos = 1, Value = "X", IstDatum = false, IstComboBox = false, IstBaum = false } },
                DisplayFields = new[] { new { Feldname = "Firma", Pos = 1 }, new { Feldname = "A_Name", Pos = 2 } }
            };
            Func<string, string, object, JToken> post = (k, path, body) => JToken.Parse(Send(k, HttpMethod.Post, "ArcSearch/" + path, body).Content.ReadAsStringAsync().Result);
            Func<string, string[]> masks = k => Get(k, "ArcSearch/GetSearchMaskFromUser?kuerzel=" + k)["ResultObject"]
                .Select(m => (string)m["Name"] + "/" + (string)m["Owner"]).ToArray();

            // Saving the same mask twice succeeds, so saving over an existing mask of the same
            // owner is allowed.
            Assert.True((bool)post(user, "SaveSearchMask", definition(user))["ResultObject"]);
            Assert.True((bool)post(user, "SaveSearchMask", definition(user))["ResultObject"]);
            // A normal user may not save under the global owner "**".
            Assert.False((bool)post(user, "SaveSearchMask", definition("**"))["ResultObject"]);
            // The display fields come back in the saved order, not in alphabetical order.
            Assert.Equal(new[] { "Firma", "A_Name" }, Get(user, "ArcSearch/GetDisplayFields4Mask?maskName=" + mask + "&withSysFields=true&kuerzel=" + user)["ResultObject"].Select(f => (string)f["Feldname"]));

            var header = new { Name = mask, Owner = user };
            Assert.True((bool)post(user, "CopyMask?sNewName=" + copy, header)["ResultObject"]["Result"]);
            Assert.Contains(copy + "/" + user, masks(user));
            // The deletion by another user leaves the mask in place, which the next assertion
            // checks.
            Get(other, "ArcSearch/DeleteSearchMask?sMaskName=" + mask); // a non-admin deletes only his own mask
            Assert.Contains(mask + "/" + user, masks(user));

            // publishing is for admins: under a new name the mask moves to the global owner **
            Assert.Null((string)post(user, "PublishMask?sNewName=" + global, header)["ResultObject"]);
            Assert.True((bool)post(admin, "PublishMask?sNewName=" + global, header)["ResultObject"]["Result"]);
            Assert.Contains(global + "/**", masks(user));
            // Publishing moves the mask: the global copy exists and the user's original is gone.
            Assert.DoesNotContain(mask + "/" + user, masks(user));
            var again = post(admin, "PublishMask?sNewName=" + global, new { Name = copy, Owner = user })["ResultObject"];
            // A name that is already used globally cannot be published again.
            Assert.False((bool)again["Result"]);
            // The copy can be published under its own name.
            Assert.True((bool)post(admin, "PublishMask?sNewName=" + copy, new { Name = copy, Owner = user })["ResultObject"]["Result"]);
            Assert.Contains(copy + "/**", masks(admin));

            // A global mask survives deletion by a normal user; an admin can delete both global
            // masks.
            Assert.False((bool)Get(user, "ArcSearch/DeleteSearchMask?sMaskName=" + global));
            Assert.True((bool)Get(admin, "ArcSearch/DeleteSearchMask?sMaskName=" + global));
            Assert.True((bool)Get(admin, "ArcSearch/DeleteSearchMask?sMaskName=" + copy));
            Assert.DoesNotContain(masks(user), m => m.StartsWith(global) || m.StartsWith(copy));
        }

        [Fact]
        public void SearchRevisionStateIsKeptPerUser()
        {
            string user = User(), other = User();
            Assert.False((bool)Get(user, "ArcSearch/GetSearchRevisionState"));
            // Setting the flag answers 204 with no body.
            Assert.Equal(HttpStatusCode.NoContent, Send(user, HttpMethod.Put, "ArcSearch/ChangeSearchRevisionState?searchRevision=true").StatusCode);
            Assert.True((bool)Get(user, "ArcSearch/GetSearchRevisionState"));
            // Another user still has the default false, so the flag is kept per user.
            Assert.False((bool)Get(other, "ArcSearch/GetSearchRevisionState"));
            Send(user, HttpMethod.Put, "ArcSearch/ChangeSearchRevisionState?searchRevision=false");
            Assert.False((bool)Get(user, "ArcSearch/GetSearchRevisionState"));
        }

        [Fact]
        public void IndexViewForMembersOfTheFolderAndDeepLinksToTheDocument()
        {
            string aro = Folder();
            string user = User(aro), stranger = User();
            string doc = Doc(aro, "Rechnung", new DateTime(2022, 5, 1), 99.5m, "Weber"), otherDoc = Doc(aro, "Andere", new DateTime(2022, 5, 2), 1, "X");
            // The booking row is linked to the document through HEFT_ID and is returned as
            // BuMainInfoBase.
            TestHost.Sql("insert into SYS_BU_MAIN (HEFT_ID, BRUTTO, BUTEXT, GKONTO) values (?, 99.5, 'Wareneingang', 4711)", doc);
            TestHost.Sql("insert into SYS_DMS_HISTORY (GUID, KUERZEL, DOC_ID, TIME_STEMP, ANMERKUNG, ENTRYTYPE) values (?, ?, ?, ?, 'archiviert', 0)", Id("H"), user, doc, new DateTime(2022, 5, 1, 12, 0, 0));
            string query = "?docUID=" + doc;

            var fields = Get(user, "ArcIndex/GetIndexFieldDefinition" + query)["ResultObject"];
            var firma = fields.Single(f => (string)f["Name"] == "Firma");
            // The stored box 100–200 by 10–30 comes back as 118–238 by 12–36, so coordinates are
            // converted, with a vertical factor of 1.2.
            Assert.Equal(new[] { 118, 238, 12, 36 }, new[] { "XA", "XE", "YA", "YE" }.Select(k => (int)firma[k]));
            Assert.Equal("FIRMA", (string)firma["INDEX_BEZ"]);

            var data = Get(user, "ArcIndex/GetIndexFieldData" + query)["ResultObject"];
            var values = data["DocIndexInfos"].ToDictionary(i => (string)i["DicKey"], i => (string)i["DicValue"]);
            Assert.Equal("Weber", values["Firma"]);
            Assert.Equal("Archiv:Regal:Ordner", values["AROEXT"]);
            Assert.Equal("4711", (string)data["BuMainInfoBase"]["GKONTO"]);

            var history = Get(user, "ArcIndex/getDocWFHistorie" + query)["ResultObject"];
            // The history entry shows the full name from BENUTZER instead of the short name.
            Assert.Equal("Name " + user, (string)history.Single()["Fullname"]);

            // A user without the folder in his table is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(stranger, HttpMethod.Get, "ArcIndex/GetIndexFieldData" + query).StatusCode);
            string[] link = { "doc_read_right=" + doc };
            // The deep-link role together with the claim doc_read_right=<uid> opens exactly that
            // document's index data.
            Assert.Equal("Weber", (string)Get(stranger, "ArcIndex/GetIndexFieldData" + query, "deep_link_arc_view", link)["ResultObject"]["DocIndexInfos"][0]["DicValue"]);
            // The same claim gives no access to another document of the folder.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(stranger, HttpMethod.Get, "ArcIndex/GetIndexFieldDefinition?docUID=" + otherDoc, null, "deep_link_arc_view", link).StatusCode);
            // The deep-link role gives no access to the search endpoints.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(stranger, HttpMethod.Get, "ArcSearch/GetSearchRevisionState", null, "deep_link_arc_view", link).StatusCode);
        }

        [Fact]
        public void IndexFieldDefinitionPlacesAppendedFieldsAndShortensStaticTexts()
        {
            string aro = Folder();
            string user = User(aro);
            string doc = Doc(aro, "Dok", new DateTime(2022, 1, 1), 0, "");
            // Hinweis differs from Firma only in EXT_ART 1; its box is expected to come back with
            // YE 167 and XA 10.
            Field(aro, "Hinweis", "BELEGNR", 0, 1, 10, 50, 100, 150, 0);
            // Anhang is flagged as appended and placed with YA 45 to YE 55.
            Field(aro, "Anhang", "BELEGNR", 0, 0, 0, 50, 45, 55, 1);
            // Any earlier row of the setting is removed first so the value set next is the only
            // one; the finally block removes it again because the setting is shared by every test.
            TestHost.Sql("delete from SYSPARA_ where NAME = 'ApendedFieldsInMask'");
            TestHost.SysPara("ApendedFieldsInMask", 1);
            try
            {
                var fields = Get(user, "ArcIndex/GetIndexFieldDefinition?docUID=" + doc)["ResultObject"];
                // Anhang comes right after the fields stored before it, and Hinweis comes last.
                Assert.Equal(new[] { "Firma", "Belegdatum", "Anhang", "Umsatz", "Hinweis" }, fields.Select(f => (string)f["Name"]));
                Assert.Equal(new[] { 167, 10 }, new[] { "YE", "XA" }.Select(k => (int)fields.Single(f => (string)f["Name"] == "Hinweis")[k]));
                // below the main part, whose lowest bottom edge is 150: 54 + 180
                Assert.Equal(new[] { 234, 246 }, new[] { "YA", "YE" }.Select(k => (int)fields.Single(f => (string)f["Name"] == "Anhang")[k]));
            }
            finally
            {
                TestHost.Sql("delete from SYSPARA_ where NAME = 'ApendedFieldsInMask'");
            }
        }
    }
}
