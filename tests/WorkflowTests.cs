/*
 * Integration tests that drive the workflow service over HTTP and seed its database directly
 * through TestHost's ODBC helpers. Each test builds its own workflow with fresh random ids, so
 * rows from other tests or earlier runs do not match its queries. Send makes a new client and
 * token for the given short name on every request, and Call also asserts status 200 and unwraps
 * the ResultObject member of the JSON answer. Participants pass the user list as sKennung, encoded
 * by Kennung.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The workflow service (api/wf/...): a document in a workflow of two steps (user A answered, user B open) over
    /// the template fields Kommentar (required names Belegfeld 1, Umsatz), Kostenstelle (list), Notiz (tall),
    /// Hinweis (shows its value) and a hidden field.
    /// </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Generated ids of one seeded workflow: the folder (SYS_DMS_HEFT row), the workflow
        /// instance, and the short names of the two participants.
        /// </summary>
        private class Wf
        {
            public string Doc, Id, A, B;
        }

        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, upper-cased, to the prefix, e.g. "WF"
        /// gives something like "WF3F2A9C1B".
        /// </summary>
        private static string Id(string p) => p + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

        /// <summary>
        /// For each of the five fields, seeds a data field, a template field at position i + 1, A's
        /// step and B's step, then adds the required-field rows. The default ARO is the one the
        /// invoice mask test expects back in its results.
        /// </summary>
        private static Wf NewWorkflow(string aro = "MANDANTEN:00004711:RECHNUNGEN")
        {
            var wf = new Wf { Doc = Id("WD"), Id = Id("WF"), A = Id("A"), B = Id("B") };
            string template = Id("T");
            // The capture test relies on ZIELARO to choose which FELDER rows
            // GetMainIndexFieldDefinition returns.
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, NAME, POS, ZIELARO) values (?, 'Rechnung', 1, ?)", wf.Doc, aro);
            string[] names = { "Kommentar", "Kostenstelle", "Notiz", "Hinweis", "Intern" };
            // Parallel to names: the list field is ART 9, the tall field ART 100, and ART 102 is
            // the one whose value is shown. Intern (i == 4) gets FIELDTYPE 1 and is the hidden
            // field, left out of the definition but present in the index data.
            int[] arts = { 4, 9, 100, 102, 4 };
            for (int i = 0; i < names.Length; i++)
            {
                string df = wf.Id + "_" + names[i];
                TestHost.Sql("insert into WFDataFields (SYS_ID, ART, LABEL, NAME, FIELDTYPE, ARCFIELD) values (?, ?, ?, ?, ?, ?)",
                    df, arts[i], names[i] + ":", names[i], i == 4 ? 1 : 4, i == 1 ? "Kostenstelle" : "");
                TestHost.Sql("insert into WFTemplateFields (TEMPLATE_ID, FIELD_ID, POS) values (?, ?, ?)", template, df, i + 1);
                // A's step has ASK 1 with the value "von A"; with it A counts as having answered.
                TestHost.Sql("insert into WFSTEPS (WF_ID, DOC_ID, DF_ID, DF_VALUE, ASK, TEMPLATE_ID, KUERZEL, EXECUTIONTYP) values (?, ?, ?, ?, 1, ?, ?, 2)",
                    wf.Id, wf.Doc, df, "von A", template, wf.A);
                // B's step has ASK 0, so it is open. Only Hinweis carries a value, which the form
                // later shows.
                TestHost.Sql("insert into WFSTEPS (WF_ID, DOC_ID, DF_ID, DF_VALUE, ASK, TEMPLATE_ID, KUERZEL, EXECUTIONTYP) values (?, ?, ?, ?, 0, ?, ?, 2)",
                    wf.Id, wf.Doc, df, i == 3 ? "Bitte prüfen" : "", template, wf.B);
            }
            // Three rows in one statement, with parameters in pairs: Belegfeld 1 and Umsatz on
            // Kommentar, and Firma on Notiz. Firma reappears as the required field of the main
            // index.
            TestHost.Sql("insert into WF_PFLICHTFELDER (TEMPLATE_ID, DATAFIELD_ID, FELDNAME) values (?, ?, 'Belegfeld 1'), (?, ?, 'Umsatz'), (?, ?, 'Firma')",
                template, wf.Id + "_Kommentar", template, wf.Id + "_Kommentar", template, wf.Id + "_Notiz");
            return wf;
        }

        /// <summary>
        /// Sends a GET when body is null and a JSON POST otherwise, blocking on .Result. The path
        /// is relative to api/wf/WFIndex/.
        /// </summary>
        private static HttpResponseMessage Send(string kuerzel, string path, object body = null)
        {
            HttpClient client = TestHost.Client("URL_WORKFLOW_SERVICE", TestHost.Token(kuerzel));
            return body == null ? client.GetAsync("api/wf/WFIndex/" + path).Result
                : client.PostAsync("api/wf/WFIndex/" + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        }

        /// <summary>
        /// Puts status and body in the failure message, so a failing call shows the server's
        /// answer.
        /// </summary>
        private static JToken Call(string kuerzel, string path, object body = null)
        {
            HttpResponseMessage response = Send(kuerzel, path, body);
            string content = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + ": " + content);
            return JToken.Parse(content)["ResultObject"];
        }

        /// <summary>
        /// Turns the user list into bytes with Encoding.Default, then Base64, then URL-escapes it,
        /// because Base64 may contain + / =. "AB" becomes "QUI=" and then "QUI%3D".
        /// </summary>
        private static string Kennung(string users) => Uri.EscapeDataString(Convert.ToBase64String(Encoding.Default.GetBytes(users)));

        /// <summary>
        /// Casting a missing key gives null, which the VALUE check relies on.
        /// </summary>
        private static string[] Values(JToken array, string key) => array.Select(t => (string)t[key]).ToArray();

        [Fact]
        public void QuestionFormOfTheInvitedUser()
        {
            Wf wf = NewWorkflow();
            TestHost.Sql("insert into CMB_KOSTENSTELLE (ENTRY) values ('4711 Vertrieb'), ('4712 Einkauf')");

            // B holds the open step, so B gets the question form.
            JToken form = Call(wf.B, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(wf.B)}");
            // The hidden field Intern is left out.
            Assert.Equal(new[] { "Kommentar", "Kostenstelle", "Notiz", "Hinweis" }, Values(form, "Name"));
            // Only Kommentar's two required names appear here; Firma belongs to Notiz.
            Assert.Equal(new[] { "Belegfeld 1", "Umsatz" }, form[0]["PflichtFelder"].ToObject<string[]>());
            Assert.Contains("4712 Einkauf", form[1]["LIST_ENTRIES"].ToObject<string[]>());
            // 45 px a row; the tall field (ART 100) reaches 515 px further down; only ART 102 shows its value.
            Assert.Equal(new[] { 0, 45, 90, 672 }, form.Select(f => (int)f["YA"]).ToArray());
            // Each YE is YA + 22, except the tall Notiz: 90 + 22 + 515 = 627. Hinweis then starts
            // one row later, at 627 + 45 = 672.
            Assert.Equal(new[] { 22, 67, 627, 694 }, form.Select(f => (int)f["YE"]).ToArray());
            Assert.Equal(new[] { null, null, null, "Bitte prüfen" }, Values(form, "VALUE"));
            // DMSExecutionType mirrors EXECUTIONTYP 2 of the seeded steps.
            Assert.Equal(new[] { 10, 304, 2 }, new[] { (int)form[0]["XA"], (int)form[0]["XE"], (int)form[0]["DMSExecutionType"] });

            // A has already answered, so A's form is empty.
            Assert.Empty(Call(wf.A, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(wf.A)}"));
            // A user outside the workflow is refused with 401, not given an empty form.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("OUTSIDER", $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung("OUTSIDER")}").StatusCode);

            // The arc fields come from FELDER rows under ARO 'WF_ARO'.
            TestHost.Sql("insert into FELDER (ARO, NAME) values ('WF_ARO', 'Vorgangsnummer')");
            Assert.Contains("Vorgangsnummer", Call(wf.B, "GetArcFields").ToObject<string[]>());
        }

        [Fact]
        public void InvitedAliasAnswersForTheSubmitter()
        {
            Wf wf = NewWorkflow();
            string alias = Id("AL");
            // Maps the alias to B as submitter for this workflow instance only.
            TestHost.Sql("insert into WFINVITED_ALIASES (WF_INSTANCEID, ALIAS_ID, SUBMITTER_ID) values (?, ?, ?)", wf.Id, alias, wf.B);

            Assert.Equal(4, Call(alias, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(alias)}").Count());
            // The user list may also name an unknown user before the alias.
            Assert.Equal(4, Call(alias, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung("NOBODY," + alias)}").Count());
            JToken infos = Call(alias, $"GetIndexFieldData?sHeftId={wf.Doc}&sKennung={Kennung(alias)}")["WFIndexInfos"];
            // The index data holds all five fields, the hidden one included.
            Assert.Equal(5, infos.Count());
            // Posting the data back as the alias answers B's step, so B's form is empty
            // afterwards.
            Call(alias, "SaveCapIndex/" + wf.Doc, new JObject { ["WFIndexInfos"] = infos });
            Assert.Empty(Call(wf.B, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(wf.B)}"));
        }

        [Fact]
        public void AnswersAndIndexSavedAndReadBack()
        {
            Wf wf = NewWorkflow();
            // The history entry that the index data and GetDocHistoryData must both return.
            TestHost.Sql("insert into SYS_DMS_HISTORY (GUID, WF_ID, KUERZEL, DOC_ID, TIME_STEMP, ANMERKUNG, ENTRYTYPE, WF_PROCESSTYPE) values (?, ?, ?, ?, '2024-06-03 09:00', 'gestartet', 0, 1)",
                Guid.NewGuid().ToString("N"), wf.Id, wf.A, wf.Doc);
            string data = $"GetIndexFieldData?sHeftId={wf.Doc}&sKennung={Kennung(wf.B)}";

            JToken before = Call(wf.B, data);
            Assert.Equal(5, before["WFIndexInfos"].Count());
            Assert.Equal("gestartet", (string)before["WfHistoryInfos"][0]["TEXT"]);
            JArray answers = (JArray)before["WFIndexInfos"];
            answers[0]["VALUE"] = "erledigt";
            var idx = new JObject { ["DocIndexInfos"] = JArray.FromObject(new[] { new { DicKey = "Firma", DicValue = "ACME" } }), ["WFIndexInfos"] = answers };
            // Another participant posting B's answers does not answer B's steps.
            Call(wf.A, "SaveCapIndex/" + wf.Doc, idx);
            // A's post left B's step open.
            Assert.Equal(4, Call(wf.B, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(wf.B)}").Count());
            JToken saved = Call(wf.B, "SaveCapIndex/" + wf.Doc, idx);
            Assert.True((bool)saved["Result"], saved.ToString());

            JToken after = Call(wf.B, data);
            Assert.Equal("erledigt", (string)after["WFIndexInfos"].Single(i => (string)i["Name"] == "Kommentar")["VALUE"]);
            Assert.Equal("ACME", (string)after["DocIndexInfos"].Single(i => (string)i["DicKey"] == "Firma")["DicValue"]);
            Assert.Empty(Call(wf.B, $"GetIndexFieldDefinition?sHeftId={wf.Doc}&sKennung={Kennung(wf.B)}"));
            Assert.Equal("gestartet", (string)Call(wf.B, "GetDocHistoryData?docUID=" + wf.Doc)[0]["TEXT"]);

            // The check turns true only once a SYS_BU_SPLIT row exists for this folder and user.
            Assert.False((bool)Call(wf.B, "checkexistingsplitsforuser?sHeftID=" + wf.Doc));
            TestHost.Sql("insert into SYS_BU_SPLIT (BU_SLPIT_GUID, HEFT_ID, POS, KUERZEL) values (?, ?, 1, ?)", Guid.NewGuid().ToString("N"), wf.Doc, wf.B);
            Assert.True((bool)Call(wf.B, "checkexistingsplitsforuser?sHeftID=" + wf.Doc));
        }

        /// <summary>
        /// Replaces the mask rows for name, so repeated runs do not pile up rows. Field i spans YA
        /// = 50 - 10i to YE = 70 - 10i, so later fields sit higher: for ("Gegenkonto", "Umsatz"),
        /// Gegenkonto is at 50..70 and Umsatz at 40..60.
        /// </summary>
        private static void Mask(string name, params string[] fields)
        {
            TestHost.Sql("delete from FIB_ERFASSUNGSMASKEN where ERFASSUNGSNAME = ?", name);
            for (int i = 0; i < fields.Length; i++)
                TestHost.Sql("insert into FIB_ERFASSUNGSMASKEN (ERFASSUNGSNAME, NAME, XA, XE, YA, YE) values (?, ?, 100, 200, ?, ?)", name, fields[i], 50 - i * 10, 70 - i * 10);
        }

        [Fact]
        public void CaptureMasksOfTheForm()
        {
            string aro = Id("ARO");
            Wf invoice = NewWorkflow(), plain = NewWorkflow(aro);
            // Firma is at the top (YA 10), then Datum (40), then SYS_STRING_01 (70). The main
            // index returns only Firma and Datum.
            TestHost.Sql("insert into FELDER (ARO, NAME, XA, XE, YA, YE) values (?, 'Datum', 10, 100, 40, 60), (?, 'Firma', 10, 100, 10, 30), (?, 'SYS_STRING_01', 10, 100, 70, 90)",
                aro, aro, aro);
            Mask("DatevSplit", "Gegenkonto", "Umsatz");
            Mask("WFBelegkostenerfassung", "Belegdatum", "Kosten");
            Mask("WFT_Mask", "Eins", "Zwei", "SYS_DATUM_01");

            // The folder's fields for a participant who owns no stack; Firma is a required field of the template.
            JToken main = Call(plain.B, "GetMainIndexFieldDefinition/" + plain.Doc);
            // Top to bottom, matching the YA values.
            Assert.Equal(new[] { "Firma", "Datum" }, Values(main, "Name"));
            Assert.Equal(new[] { true, false }, main.Select(f => (bool)f["IsPflichtField"]).ToArray());
            Assert.Equal(HttpStatusCode.Unauthorized, Send("OUTSIDER", "GetMainIndexFieldDefinition/" + plain.Doc).StatusCode);
            // A fresh ARO with no FELDER rows gives an empty list.
            Wf bare = NewWorkflow(Id("ARO"));
            Assert.Empty(Call(bare.B, "GetMainIndexFieldDefinition/" + bare.Doc));

            // Fields come back ordered by their top edge, the reverse of the order Mask inserted
            // them.
            Assert.Equal(new[] { "Umsatz", "Gegenkonto" }, Values(Call(invoice.B, "GetRechnungsErfassungSplitIndexFieldDefinition/" + invoice.Doc), "Name"));
            Assert.Equal(new[] { "Umsatz", "Gegenkonto" }, Values(Call(invoice.B, "GetSplitIndexFieldDefinition/" + invoice.Doc), "TAG"));
            JToken kosten = Call(invoice.B, "GetBelegkostenErfassungSplitIndexFieldDefinition/" + invoice.Doc);
            Assert.Equal(new[] { "Kosten", "Belegdatum" }, Values(kosten, "Name"));
            // The mask's 100..200 comes back as 118..238, and the ARO is the folder's ZIELARO.
            Assert.Equal(new object[] { 118, 238, "MANDANTEN:00004711:RECHNUNGEN" }, new object[] { (int)kosten[0]["XA"], (int)kosten[0]["XE"], (string)kosten[0]["ARO"] });
            // SYS_DATUM_01 is not in the result.
            Assert.Equal(new[] { "Zwei", "Eins" }, Values(Call(invoice.B, $"GetMaskIndexFieldDefinition?docUID={invoice.Doc}&sMaskName=WFT_Mask"), "Name"));
        }

        [Fact]
        public void PhotoFromThePairedScanAppAddedAsPage()
        {
            Wf wf = NewWorkflow();
            // Both sides use the same client session; box is the message exchange between app and
            // web client.
            string session = Guid.NewGuid().ToString("N"), box = "api/auth/FileTransfer/";
            HttpClient web = TestHost.Client("URL_WORKFLOW_SERVICE", TestHost.Token(wf.B));
            // The upload endpoint requires this role; the web client's token lacks it and gets 401
            // at the end.
            HttpClient app = TestHost.Client("URL_WORKFLOW_SERVICE", TestHost.Token(wf.B, "web_scan_app_confirmed"));
            byte[] photo;
            // A 400 × 300 dark picture with a white 200 × 180 sheet in it stands in for the photo.
            using (Bitmap bmp = new Bitmap(400, 300))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.DarkSlateGray);
                    g.FillRectangle(Brushes.White, 100, 60, 200, 180);
                }
                bmp.Save(ms, ImageFormat.Png);
                photo = ms.ToArray();
            }
            var form = new MultipartFormDataContent { { new ByteArrayContent(photo), "file", "foto.png" } };

            // The paired web client answers the app's upload request with the workflow and document.
            Task<HttpResponseMessage> upload = app.PostAsync($"api/wf/webscan/AddFile2WorkflowMobile?clientSession={session}&dewarpRect=[]&imageColorMode=0", form);
            // The upload is not awaited yet, so the web side can first read its UPLOAD_REQUEST,
            // reading from message id 0.
            JToken request = JToken.Parse(web.GetStringAsync(box + $"GetMessage?clientSession={session}&lastMsgUID=0").Result);
            Assert.Equal("UPLOAD_REQUEST", (string)request["message"]);
            // The web client answers with the workflow and document ids. Only after this does the
            // test wait on the upload.
            web.GetAsync(box + $"PutMessage?clientSession={session}&message=" + Uri.EscapeDataString($"sWfID={wf.Id}&sDocID={wf.Doc}")).Wait();
            HttpResponseMessage response = upload.Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.Content.ReadAsStringAsync().Result);
            Assert.True((bool)JToken.Parse(response.Content.ReadAsStringAsync().Result)["ResultObject"]);
            // Reading after the request's msgUID returns the next message, the completion.
            JToken completed = JToken.Parse(web.GetStringAsync(box + $"GetMessage?clientSession={session}&lastMsgUID={request["msgUID"]}").Result);
            Assert.Equal("UPLOAD_COMPLETED", (string)completed["message"]);

            // The sheet, straightened out of the photo, is the document's new page as TIFF.
            var ctx = UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings().BaseSystemContext;
            string[] pages;
            using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
            {
                con.Open();
                // The document should now have exactly one page, which Single asserts.
                pages = UAManagement.Capture.Document.GetPageIDs(wf.Doc, con);
            }
            var file = Uniarchiv.UACommonUD.CPage.GetFromId(ctx, pages.Single()).DocFile;
            Assert.Equal("foto(png).tif", file.Data.DATEINAME);
            using (Image page = Image.FromFile(file.DirectAccess().FullName))
                Assert.Equal(new[] { ImageFormat.Tiff.Guid.ToString(), "True" }, new[] { page.RawFormat.Guid.ToString(), (page.Width < 300 && page.Height < 250).ToString() });

            // Without a file there is nothing to add.
            HttpResponseMessage empty = app.PostAsync($"api/wf/webscan/AddFile2WorkflowMobile?clientSession={session}&dewarpRect=[]&imageColorMode=0", new StringContent("")).Result;
            // The call still succeeds, but ResultObject is false.
            Assert.False((bool)JToken.Parse(empty.Content.ReadAsStringAsync().Result)["ResultObject"]);
            // Same upload with the web client's token, which has no web_scan_app_confirmed role.
            Assert.Equal(HttpStatusCode.Unauthorized, web.PostAsync($"api/wf/webscan/AddFile2WorkflowMobile?clientSession={session}&dewarpRect=[]&imageColorMode=0", form).Result.StatusCode);
        }
    }
}
