/*
 * Exercises the capture web service over HTTP: each test seeds database rows through TestHost.Sql,
 * calls routes under api/cap with a token built from a user short code, and checks the JSON that
 * comes back. Send builds the authorised client and chooses GET or a JSON POST, Call adds the
 * demand for status 200 and parses the body, and Values pulls one string property out of each
 * element of a result array. MakeDocuments and MakeDatevMasks lay down the stack, folder,
 * documents and field rectangles that the mask and index tests read. Tests that switch a system
 * parameter or the thread culture undo it in a finally block, so the other tests run with the
 * default state.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The capture service (api/cap/...): client lookups, goods receipts, capture index and split bookings.</summary>
    public class CaptureTests
    {
        /// <summary>
        /// Returns the raw response without checking its status, so tests that expect a refusal
        /// such as Unauthorized use this instead of Call. The token is built per call from the
        /// short code, so each request runs as exactly that user.
        /// </summary>
        private static HttpResponseMessage Send(string kuerzel, string path, object body = null)
        {
            HttpClient client = TestHost.Client("URL_CAPTURE_SERVICE", TestHost.Token(kuerzel));
            // A null body selects GET; any other body is serialised with Json.NET and posted as
            // UTF-8 application/json. Blocking on Result keeps the tests synchronous.
            return body == null ? client.GetAsync(path).Result
                : client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        }

        private static JToken Call(string kuerzel, string path, object body = null)
        {
            HttpResponseMessage response = Send(kuerzel, path, body);
            string content = response.Content.ReadAsStringAsync().Result;
            // Status and body both go into the failure message, so a failing call shows the
            // server's own error text. Error payloads that still arrive with 200, like the
            // ErrorMsg checks below, pass and are parsed.
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + ": " + content);
            return JToken.Parse(content);
        }

        private static string[] Values(JToken array, string key)
        {
            // A property missing on an element yields null in the returned array rather than an
            // exception.
            return array.Select(t => (string)t[key]).ToArray();
        }

        /// <summary>A stack of the user with a document in the system invoice folder and one in a plain folder (aro).</summary>
        private static string[] MakeDocuments(string kuerzel, string aro)
        {
            // Every ID is derived from the short code (MDU gives MDU_S, MDU_M, MDU_RE and MDU_BR),
            // so each test that passes its own code gets its own rows.
            TestHost.Sql("insert into SYS_STAPEL (ID, USER_ID, NAME) values (?, ?, 'Stapel')", kuerzel + "_S", kuerzel);
            TestHost.Sql("insert into SYS_MAPPEN (ID, STAPEL_ID, NAME, POS) values (?, ?, 'Mappe', 1)", kuerzel + "_M", kuerzel + "_S");
            // The first document targets the fixed invoice archive path; the mask tests expect its
            // fields to come from the capture masks rather than from FELDER rows.
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, MAPPEN_ID, NAME, POS, ZIELARO) values (?, ?, 'Rechnung', 1, 'MANDANTEN:00004711:RECHNUNGEN')", kuerzel + "_RE", kuerzel + "_M");
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, MAPPEN_ID, NAME, POS, ZIELARO) values (?, ?, 'Brief', 2, ?)", kuerzel + "_BR", kuerzel + "_M", aro);
            // Only Datum is mandatory (last argument 1), which the save test relies on to see
            // DocumentState go from 0 to 1. The expected plain mask is Firma then Datum, matching
            // ascending YA rather than insertion order, and leaves SYS_DATUM_01 out.
            Field("FELDER", "ARO", aro, "Datum", 0, 10, 40, 1);
            Field("FELDER", "ARO", aro, "Firma", 0, 10, 10, 0);
            Field("FELDER", "ARO", aro, "SYS_DATUM_01", 0, 10, 70, 0);
            // The invoice document comes first and the plain one second; tests address them as
            // docs[0] and docs[1].
            return new[] { kuerzel + "_RE", kuerzel + "_BR" };
        }

        /// <summary>
        /// XE is always XA + 100 and YE is YA + 20, so xa 10 and ya 40 store the box 10..110 by
        /// 40..60. Only FELDER gets the PFLICHT column; for the capture mask table the pflicht
        /// argument is ignored.
        /// </summary>
        private static void Field(string table, string keyColumn, string key, string name, int extArt, int xa, int ya, int pflicht)
        {
            TestHost.Sql("insert into " + table + " (" + keyColumn + ", NAME, EXT_ART, XA, XE, YA, YE" + (table == "FELDER" ? ", PFLICHT" : "")
                + ") values (?, ?, ?, ?, ?, ?, ?" + (table == "FELDER" ? ", " + pflicht : "") + ")", key, name, extArt, xa, xa + 100, ya, ya + 20);
        }

        /// <summary>The main and split capture masks of DATEV (the Fibu of the settings).</summary>
        private static void MakeDatevMasks()
        {
            // Removing both mask names first lets several tests call this without duplicating
            // rows.
            TestHost.Sql("delete from FIB_ERFASSUNGSMASKEN where ERFASSUNGSNAME in ('DATEV', 'DatevSplit')");
            // Rows are inserted out of screen order; the expected main mask is Belegfeld 1,
            // Umsatz, Gegenkonto, matching YA then XA, and it leaves the SYS_STRING_01 row out.
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DATEV", "Umsatz", 3105, 100, 10, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DATEV", "Belegfeld 1", 3804, 10, 10, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DATEV", "SYS_STRING_01", 0, 10, 70, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DATEV", "Gegenkonto", 2504, 100, 40, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "Gegenkonto", 2504, 10, 10, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "Umsatz", 3105, 10, 20, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "Kost 1", 20, 10, 30, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "Text", 3704, 10, 40, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "Belegnr", 2404, 10, 50, 0);
            Field("FIB_ERFASSUNGSMASKEN", "ERFASSUNGSNAME", "DatevSplit", "SYS_STRING_01", 0, 10, 60, 0);
        }

        [Fact]
        public void ClientsOfTheUserForTheFibu()
        {
            // MDU holds rights to 701 with Fibu 1 and 703 with Fibu 2, while the right on 702
            // belongs to MDX.
            TestHost.Sql("insert into MANDANTEN (MANDNR, KANZLEI, FIBU, BESCHR) values (701, 7, 1, 'Muster GmbH'), (702, 7, 1, 'Beispiel AG'), (703, 7, 2, 'Dorrinex KG')");
            TestHost.Sql("insert into MANDANTENRECHTE (MANDANT, KANZLEI, FIBU, KUERZEL) values (701, 7, 1, 'MDU'), (703, 7, 2, 'MDU'), (702, 7, 1, 'MDX')");

            // Only 701 is expected: 703 drops out for its Fibu 2 and 702 because MDU has no right
            // to it.
            JToken result = Call("MDU", "api/cap/mandanten/getbyuserfibu");
            Assert.Equal(new[] { "Muster GmbH" }, Values(result["ResultObjectCollection"], "BESCHR"));
            // A user without any rights gets an empty collection with status 200, not an error.
            Assert.Empty(Call("NOBODY", "api/cap/mandanten/getbyuserfibu")["ResultObjectCollection"]);
        }

        [Fact]
        public void ActiveUserDefinedFieldsOfTheClient()
        {
            // Only UDAKTIV_ entries of client 711 in office 7 with a non-empty value should count;
            // the empty SYS_STRING_02, the UDNAME_ entry and the entry of client 712 are all
            // expected to be left out.
            TestHost.Sql("insert into MANDANTEN_PARA (MANDNR, KANZLEI, NAME, WERT) values (711, 7, 'UDAKTIV_SYS_STRING_01', 'Projekt'), "
                + "(711, 7, 'UDAKTIV_SYS_STRING_02', ''), (711, 7, 'UDNAME_SYS_STRING_03', 'Andere'), (712, 7, 'UDAKTIV_SYS_STRING_04', 'Fremd')");

            JToken result = Call("MDU", "api/cap/mandanten/getactivefields?mandNr=711&kanzlei=7");
            // The result is a bare array of pairs: the field name without its prefix as DicKey and
            // the label as DicValue.
            Assert.Equal(new[] { "SYS_STRING_01" }, Values(result, "DicKey"));
            Assert.Equal("Projekt", (string)result[0]["DicValue"]);
        }

        [Fact]
        public void GoodsReceiptsListedAndByDocument()
        {
            // WK1 and WK2 are type 2 of client 721 and WK3 is type 3; WK1 and WK3 share the
            // document WKDOC1.
            TestHost.Sql("insert into SYS_BUWK (ID, HEFT_ID, MANDNR, KANZLEI, BETRIEBNR, FIBU, WK_TYPE, DATUM, KREDITOR, BELEGNR, BETRAG) values "
                + "('WK1', 'WKDOC1', 721, 7, 0, 1, 2, '2024-03-01', '70001', 'L-1', 119.0), ('WK2', 'WKDOC2', 721, 7, 0, 1, 2, '2024-04-01', '70002', 'L-2', 50.0), "
                + "('WK3', 'WKDOC1', 721, 7, 0, 1, 3, '2024-03-05', '70001', 'L-3', 10.0)");
            // This split row on WKDOC2 is what should make WK2's SPLIT_MARK true when
            // FILL_SPLIT_MARK_INFO is set.
            TestHost.Sql("insert into SYS_BU_SPLIT (BU_SLPIT_GUID, HEFT_ID, POS) values ('WKSPLIT', 'WKDOC2', 1)");
            // FROM lies before both type 2 receipts and KREDITOR is empty, so both WK1 and WK2
            // stay in the result while WK3 drops out on its type.
            var request = new { MANDNR = 721, KANZLEI = 7, BETRIEBNR = 0, WK_TYPE = 2, FROM = new DateTime(2024, 1, 1), KREDITOR = "", FILL_SPLIT_MARK_INFO = true };

            JToken all = Call("WKU", "api/cap/wareneingang/getviewallbuwk", request)["ResultObjectCollection"];
            Assert.Equal(new[] { "WK1", "WK2" }, Values(all, "ID"));
            // Read as bool? so that a missing flag shows up as null instead of failing the cast.
            Assert.Equal(new bool?[] { false, true }, all.Select(t => (bool?)t["SPLIT_MARK"]).ToArray());
            // An unknown creditor gives status 200 with the no-results message in Error.ErrorMsg
            // instead of an empty list.
            JToken none = Call("WKU", "api/cap/wareneingang/getviewallbuwk", new { MANDNR = 721, KANZLEI = 7, WK_TYPE = 2, KREDITOR = "99999" });
            Assert.Equal("Es konnten keine Wareneingänge gefunden werden!", (string)none["Error"]["ErrorMsg"]);

            // Lookup by document ignores the type filter and returns WK1 and WK3 of WKDOC1.
            Assert.Equal(new[] { "WK1", "WK3" }, Values(Call("WKU", "api/cap/wareneingang/getbyheftid?sHeftID=WKDOC1")["ResultObjectCollection"], "ID"));
            // Pins the JSON shape of WebBoolResult: the constructor's flag and message serialise
            // as Result and ErrorMsg, in that order.
            Assert.Equal("{\"Result\":false,\"ErrorMsg\":\"x\"}", JsonConvert.SerializeObject(new UAWebCaptureService.Models.Wareneingang.WebBoolResult(false, "x")));
        }

        [Fact]
        public void InputMaskOfInvoiceAndPlainFolderWithLayoutFile()
        {
            // The invoice document reads its fields from these mask rows, so they must exist
            // before the first call.
            MakeDatevMasks();
            string[] docs = MakeDocuments("IDU", "IDU_ARO");

            JToken invoice = Call("IDU", "api/cap/CapIndex/GetIndexFieldDefinition/" + docs[0])["ResultObject"];
            Assert.Equal(new[] { "Belegfeld 1", "Umsatz", "Gegenkonto" }, Values(invoice, "Name"));
            // Umsatz was stored with XA 100, YA 10 and YE 30; the service is expected to return XA
            // 118 and YE 32 while YA stays 10, and to carry the document's target archive path in
            // ARO.
            Assert.Equal(new[] { 118, 32, 10 }, new[] { (int)invoice[1]["XA"], (int)invoice[1]["YE"], (int)invoice[1]["YA"] });
            Assert.Equal("MANDANTEN:00004711:RECHNUNGEN", (string)invoice[1]["ARO"]);
            // The plain document gets its fields from FELDER instead.
            Assert.Equal(new[] { "Firma", "Datum" }, Values(Call("IDU", "api/cap/CapIndex/GetIndexFieldDefinition/" + docs[1])["ResultObject"], "Name"));
            // Another user gets 401 for a document that lies in a stack that is not theirs.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("OTHER", "api/cap/CapIndex/GetIndexFieldDefinition/" + docs[1]).StatusCode);
            // A document whose target archive path has no FELDER rows gets an empty mask, not an
            // error.
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, MAPPEN_ID, NAME, POS, ZIELARO) values ('IDU_LE', 'IDU_M', 'Leer', 3, 'IDU_LEER')");
            Assert.Empty(Call("IDU", "api/cap/CapIndex/GetIndexFieldDefinition/IDU_LE")["ResultObject"]);

            // The layout file (in the synchronised definition data) decides order, labels and places; its SH entry widens Umsatz, " Splitt" entries are left out.
            string folder = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings().BaseSystemContext.Dirs.DEF_SYNC;
            Directory.CreateDirectory(folder);
            // TabIndex sets the order, Gegenkonto (1) before Umsatz (2), and Label replaces the
            // caption; the SH element is not returned as a field of its own.
            File.WriteAllText(Path.Combine(folder, "idu_mask.xml"), "<FieldInputMaskConfig><Fields>"
                + "<FieldElement Name='Umsatz' Label='Bruttobetrag' TabIndex='2' XA='100' XE='200' YA='30' YE='50'/>"
                + "<FieldElement Name='SH' Label='S/H' TabIndex='3' XA='200' XE='260' YA='30' YE='50'/>"
                + "<FieldElement Name='Gegenkonto' Label='Konto' TabIndex='1' XA='10' XE='60' YA='5' YE='25'/>"
                + "<FieldElement Name='Umsatz Splitt' Label='Betrag' TabIndex='0' XA='1' XE='2' YA='3' YE='4'/></Fields></FieldInputMaskConfig>");
            // Points the service at the layout file by name; the finally block deletes the
            // parameter again so the other mask tests run without it.
            TestHost.SysPara("StaticCustomMask", null, "idu_mask.xml");
            try
            {
                JToken custom = Call("IDU", "api/cap/CapIndex/GetIndexFieldDefinition/" + docs[0])["ResultObject"];
                Assert.Equal(new[] { "Konto", "Bruttobetrag" }, Values(custom, "Label"));
                // XA 10 comes from Gegenkonto's layout entry, XE 260 from the SH entry rather than
                // Umsatz's own 200, and YA 30 from Umsatz's layout entry.
                Assert.Equal(new[] { 10, 260, 30 }, new[] { (int)custom[0]["XA"], (int)custom[1]["XE"], (int)custom[1]["YA"] });
                // Under the layout file the split mask is expected to hold just the Umsatz field,
                // checked through its TAG property.
                Assert.Equal(new[] { "Umsatz" }, Values(Call("IDU", "api/cap/CapIndex/GetSplitIndexFieldDefinition/" + docs[0])["ResultObject"], "TAG"));
                // The layout adds no fields to a document that has none.
                Assert.Empty(Call("IDU", "api/cap/CapIndex/GetIndexFieldDefinition/IDU_LE")["ResultObject"]);
            }
            finally
            {
                TestHost.Sql("delete from SYSPARA_ where NAME = 'StaticCustomMask'");
            }
        }

        [Fact]
        public void IndexSavedReadBackAndMandatoryFieldsChecked()
        {
            string[] docs = MakeDocuments("SVU", "SVU_ARO");
            // This row supplies the user name that the history output combines with the short
            // code.
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME) values ('SVU', 'Sven Voss')");
            // Supplier 70001 provides the account description expected as KONTO_BEZ_ for the
            // invoice saved with Konto 70001.
            TestHost.Sql("insert into LIEFERANTEN (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR, SA, BEZEICHNUNG) values (0, 0, 1, 0, 70001, 2, 'Kontor Nord')");
            // One history entry on the plain document; its remark comes back as TEXT.
            TestHost.Sql("insert into SYS_DMS_HISTORY (GUID, KUERZEL, DOC_ID, TIME_STEMP, ANMERKUNG, ENTRYTYPE, WF_PROCESSTYPE) values ('H1', 'SVU', ?, '2024-05-02 10:00', 'geprüft', 0, 1)", docs[1]);
            // Client, office and business numbers go in the query; the document ID is appended to
            // the end.
            string save = "api/cap/CapIndex/SaveCapIndex?mandNr=1&kanzlei=1&betriebNr=0&DocId=";

            JToken missing = Call("SVU", save + docs[1], new { DocIndexInfos = new[] { new { DicKey = "Firma", DicValue = "ACME" } } })["ResultObject"];
            // Saving only Firma succeeds, with the nested Result true, but DocumentState stays 0
            // because the mandatory Datum is still empty.
            Assert.True((bool)missing["Result"]["Result"]);
            Assert.Equal(0, (int)missing["DocumentState"]);
            // With Datum added every mandatory field is filled and DocumentState becomes 1.
            JToken complete = Call("SVU", save + docs[1], new { DocIndexInfos = new[] { new { DicKey = "Firma", DicValue = "ACME" }, new { DicKey = "Datum", DicValue = "02.05.2024" } } });
            Assert.Equal(1, (int)complete["ResultObject"]["DocumentState"]);
            // Values use the German decimal comma and date format; the key Konto is accepted and
            // later reads back as KONTO 70001.
            Call("SVU", save + docs[0], new { DocIndexInfos = new[] { new { DicKey = "Umsatz", DicValue = "119,50" }, new { DicKey = "Belegfeld 1", DicValue = "R-7" },
                new { DicKey = "Datum", DicValue = "03.05.2024" }, new { DicKey = "Konto", DicValue = "70001" } } });

            JToken plain = Call("SVU", "api/cap/CapIndex/GetIndexFieldData/" + docs[1])["ResultObject"];
            // A plain document reads back as the DicKey/DicValue list, with the date in the format
            // it was saved in.
            Assert.Equal("02.05.2024", plain["DocIndexInfos"].Single(t => (string)t["DicKey"] == "Datum")["DicValue"]);
            Assert.Equal("Sven Voss (SVU)", (string)plain["WfHistoryInfos"][0]["Fullname"]);
            Assert.Equal("geprüft", (string)plain["WfHistoryInfos"][0]["TEXT"]);
            // Both IDs are posted as an array; results come back in request order, invoice first.
            JToken both = Call("SVU", "api/cap/CapIndex/GetMultipleIndexFieldData", docs)["ResultObjectCollection"];
            // Invoice documents read back as a booking record: 119,50 becomes the number 119.5 in
            // BRUTTO and Belegfeld 1 appears as BELEGFELD1.
            Assert.Equal(119.5, (double)both[0]["BuMainInfoBase"]["BRUTTO"]);
            Assert.Equal("R-7", (string)both[0]["BuMainInfoBase"]["BELEGFELD1"]);
            // ToObject<object> yields Json.NET's native types, so the date must come back as
            // DateTime and the account as long; BUTEXT is expected empty, not null.
            Assert.Equal(new object[] { new DateTime(2024, 5, 3), 70001L, "Kontor Nord", "" },
                new[] { "BELEGDATUM", "KONTO", "KONTO_BEZ_", "BUTEXT" }.Select(k => both[0]["BuMainInfoBase"][k].ToObject<object>()));
            // One unknown ID in the list makes the whole batch fail with 401 instead of returning
            // the accessible document alone.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("SVU", "api/cap/CapIndex/GetMultipleIndexFieldData", new[] { docs[0], "FOREIGN" }).StatusCode);
        }

        [Fact]
        public void SplitLinesSavedAndSingleLineBookedOnTheMainIndex()
        {
            string[] docs = MakeDocuments("SPU", "SPU_ARO");
            string save = "api/cap/CapIndex/SaveCapIndex?mandNr=1&kanzlei=1&betriebNr=0&DocId=" + docs[0];
            // Each line gets a fresh GUID, counter account 4400 and empty cost fields; only
            // Belegfeld 2, gross amount and position vary.
            Func<string, double, int, object> split = (beleg2, brutto, pos) => new
            {
                BU_SLPIT_GUID = Guid.NewGuid().ToString("N"), POS = pos, BRUTTO = brutto, GKONTO = 4400, KOST1 = "", KOST2 = "", KOSTMENGE = "", BELEGFELD2 = beleg2, SL_BU = "9"
            };
            // Sets the invoice number first so the auto-split save can be checked to keep it.
            Call("SPU", save, new { DocIndexInfos = new[] { new { DicKey = "Belegfeld 1", DicValue = "R-9" } } });

            // A body with only SplitInfos stores the lines; they read back in position order A, B.
            Call("SPU", save, new { SplitInfos = new[] { split("A", 70, 1), split("B", 49, 2) } });
            Assert.Equal(new[] { "A", "B" }, Values(Call("SPU", "api/cap/CapIndex/GetIndexFieldData/" + docs[0])["ResultObject"]["SplitInfos"], "BELEGFELD2"));

            // With WFAutoSplit one line goes onto the main index: its Belegfeld 2 there, the invoice number stays.
            TestHost.SysPara("WFAutoSplit", 1);
            try
            {
                // With the parameter set, saving a single line is still reported as a success.
                Assert.True((bool)Call("SPU", save, new { SplitInfos = new[] { split("C", 119, 1) } })["ResultObject"]["Result"]["Result"]);
            }
            finally
            {
                // Deleting the parameter makes split saves in other tests keep their lines as
                // lines.
                TestHost.Sql("delete from SYSPARA_ where NAME = 'WFAutoSplit'");
            }
            JToken main = Call("SPU", "api/cap/CapIndex/GetIndexFieldData/" + docs[0])["ResultObject"]["BuMainInfoBase"];
            // Besides Belegfeld 2, the line's gross 119 and account 4400 are expected in BRUTTO
            // and GKONTO.
            Assert.Equal(new[] { "R-9", "C" }, new[] { (string)main["BELEGFELD1"], (string)main["BELEGFELD2"] });
            Assert.Equal(new[] { 119.0, 4400.0 }, new[] { (double)main["BRUTTO"], (double)main["GKONTO"] });
        }

        [Fact]
        public void SplitGridColumnsAndSplitMask()
        {
            MakeDatevMasks();
            string[] docs = MakeDocuments("SGU", "SGU_ARO");

            // The split grid column list takes no document and is checked key by key in display
            // order.
            JToken columns = Call("SGU", "api/cap/CapIndex/GetSplitColumnDefinition");
            Assert.Equal(new[] { "BU_SLPIT_GUID", "GKONTO", "GKONTO_BEZ_", "UKNR", "NETTO", "BRUTTO", "BRUTTOVIEW", "NETTOVIEW", "SH", "KOST1", "KOST_1_BEZ_", "BUTEXT", "ERSTELLT", "KUERZEL" },
                Values(columns, "key"));
            // The split mask follows its rows' YA order 10 to 50 and, like the main mask, leaves
            // the SYS_STRING_01 row out.
            Assert.Equal(new[] { "Gegenkonto", "Umsatz", "Kost 1", "Text", "Belegnr" },
                Values(Call("SGU", "api/cap/CapIndex/GetSplitIndexFieldDefinition/" + docs[0])["ResultObject"], "Name"));
        }

        /// <summary>
        /// Returned as a JObject so tests can change or remove single keys. The body has a main
        /// gross of 119,00, tax 19, account 4400-2 and the lines already booked as splitInfos, from
        /// which the open rest is computed.
        /// </summary>
        private static object SplitInput(string umsatz, string sh, params object[] splitInfos)
        {
            var input = new JObject { ["mainBrutto"] = "119,00", ["umsatz"] = umsatz, ["sh"] = sh, ["mwst"] = "19", ["bu"] = "9", ["gkonto"] = "4400-2",
                ["text"] = "Büro", ["splitInfos"] = JArray.FromObject(splitInfos) };
            // Each of sys_string_01 to 10 is padded with spaces; SYS_STRING_01 is expected back
            // trimmed to x.
            for (int i = 1; i <= 10; i++)
                input["sys_string_" + i.ToString("00")] = " x ";
            return input;
        }

        [Fact]
        public void SplitLineComputedFromGrossOrNetAndRestLeft()
        {
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME) values ('CSU', 'Clara Sommer')");
            string path = "api/cap/CapIndex/CalculateSplitEntry?docUID=CSDOC&wfUID=CSWF";

            // 119,00 equals the open rest of the main gross, so it is taken as gross: 119 / 1.19 =
            // 100 net and 19 tax.
            JToken gross = Call("CSU", path, SplitInput("119,00", "S"))["ResultObject"];
            Assert.Equal(new[] { 100.0, 119.0, 19.0 }, new[] { (double)gross["NETTO"], (double)gross["BRUTTO"], (double)gross["MWST"] });
            // After this line the proposal for the next one is 0,00 on side H; the account keeps
            // only the part before the dash (4400-2 gives 4400), and POS is 1 because no line
            // exists yet.
            Assert.Equal(new[] { "H", "0,00", "4400", "x", "Clara Sommer (CSU)", "1" },
                new[] { (string)gross["umsatzValue"]["SH"], (string)gross["umsatzValue"]["Umsatz"], (string)gross["GKONTO"], (string)gross["SYS_STRING_01"], (string)gross["FULLNAME"], (string)gross["POS"] });
            // No UKNR is expected on the result for this input.
            Assert.Null((int?)gross["UKNR"]);

            // 50,00 does not close the rest of 119,00 - 30,00: it is the net amount; H books it negative.
            JToken net = Call("CSU", path, SplitInput("50,00", "H", new { BRUTTO = 30.0 }))["ResultObject"];
            // As net, 50 × 1.19 = 59.5 gross; H makes NETTO -50 and BRUTTO -59.5, BRUTTOVIEW shows
            // 59.5 without sign, and POS 2 follows the one booked line.
            Assert.Equal(new[] { -50.0, -59.5, 59.5, 2 }, new[] { (double)net["NETTO"], (double)net["BRUTTO"], (double)net["BRUTTOVIEW"], (double)net["POS"] });
            // The booked sum is 30 - 59.5 = -29.5, so the proposed rest is 119 + 29.5 = 148,50.
            Assert.Equal("148,50", (string)net["umsatzValue"]["Umsatz"]);

            // Lines go in the body and the main gross in the query: 119 - (50 - 1) = 70, proposed
            // on side S.
            JToken rest = Call("CSU", "api/cap/CapIndex/CalcSumRest?mainBrutto=119,00", new[] { new { BRUTTO = 50.0 }, new { BRUTTO = -1.0 } });
            Assert.Equal(new[] { "S", "70,00" }, new[] { (string)rest["SH"], (string)rest["Umsatz"] });

            // A server thread with another culture than the configured (German) one: 119.00 is gross, its net 100.
            JObject english = (JObject)SplitInput("119.00", "S");
            // The main gross is written in the same point form so both amounts are read under one
            // culture.
            english["mainBrutto"] = "119.00";
            // The process-wide default for new threads gives the server's threads en-US; resetting
            // it to null in finally restores the framework default for later tests.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            try
            {
                Assert.Equal(100.0, (double)Call("CSU", path, english)["ResultObject"]["NETTO"]);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            JObject noText = (JObject)SplitInput("1,00", "S");
            noText.Remove("sys_string_05");
            // Without sys_string_05 the calculation fails, yet the status is still 200: the error
            // message is filled and ResultObject is null.
            JToken error = Call("CSU", path, noText);
            Assert.NotNull((string)error["Error"]["ErrorMsg"]);
            Assert.Null((string)error["ResultObject"]);
        }
    }
}
