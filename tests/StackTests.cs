/*
 * Drives the capture service's stack endpoints over HTTP, then checks their effects in the
 * database and in the page files under DEF_DATA. xUnit builds a new instance for each test, so the
 * constructor gives every test its own random user, stack and client company number, and Send
 * appends that stack ID to every route. Tests create their trees through Upload, several through
 * Build, which records node IDs in a fixed order that the tests index into. Results are read back
 * through Rows, Tree, Pos and StoredFile.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The capture stacks (api/cap/stack): each test works in a stack of its own user.</summary>
    public class StackTests
    {
        /// <summary>
        /// Each test instance gets a fresh user code, S plus eight hex digits, so stacks, filters
        /// and preferences from other tests don't mix.
        /// </summary>
        private readonly string _user = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _stack = Guid.NewGuid().ToString("N");
        /// <summary>
        /// A random client company number from 1000 to 999998; getstacks relies on it to find only
        /// this test's stack.
        /// </summary>
        private readonly int _mand = new Random().Next(1000, 999999);
        /// <summary>
        /// Root folder of the stored files: page files lie under its Pages folder and templates
        /// under its Vorlagen folder.
        /// </summary>
        private static readonly string DefData = ConfigurationManager.AppSettings["DEF_DATA"];

        public StackTests()
        {
            // Creates the stack for this user and company, named Eingang; the description test
            // reads that name back.
            TestHost.Sql("insert into SYS_STAPEL (ID, BETRIEBNR, KANZLEI, MANDNR, MODUL, USER_ID, NAME, ERSTELLT, ERSTELLER, ART) values (?, 1, 1, ?, 0, ?, 'Eingang', ?, ?, 0)",
                _stack, _mand, _user, DateTime.Now, _user);
            // The NAME given here is what the page and document descriptions report as creator.
            // The password starts empty, and the archive test sets a value later.
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME, PASSWORT) values (?, ?, '')", _user, "Erika " + _user);
        }

        private HttpResponseMessage Send(HttpMethod method, string route, object body = null, string user = null)
        {
            // Every route gets the test's stack as sStackID. It is joined with & when the route
            // already has a query and with ? otherwise.
            var request = new HttpRequestMessage(method, "api/cap/stack/" + route + (route.Contains("?") ? "&" : "?") + "sStackID=" + _stack);
            // Ready HttpContent, such as a multipart upload, is sent as it is; any other body is
            // serialised to JSON.
            if (body is HttpContent)
                request.Content = (HttpContent)body;
            else if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // A different user can be passed to check refusals; otherwise the token belongs to
            // this test's user.
            return TestHost.Client("URL_CAPTURE_SERVICE", TestHost.Token(user ?? _user)).SendAsync(request).Result;
        }

        /// <summary>The ObservableResult of a call that must succeed.</summary>
        private JObject Call(HttpMethod method, string route, object body = null)
        {
            HttpResponseMessage response = Send(method, route, body);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, route + ": " + response.StatusCode + " " + text);
            return JObject.Parse(text);
        }

        private JToken Get(string route)
        {
            JObject result = Call(HttpMethod.Get, route);
            // Endpoints answer with either a single ResultObject or a ResultObjectCollection, and
            // whichever is not null is returned.
            return result["ResultObject"].Type != JTokenType.Null ? result["ResultObject"] : result["ResultObjectCollection"];
        }

        private JToken Post(string route, object body)
        {
            JObject result = Call(HttpMethod.Post, route, body);
            return result["ResultObject"].Type != JTokenType.Null ? result["ResultObject"] : result["ResultObjectCollection"];
        }

        /// <summary>
        /// Runs a query over ODBC against the database the service uses and returns every row as an
        /// object array in column order.
        /// </summary>
        private static List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
            using (var cmd = new OdbcCommand(sql, con))
            {
                con.Open();
                // ODBC binds parameters to the ? marks by position, so the generated names only
                // need to differ.
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value);
                using (OdbcDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>A grey picture, or a white page with the text printed at (40, 60) in 36 pt.</summary>
        private static byte[] Picture(int width, int height, ImageFormat format, string text = null)
        {
            using (var bmp = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (var font = new Font("DejaVu Sans", 36))
                {
                    g.Clear(text == null ? Color.LightGray : Color.White);
                    if (text != null)
                        g.DrawString(text, font, Brushes.Black, 40, 60);
                }
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        private static byte[] TwoPageTiff()
        {
            // The two-page TIFF is read from the data folder three levels above the test output
            // directory.
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", "TwoPages.tif"));
        }

        /// <summary>Uploads the files into the stack (3), a folder (2) or a document (1); the new tree nodes.</summary>
        private JArray Upload(string destId, int nodeType, params KeyValuePair<string, byte[]>[] files)
        {
            // Each file goes as a form part named file with its own file name, which reappears in
            // the page names the tests check.
            var content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, byte[]> file in files)
                content.Add(new ByteArrayContent(file.Value), "file", file.Key);
            // For an upload into the stack, the returned nodes start with the new folder, followed
            // by each document and then its page. For two one-page files, nodes [1] and [3] are
            // documents and [2] and [4] are their pages.
            return (JArray)Post("uploadfiles?sStapelID=" + _stack + "&sDestID=" + destId + "&sARO=&addFileDestination=" + nodeType, content);
        }

        private static KeyValuePair<string, byte[]> F(string name, byte[] bytes)
        {
            return new KeyValuePair<string, byte[]>(name, bytes);
        }

        private string NewFolder()
        {
            return (string)Get("createfolder")[0];
        }

        /// <summary>Documents (ID, position) of the folder and their pages (ID, position, name) in order.</summary>
        private List<object[]> Tree(string folderId)
        {
            // The columns are 0 document ID, 1 document position, 2 page ID, 3 page position and 4
            // file name. The left joins keep a document without pages as one row whose page
            // columns are DBNull.
            return Rows(@"select h.ID, h.POS, p.SYS_ID, p.POS, d.DATEINAME from SYS_DMS_HEFT h left join SYS_DMS_PAGES p on p.HEFT_ID = h.ID
                left join SYS_DMS_DOC d on d.PAGE_ID = p.SYS_ID and d.ART = 0 where h.MAPPEN_ID = ? order by h.POS, p.POS", folderId);
        }

        /// <summary>
        /// Folder 1: document 1 (TwoPages_1, A), document 2 (TwoPages_2, B); folder 2: document 1 (TwoPages_1, C),
        /// document 2 (TwoPages_2). Returns the folder, document and page IDs in that order.
        /// </summary>
        private List<string> Build()
        {
            // The resulting IDs: ids[0] is folder 1. ids[1] is its first document, with pages
            // ids[2] and ids[3], and ids[4] its second, with pages ids[5] and ids[6]. ids[7] is
            // folder 2. ids[8] is its first document, with pages ids[9] and ids[10], and ids[11]
            // its second, with page ids[12].
            var ids = new List<string>();
            foreach (string[] names in new[] { new[] { "A", "B" }, new[] { "C" } })
            {
                JArray nodes = Upload("", 3, F("TwoPages.tif", TwoPageTiff()));
                ids.Add((string)nodes[0]["ID"]);
                for (int i = 0; i < 2; i++)
                {
                    // Node 1 + 2i is a document and node 2 + 2i its page, in the order the stack
                    // upload returns them.
                    string doc = (string)nodes[1 + 2 * i]["ID"];
                    ids.Add(doc);
                    ids.Add((string)nodes[2 + 2 * i]["ID"]);
                    // Only as many documents get an extra PNG page as there are names, so the
                    // second document of folder 2 keeps a single page.
                    if (i < names.Length)
                        ids.Add((string)Upload(doc, 1, F(names[i] + ".png", Picture(20, 10, ImageFormat.Png)))[0]["ID"]);
                }
            }
            return ids;
        }

        private object Window(int endFolder, int endDoc, int endPage, params object[] exclude)
        {
            // The window starts at folder 1 and position 0 for documents and pages. With end
            // values 2, 0, 0 all seven pages of the built tree come back, while 2, 1, 1 stops at
            // folder 2, document 1, page 1.
            return new
            {
                START_POS_MAPPE = 1, END_POS_MAPPE = endFolder, START_POS_HEFT = 0, END_POS_HEFT = endDoc, START_POS_PAGE = 0, END_POS_PAGE = endPage,
                BETRIEBNR = 1, KANZLEI = 1, MANDNR = _mand, MODUL = 0, USER = _user, STAPEL_ID = _stack, EXCLUDEARRAY = exclude
            };
        }

        [Fact]
        public void BrowseStacksAndTree()
        {
            List<string> ids = Build();
            // The random company number makes this test's stack the only one the query finds.
            JToken stacks = Post("getstacks", new { MANDNR = _mand, KANZLEI = 1, BETRIEBNR = 1, MODUL = 0 });
            Assert.Equal(_stack, (string)stacks.Single()["ID"]);

            JToken rows = Post("getrealnodedata", Window(2, 0, 0));
            // PAGE_POS_ID joins the folder, document and page positions with semicolons; the seven
            // pages come in tree order.
            Assert.Equal(new[] { "1;1;1", "1;1;2", "1;2;1", "1;2;2", "2;1;1", "2;1;2", "2;2;1" }, rows.Select(r => (string)r["PAGE_POS_ID"]));
            // An uploaded PNG page is named after its file, with (png) added and a .tif extension.
            Assert.Equal(new[] { "TwoPages_1.tif", "A(png).tif" }, rows.Take(2).Select(r => (string)r["PAGE"]));
            Assert.Equal(ids[0], (string)rows[0]["MAPPE_ID"]);
            Assert.False((bool)rows[0]["HAS_FULLTEXT"]);

            Assert.Equal(new[] { "1;1;1", "1;1;2", "1;2;1", "1;2;2", "2;1;1" }, Post("getrealnodedata", Window(2, 1, 1)).Select(r => (string)r["PAGE_POS_ID"]));
            // Excluding folder 1, document 2 with page -1 drops only 1;2;2. Excluding folder 1
            // with document -1 leaves only 1;1;1 of folder 1.
            Assert.Equal(new[] { "1;1;1", "1;1;2", "1;2;1", "2;1;1", "2;1;2", "2;2;1" },
                Post("getrealnodedata", Window(2, 0, 0, new { FOLDER_POS = 1, DOC_POS = 2, PAGE_POS = -1 })).Select(r => (string)r["PAGE_POS_ID"]));
            Assert.Equal(new[] { "1;1;1", "2;1;1", "2;1;2", "2;2;1" },
                Post("getrealnodedata", Window(2, 0, 0, new { FOLDER_POS = 1, DOC_POS = -1, PAGE_POS = -1 })).Select(r => (string)r["PAGE_POS_ID"]));

            // A folder ID given with node type 0 yields a null collection.
            Assert.Equal(JTokenType.Null, Call(HttpMethod.Get, "getdummystackrange?sID=" + ids[0] + "&nNodeType=0")["ResultObjectCollection"].Type);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // PostgreSQL's pg_stat_activity counts the connections to the current database. Three
            // description calls must add fewer than three to the count taken before them.
            string connections = "select count(*) from pg_stat_activity where datname = current_database()";
            int open = (int)Rows(connections)[0][0];
            for (int i = 0; i < 3; i++)
                Get("getstackdescriptions");
            Assert.True((int)Rows(connections)[0][0] < open + 3, "connections left open");
            // A token for a different user is refused with 401 for the same window.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "getrealnodedata", Window(2, 0, 0), "X" + _user).StatusCode);
        }

        [Fact]
        public void DescribeNodes()
        {
            List<string> ids = Build();
            // ids[3] is page A, the second page of its document.
            JToken page = Get("getpagedescriptions?sPageID=" + ids[3]);
            Assert.Equal(2, (int)page["POS"]);
            Assert.Equal("A(png).tif", (string)page["PDOC_NAME"]);
            Assert.Equal("tif", (string)page["PDOC_EXTENSION"]);
            Assert.Equal("Erika " + _user, (string)page["PDOC_CREATOR"]);
            // Keine is reported for a page without text or annotation.
            Assert.Equal("Keine", (string)page["PTXT_ID"]);
            Assert.Equal("Keine", (string)page["PANNO_ID"]);

            JToken doc = Get("getdocdescriptions?sDocID=" + ids[1]);
            Assert.Equal("Dokument", (string)doc["NAME"]);
            Assert.Equal(2, (int)doc["PAGE_COUNT"]);
            Assert.Equal("Keine", (string)doc["ARCHIVE_ID"]);
            Assert.Equal("Erika " + _user, (string)doc["CREATOR"]);

            JToken folder = Get("getfolderdescriptions?sFolderID=" + ids[0]);
            Assert.Equal(new[] { 2, 4 }, new[] { (int)folder["DOC_COUNT"], (int)folder["PAGE_COUNT"] });

            JToken stack = Get("getstackdescriptions");
            // The counts cover the whole stack: two folders, four documents and seven pages.
            Assert.Equal(new object[] { "Eingang", "NORMAL", 2, 4, 7 },
                new object[] { (string)stack["NAME"], (string)stack["TYPE"], (int)stack["FOLDER_COUNT"], (int)stack["DOC_COUNT"], (int)stack["PAGE_COUNT"] });
        }

        [Fact]
        public void StackFilterIsKeptPerUser()
        {
            JToken filter = Get("getstackfilter");
            // These are the defaults before anything is stored: -1 for the three states and 0 for
            // the signal light.
            Assert.Equal(new[] { -1, -1, -1, 0 }, new[] { "ARCHIVING_STATE", "EXPORTING_STATE", "EDITING_STATE", "SIGNALLIGHT_STATE" }.Select(k => (int)filter[k]));
            Assert.True((bool)Post("setstackfilter", new { ARCHIVING_STATE = 1, EXPORTING_STATE = 0, EDITING_STATE = -1, SIGNALLIGHT_STATE = 0 }));
            filter = Get("getstackfilter");
            Assert.Equal(new[] { 1, 0, -1, 0 }, new[] { "ARCHIVING_STATE", "EXPORTING_STATE", "EDITING_STATE", "SIGNALLIGHT_STATE" }.Select(k => (int)filter[k]));
            // The filter is kept per user, so a different user still reads the default -1.
            string other = Send(HttpMethod.Get, "getstackfilter", null, "X" + _user).Content.ReadAsStringAsync().Result;
            Assert.Equal(-1, (int)JObject.Parse(other)["ResultObject"]["ARCHIVING_STATE"]);
        }

        /// <summary>
        /// Parameters of one move: the target parent and position, then the source node with its
        /// current parent and position.
        /// </summary>
        private static object Move(string target, int targetPos, string source, string sourceParent, int sourcePos)
        {
            return new { TargetNodeID = target, TargetPos = targetPos, SourceNodeID = source, SourceNodeParentID = sourceParent, SourcePos = sourcePos };
        }

        private string Pos(string table, string id)
        {
            // Single fails the test unless exactly one row matches the ID.
            object[] row = Rows("select NAME, POS from " + table + " where ID = ?", id).Single();
            return row[0] + "@" + row[1];
        }

        /// <summary>The page image's stored file.</summary>
        private static string StoredFile(string pageId)
        {
            // The ART 0 row holds the page image, whose file is DEF_DATA/Pages/SYS_ID.EXTENSION.
            object[] item = Rows("select SYS_ID, EXTENSION from SYS_DMS_DOC where PAGE_ID = ? and ART = 0", pageId).Single();
            return DefData + "/Pages/" + item[0] + "." + item[1];
        }

        [Fact]
        public void RestructureRenameMoveMergeSplit()
        {
            List<string> ids = Build();
            // A new folder takes the next position, 3, after the two from Build, with a default
            // name starting with Mappe.
            string f3 = (string)Get("createfolder")[0];
            Assert.Matches("^Mappe .*@3$", Pos("SYS_MAPPEN", f3));
            Assert.True((bool)Get("renamenode?sUID=" + f3 + "&sNewName=Eingang%20M%C3%A4rz&sNodeType=MAPPE"));
            Assert.True((bool)Get("renamenode?sUID=" + ids[1] + "&sNewName=Rechnung&sNodeType=HEFTUNG"));
            Assert.True((bool)Get("renamenode?sUID=" + ids[3] + "&sNewName=Seite%20A&sNodeType=SEITE"));
            // Renaming the stack itself is refused, and so is a 101-character folder name.
            Assert.False((bool)Get("renamenode?sUID=" + _stack + "&sNewName=X&sNodeType=STAPEL"));
            Assert.False((bool)Get("renamenode?sUID=" + f3 + "&sNewName=" + new string('x', 101) + "&sNodeType=MAPPE"));
            Assert.Equal(new[] { "Eingang März@3", "Rechnung@1" }, new[] { Pos("SYS_MAPPEN", f3), Pos("SYS_DMS_HEFT", ids[1]) });
            // Renaming a page changes the file name the tree reports; ids[3] is the second page of
            // folder 1's first document.
            Assert.Equal("Seite A", Tree(ids[0])[1][4]);

            // NodeType 1 moves document ids[4] from position 2 in folder 1 to position 1 in the
            // new folder. NodeType 2 moves folder 2 to the front of the stack, so folder 1 shifts
            // to position 2 while the new folder stays at 3.
            Assert.True((bool)Post("movesingle", new { MovingParameters = Move(f3, 1, ids[4], ids[0], 2), NodeType = 1 }));
            Assert.True((bool)Post("movesingle", new { MovingParameters = Move(_stack, 1, ids[7], _stack, 2), NodeType = 2 }));
            Assert.Equal(new[] { "Dokument@1", "1", "2", "Eingang März@3" }, new[] { Pos("SYS_DMS_HEFT", ids[4]), Pos("SYS_MAPPEN", ids[7]).Split('@')[1], Pos("SYS_MAPPEN", ids[0]).Split('@')[1], Pos("SYS_MAPPEN", f3) });
            // NodeType 0 moves pages: both pages of ids[1] go to positions 1 and 2 of ids[8],
            // ahead of its own two pages, which become 3 and 4.
            Assert.True((bool)Post("movemulti", new { MovingParameters = new[] { Move(ids[8], 1, ids[2], ids[1], 1), Move(ids[8], 2, ids[3], ids[1], 2) }, NodeType = 0 }));
            Assert.Equal(new[] { "TwoPages_1.tif", "Seite A", "TwoPages_1.tif", "C(png).tif" }, Tree(ids[7]).Where(r => (string)r[0] == ids[8]).Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Tree(ids[7]).Where(r => (string)r[0] == ids[8]).Select(r => (int)r[3]));
            // ids[1] is left without pages and stays in folder 1 as a single row whose page
            // columns are DBNull.
            Assert.Equal(DBNull.Value, Tree(ids[0]).Single()[2]);

            // Merging page C (ids[10]) and page B (ids[6]) creates a document named Beleg at
            // position 2 of the new folder, with its pages in the posted order. ids[4] keeps only
            // its TIFF page.
            string merged = (string)Post("mergedocument?sFolderUID=" + f3, new[] { ids[10], ids[6] });
            Assert.Equal(new[] { "TwoPages_2.tif", "C(png).tif", "B(png).tif" }, Tree(f3).Select(r => (string)r[4]));
            Assert.Equal("Beleg@2", Pos("SYS_DMS_HEFT", merged));

            // Splitting returns one result per posted document. The merged document becomes two
            // one-page documents at positions 2 and 3. The three pages left in ids[8] become
            // one-page documents, and together with ids[11] they fill positions 1 to 4 of folder
            // 2.
            JToken split = Post("splitdocumentmulti", new[] { merged, ids[8], ids[1] });
            Assert.Equal(3, split.Count());
            Assert.Equal(new[] { "TwoPages_2.tif", "C(png).tif", "B(png).tif" }, Tree(f3).Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2, 3 }, Tree(f3).Select(r => (int)r[1]));
            Assert.All(Tree(ids[7]), r => Assert.Equal(1, (int)r[3]));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Tree(ids[7]).Select(r => (int)r[1]));
        }

        [Fact]
        public void DeletePagesDocumentsAndFolders()
        {
            List<string> ids = Build();
            // An index row on ids[1] lets the document delete be checked for removing index data
            // too.
            TestHost.Sql("insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values (?, 'Belegfeld 1', 'X')", ids[1]);
            // The stored file paths are read first, because the rows they come from are deleted
            // along with the pages.
            string first = StoredFile(ids[2]), second = StoredFile(ids[3]);
            Assert.True((bool)Get("deletepagenode?sPageUID=" + ids[2]));
            Assert.False(File.Exists(first));
            // Deleting ids[2] renumbers ids[3] to position 1.
            Assert.Equal(1, (int)Tree(ids[0])[0][3]);
            // The multi-delete endpoints return the IDs they removed.
            Assert.Equal(new[] { ids[5] }, Post("deletemultiplepagenodes", new[] { ids[5] }).Select(t => (string)t));
            Assert.Equal(new[] { 1, 1 }, Tree(ids[0]).Select(r => (int)r[3]));

            // Deleting ids[1] removes its remaining page file and its index rows, and moves ids[4]
            // up to position 1.
            Assert.True((bool)Get("deletedocnode?sDocUID=" + ids[1]));
            Assert.False(File.Exists(second));
            Assert.Empty(Rows("select * from SYS_INDEX where HEFT_ID = ?", ids[1]));
            Assert.Equal("Dokument@1", Pos("SYS_DMS_HEFT", ids[4]));
            Assert.Equal(new[] { ids[8] }, Post("deletemultipledocnodes", new[] { ids[8] }).Select(t => (string)t));
            Assert.Equal("Dokument@1", Pos("SYS_DMS_HEFT", ids[11]));

            // Deleting folder 1 moves folder 2 up to position 1. Once both are gone, no pages of
            // their documents remain and the stack counts no folders.
            Assert.True((bool)Get("deletefoldernode?sFolderUID=" + ids[0]));
            Assert.EndsWith("@1", Pos("SYS_MAPPEN", ids[7]));
            Assert.Equal(new[] { ids[7] }, Post("deletemultiplefoldernodes", new[] { ids[7] }).Select(t => (string)t));
            Assert.Empty(Rows("select * from SYS_DMS_PAGES where HEFT_ID in (?, ?, ?, ?)", ids[1], ids[4], ids[8], ids[11]));
            Assert.Equal(0, (int)Get("getstackdescriptions")["FOLDER_COUNT"]);
        }

        [Fact]
        public void RemoveBlankPagesBySizeLimit()
        {
            // A tiny PNG and a large PNG, each becoming its own document in a new folder.
            JArray nodes = Upload("", 3, F("leer.png", Picture(10, 10, ImageFormat.Png)), F("voll.png", Picture(300, 300, ImageFormat.Png)));
            string small = (string)nodes[2]["ID"], big = (string)nodes[4]["ID"];
            // The limit is one byte above the small stored file and must stay below the large one,
            // so only the small page falls under it.
            long limit = new FileInfo(StoredFile(small)).Length + 1;
            Assert.True(limit < new FileInfo(StoredFile(big)).Length);
            // The company preference and the user's size limit are seeded before the call. The
            // document IDs are posted, not the page IDs.
            TestHost.Sql("insert into SYS_MAND_PREF (MANDANT, KANZLEI, SCHLUESSEL, WERT) values (?, 1, 'LEERDOK', '-1')", _mand);
            TestHost.Sql("insert into SYS_USER_PREF (KUERZEL, SCHLUESSEL, WERT) values (?, 'LEERDOK_TIF', ?)", _user, limit.ToString());
            Assert.True((bool)Post("removeblankpages?nMandNr=" + _mand, new[] { (string)nodes[1]["ID"], (string)nodes[3]["ID"] }));
            // Only the large page is left in the folder.
            Assert.Equal(new[] { big }, Tree((string)nodes[0]["ID"]).Where(r => r[2] != DBNull.Value).Select(r => (string)r[2]));
        }

        [Fact]
        public void RotateAndDeskewPages()
        {
            string page = (string)Upload("", 3, F("quer.png", Picture(40, 10, ImageFormat.Png)))[2]["ID"];
            // Direction 1 turns the 40x10 page into 10x40, and the stored FILESIZE must match the
            // rewritten file.
            Assert.True((bool)Post("rotateandsavepages?nDirection=1", new[] { page }));
            using (Image img = Image.FromFile(StoredFile(page)))
                Assert.Equal(new Size(10, 40), img.Size);
            Assert.Equal(new FileInfo(StoredFile(page)).Length, (long)(int)Rows("select FILESIZE from SYS_DMS_DOC where PAGE_ID = ?", page)[0][0]);
            Assert.True((bool)Post("rotateandsavepages?nDirection=0", new[] { page }));
            // Direction 2 with an unknown ID among the posted pages answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, "rotateandsavepages?nDirection=2", new[] { page, "nix" }).StatusCode);
        }

        private static string[] Strings(JToken token)
        {
            return token.Select(t => (string)t).ToArray();
        }

        [Fact]
        public void DocumentStatesDuplicatesAndInvoiceNumber()
        {
            // A and B carry different printed invoice texts, while Kopie is a plain grey page.
            JArray nodes = Upload("", 3, F("A.png", Picture(700, 200, ImageFormat.Png, "Rechnung RE-4711")), F("B.png", Picture(700, 200, ImageFormat.Png, "Rechnung RE-4X7Y11")), F("Kopie.png", Picture(20, 10, ImageFormat.Png)));
            string a = (string)nodes[1]["ID"], b = (string)nodes[3]["ID"], c = (string)nodes[5]["ID"];
            // Empty state parameters leave a state unchanged. The second call keeps the FIBU state
            // set by the first, so B ends with archive and FIBU at 1 and DMS and GESP at 0. Each
            // call returns the posted IDs.
            Assert.Equal(new[] { b, c }, Strings(Post("setDocStateMulti?bNewStateArc=&bNewStateFibu=true&bNewStateDms=&bNewStateGesp=", new[] { b, c })));
            Assert.Equal(new[] { b, c }, Strings(Post("setDocStateMulti?bNewStateArc=true&bNewStateFibu=&bNewStateDms=&bNewStateGesp=false", new[] { b, c })));
            Assert.Equal(new object[] { 1, 1, 0, 0 }, Rows("select STAT_ARC, STAT_EXP_FIBU, STAT_EXP_DMS, STAT_GESP from SYS_DMS_HEFT where ID = ?", b).Single());
            // A was not posted and keeps archive state 0.
            Assert.Equal(0, (int)Rows("select STAT_ARC from SYS_DMS_HEFT where ID = ?", a)[0][0]);

            // All three documents get the same invoice number and date, but C gets a different
            // amount.
            foreach (string doc in new[] { a, b, c })
            {
                TestHost.Sql("insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values (?, 'Belegfeld 1', 'RE4711')", doc);
                TestHost.Sql("insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values (?, 'Datum', '01.03.2024')", doc);
                TestHost.Sql("insert into SYS_INDEX (HEFT_ID, FELDNAME, WERT) values (?, 'Umsatz', ?)", doc, doc == c ? "120,00" : "119,00");
            }
            // The duplicate check on A finds only B, the document with the same amount.
            Assert.Equal(new[] { b }, Get("checkfordoublettes?sDocID=" + a).Select(d => (string)d["HEFT_ID"]));

            // A's invoice number check succeeds and B's fails; A's page then has exactly one
            // SYS_DMS_DOC row of ART 1.
            Assert.True((bool)Get("checkinvoicenumber?sDocID=" + a));
            Assert.False((bool)Get("checkinvoicenumber?sDocID=" + b));
            Assert.Equal(1, Rows("select * from SYS_DMS_DOC d join SYS_DMS_PAGES p on p.SYS_ID = d.PAGE_ID where p.HEFT_ID = ? and d.ART = 1", a).Count);
        }

        [Fact]
        public void OcrCreateAndDelete()
        {
            string page = (string)Upload("", 3, F("Seite.png", Picture(700, 200, ImageFormat.Png, "Rechnung RE-4711")))[2]["ID"];
            // startocr returns the IDs of the pages it processed.
            Assert.Equal(new[] { page }, Strings(Post("startocr", new[] { page })));
            string textId = (string)Get("getpagedescriptions?sPageID=" + page)["PTXT_ID"];
            // The text file lies under Pages, named by PTXT_ID; its first line holds the
            // recognised text.
            string[] lines = File.ReadAllLines(DefData + "/Pages/" + textId + ".txt");
            Assert.Equal("Rechnung RE-4711", lines[0]);
            // A word line ends with ;word and starts with four numbers. The first two must lie
            // near (40, 60), where Picture draws the text.
            int[] box = lines.Single(l => l.EndsWith(";Rechnung")).Split(';').Take(4).Select(int.Parse).ToArray();
            Assert.InRange(box[0], 40, 55);
            Assert.InRange(box[1], 60, 80);
            Assert.True((bool)Post("getrealnodedata", Window(1, 0, 0))[0]["HAS_FULLTEXT"]);
            Assert.Equal(new[] { page }, Strings(Post("delocr", new[] { page })));
            // A second delete finds no text and returns an empty list.
            Assert.Empty(Post("delocr", new[] { page }));
            Assert.Equal("Keine", (string)Get("getpagedescriptions?sPageID=" + page)["PTXT_ID"]);
        }

        [Fact]
        public void TemplatesSaveListAndAttach()
        {
            // Templates are stored under DEF_DATA/Vorlagen in a folder named after the template;
            // the user code in the name keeps tests apart.
            string name = "Vorlage" + _user, dir = DefData + "/Vorlagen/" + name + "/";
            JArray nodes = Upload("", 3, F("Brief.png", Picture(30, 20, ImageFormat.Png)), F("Rechnung.png", Picture(30, 20, ImageFormat.Png)));
            string page = (string)nodes[2]["ID"], doc = (string)nodes[3]["ID"];
            // OCR runs first, and the template is then checked for a .txt file next to its image.
            Post("startocr", new[] { page });
            // The saved template is listed as name.vlg, with .tif and .txt files in its folder.
            Assert.True((bool)Get("saveasattachment?sPageID=" + page + "&sAttachmentName=" + name));
            Assert.Contains(name + ".vlg", Strings(Get("getattachments")));
            Assert.True(File.Exists(dir + name + ".tif") && File.Exists(dir + name + ".txt"));
            // An annotation file in an older version is placed next to the template.
            File.WriteAllText(dir + name + ".ann", "<Annotations Version=\"1.6.1.2\" />");

            string added = (string)Get("addattachmenttodoc?sAttachmentName=" + name + ".vlg&sDocID=" + doc);
            // The page added from the template has SYS_DMS_DOC rows of ART 0, 1, 2 and 4. It comes
            // after the document's own page.
            Assert.Equal(new[] { 0, 1, 2, 4 }, Rows("select ART from SYS_DMS_DOC where PAGE_ID = ? order by ART", added).Select(r => (int)r[0]));
            Assert.Equal(new[] { "Rechnung(png).tif", name + ".tif" }, Tree((string)nodes[0]["ID"]).Where(r => (string)r[0] == doc).Select(r => (string)r[4]));
            // Attaching the template rewrote the annotation file to version 1.7.
            Assert.Contains("Version=\"1.7\"", File.ReadAllText(dir + name + ".ann"));
            // A template name containing encoded ../ segments answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Get, "addattachmenttodoc?sAttachmentName=..%2F..%2FApp.vlg&sDocID=" + doc).StatusCode);
        }

        [Fact]
        public void ArchivingStopsAtTheLicenceGate()
        {
            string doc = (string)Upload("", 3, F("Beleg.png", Picture(20, 10, ImageFormat.Png)))[1]["ID"];
            string route = "startarchivedocuments?nNodeType=1&nMandNr=" + _mand + "&nKanzlei=1&nBetriebsNr=1&nCompleteMessageType=5";
            // The access class is called in process as well as over HTTP, after authorising this
            // user for the stack.
            var access = new UAWebCommon.CapStackAccess(UAWebCommon.Helpers.GlobalSettings.GetGlobalSettings().BaseSystemContext);
            Assert.True(access.Authorize(_user, _stack, UAWebCommon.Helpers.OAuthSettings.GetSecretIDBase64()));

            // Without a client company and right, the HTTP call answers 500 and the direct call
            // reports an authorisation error for the document.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, route, new[] { doc }).StatusCode);
            Assert.Equal("Der aufrufende Nutzer konnte nicht autorisiert werden!", access.DoArchiveDocuments(new[] { doc }, 1, 0, _mand, 1, 1, "t", "u", 5).Single().Error.ErrorMsg);

            // With company, right and a stored password value in place, archiving still does not
            // happen. HTTP answers 500, the direct call returns null, and STAT_ARC stays 0.
            TestHost.Sql("insert into MANDANTEN (MANDNR, KANZLEI, FIBU, BESCHR) values (?, 1, 1, 'Test')", _mand);
            TestHost.Sql("insert into MANDANTENRECHTE (MANDANT, KANZLEI, FIBU, KUERZEL) values (?, 1, 1, ?)", _mand, _user);
            TestHost.Sql("update BENUTZER set PASSWORT = '21DDB514A1C9FA1B8213CC4887CE0B11' where KUERZEL = ?", _user);
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, route, new[] { doc }).StatusCode);
            Assert.Null(access.DoArchiveDocuments(new[] { doc }, 1, 0, _mand, 1, 1, "t", "u", 5));
            Assert.Equal(0, (int)Rows("select STAT_ARC from SYS_DMS_HEFT where ID = ?", doc)[0][0]);
        }

        [Fact]
        public void ImportIntoStackFolderAndDocument()
        {
            // The three files give seven nodes: the folder plus three one-page documents. The two
            // TIFF pages become documents of their own, and Liste.pdf adds no page to the tree.
            JArray nodes = Upload("", 3, F("TwoPages.tif", TwoPageTiff()), F("Beleg.png", Picture(30, 20, ImageFormat.Png)), F("Liste.pdf", new byte[] { 37, 80, 68, 70 }));
            Assert.Equal(7, nodes.Count);
            string folder = (string)nodes[0]["ID"];
            List<object[]> tree = Tree(folder);
            Assert.Equal(new[] { "TwoPages_1.tif", "TwoPages_2.tif", "Beleg(png).tif" }, tree.Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2, 3 }, tree.Select(r => (int)r[1]));
            // FILESIZE of the third page's row equals the length of its stored file.
            object[] item = Rows("select SYS_ID, EXTENSION, FILESIZE from SYS_DMS_DOC where PAGE_ID = ?", tree[2][2])[0];
            Assert.Equal((int)item[2], (int)new FileInfo(DefData + "/Pages/" + item[0] + "." + item[1]).Length);

            // Node type 2 adds a document at the end of the folder, and a TIFF keeps its own name.
            Upload(folder, 2, F("Nachtrag.tif", Picture(10, 10, ImageFormat.Tiff)));
            // Node type 1 adds a page to the first document, after its TIFF page.
            Upload((string)tree[0][0], 1, F("Anlage.png", Picture(10, 10, ImageFormat.Png)));
            tree = Tree(folder);
            Assert.Equal(new[] { "TwoPages_1.tif", "Anlage(png).tif", "TwoPages_2.tif", "Beleg(png).tif", "Nachtrag.tif" }, tree.Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2 }, tree.Take(2).Select(r => (int)r[3]));
            // No temporary file from the attached upload is left in FILE_TMP_FOLDER.
            Assert.DoesNotContain(Directory.GetFiles(ConfigurationManager.AppSettings["FILE_TMP_FOLDER"], "Anlage*", SearchOption.AllDirectories), f => true);
        }
    }
}
