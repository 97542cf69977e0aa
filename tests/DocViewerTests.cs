/*
 * Drives the document viewer and web scan routes against a freshly seeded capture document per
 * test, checking images, thumbnails, full texts, annotations, zip export and access rules. NewDoc
 * inserts a user, stack, folder and document with random IDs and gives each of two page rows a
 * TIFF from Tiff plus an OCR text, returning a Doc with the IDs and exact image bytes for
 * comparison. Client makes an authorised client for the document's user and role, Get and Post
 * demand status 200 and parse JSON, and FromDataUrl and ImageSize turn returned data URLs back
 * into bytes and pixel sizes. A few tests call library classes directly, for the PDF licence
 * check, the full-text page manager and the edit lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAWebCommon.DocAccess;
using UAWebCommon.Helpers;
using Uniarchiv.UACommonUD;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The document viewer API (api/cap/CapDocViewer, api/cap/WebScan) on a capture document of two TIFF pages
    /// (600x800 and 800x500) with full texts, in a stack of the user.
    /// </summary>
    public class DocViewerTests
    {
        /// <summary>
        /// Name of the configured base address that TestHost.Client resolves for the viewer routes.
        /// </summary>
        private const string URL = "URL_CAPTURE_VIEWER";

        /// <summary>
        /// What the assertions compare against: document ID, owner short code, page IDs in position
        /// order and the original TIFF bytes of each page.
        /// </summary>
        private class Doc
        {
            public string Id, User;
            public string[] Pages;
            public byte[][] Images;
        }

        /// <summary>
        /// A white page with one black bar, encoded as TIFF in memory; the returned bytes are kept
        /// and later compared byte for byte with what the service streams back.
        /// </summary>
        private static byte[] Tiff(int width, int height)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 40, 40, 160, 30);
                }
                bmp.Save(ms, ImageFormat.Tiff);
                return ms.ToArray();
            }
        }

        private static Doc NewDoc()
        {
            // The owner short code is V plus six upper-case hex characters from a new GUID, so
            // each test gets its own user and stack.
            var doc = new Doc { Id = Guid.NewGuid().ToString("N"), User = "V" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper() };
            string stack = Guid.NewGuid().ToString("N"), folder = Guid.NewGuid().ToString("N");
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME) values (?, ?)", doc.User, "Vera Viewer");
            TestHost.Sql("insert into SYS_STAPEL (ID, USER_ID, NAME) values (?, ?, ?)", stack, doc.User, "Stapel");
            TestHost.Sql("insert into SYS_MAPPEN (ID, STAPEL_ID, NAME, POS) values (?, ?, ?, 1)", folder, stack, "Mappe");
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, MAPPEN_ID, NAME, POS) values (?, ?, ?, 1)", doc.Id, folder, "Rechnung 4711");
            doc.Pages = new[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
            doc.Images = new[] { Tiff(600, 800), Tiff(800, 500) };
            var ctx = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            for (int i = 0; i < 2; i++)
            {
                TestHost.Sql("insert into SYS_DMS_PAGES (SYS_ID, HEFT_ID, POS) values (?, ?, ?)", doc.Pages[i], doc.Id, i + 1);
                // The page object is loaded only after its row exists; AddFileItem then stores the
                // image as the document file and the text as the OCR item, both for the owner.
                CPage page = CPage.GetFromId(ctx, doc.Pages[i]);
                page.AddFileItem(new UA_BYTEFILE { FileBytes = doc.Images[i], Extension = "tif", Name = "scan" + (i + 1) + ".tif" }, DOK_ART.DOK_FILE, doc.User);
                // The viewer returns only the text above the marker line as full text; the lines
                // below it position the words for the OCR zone test.
                string text = "Rechnung 4711\nSeite " + (i + 1) + "\n:::::~~~~~S2D~~~~~:::::\n40;40;160;30;Rechnung\n210;40;80;30;4711\n40;100;100;30;Seite\n";
                page.AddFileItem(new UA_BYTEFILE { FileBytes = Encoding.UTF8.GetBytes(text), Extension = "txt", Name = "ocr" + (i + 1) + ".txt" }, DOK_ART.OCR, doc.User);
            }
            return doc;
        }

        private static HttpClient Client(Doc doc, string roles = "members")
        {
            // Defaults to the members role; the web scan route is called with its own role
            // instead.
            return TestHost.Client(URL, TestHost.Token(doc.User, roles));
        }

        private static JToken Get(HttpClient client, string route)
        {
            var response = client.GetAsync("api/cap/" + route).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static JToken Post(HttpClient client, string route, object body, HttpMethod method = null)
        {
            // Also used for PUT by passing the method; a null body is serialised as the JSON
            // literal null.
            var request = new HttpRequestMessage(method ?? HttpMethod.Post, "api/cap/" + route)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            var response = client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string text = response.Content.ReadAsStringAsync().Result;
            // An empty response body gives C# null, whereas a JSON null body gives a token of type
            // Null.
            return text == "" ? null : JToken.Parse(text);
        }

        private static byte[] FromDataUrl(JToken item, string prefix)
        {
            // Accepts a bare string or an object whose DATA property holds the data URL; the
            // prefix must match exactly before the rest is Base64-decoded.
            string data = item.Type == JTokenType.String ? (string)item : (string)item["DATA"];
            Assert.StartsWith(prefix, data);
            return Convert.FromBase64String(data.Substring(prefix.Length));
        }

        private static Size ImageSize(byte[] bytes)
        {
            using (var img = Image.FromStream(new MemoryStream(bytes)))
                return img.Size;
        }

        private const string PNG = "data:image/png;base64,";
        private const string TEXT = "data:text/plain;charset=utf-8;base64,";

        [Fact]
        public void ViewerShowsPagesThumbnailsAndFullTexts()
        {
            Doc doc = NewDoc();
            var client = Client(doc);
            // The count comes back as a bare JSON number.
            Assert.Equal(2, (int)Get(client, "CapDocViewer/GetDocumentPageCount?docUID=" + doc.Id));

            // Pages 1 as document, 1 and 2 as thumbnails
            JToken all = Get(client, $"CapDocViewer/GetDocument?docUID={doc.Id}&docPageFrom=0&docPageCount=1&thumpPageFrom=0&thumpPageCount=2");
            // PAGE_COUNT is the whole document, while PAGES holds one entry per page in the
            // thumbnail range.
            Assert.Equal(2, (int)all["PAGE_COUNT"]);
            JToken first = all["PAGES"][0], second = all["PAGES"][1];
            Assert.Equal(new Size(600, 800), ImageSize(FromDataUrl(first["DOC"], PNG)));
            // The thumbnails match a 200-pixel bound on the longer side with aspect kept: 600x800
            // becomes 150x200 and 800x500 becomes 200x125.
            Assert.Equal(new Size(150, 200), ImageSize(FromDataUrl(first["THUMB"], PNG)));
            // FULLTEXT holds only the text above the marker line, as UTF-8 in a text data URL.
            Assert.Equal("Rechnung 4711\nSeite 1\n", Encoding.UTF8.GetString(FromDataUrl(first["FULLTEXT"], TEXT)));
            Assert.Equal(doc.Pages[0], (string)first["UID"]);
            // Page 2 lies outside the document range (from 0, count 1), so its DOC is null while
            // its THUMB is filled.
            Assert.Equal(JTokenType.Null, second["DOC"].Type);
            Assert.Equal(new Size(200, 125), ImageSize(FromDataUrl(second["THUMB"], PNG)));
            Assert.Equal(2, (int)second["SEITE"]);

            Assert.Equal(new Size(800, 500), ImageSize(FromDataUrl(Get(client, $"CapDocViewer/GetDocumentImage?docUID={doc.Id}&pageUID={doc.Pages[1]}"), PNG)));
            // GetThumb is addressed with the page number 2 in pageUID, while GetDocumentImage
            // takes the page ID.
            Assert.Equal(new Size(200, 125), ImageSize(FromDataUrl(Get(client, $"CapDocViewer/GetThumb?docUID={doc.Id}&pageUID=2"), PNG)));
            JToken page = Get(client, "CapDocViewer/GetPageByPageUid?pageUid=" + doc.Pages[1]);
            Assert.Equal(new Size(800, 500), ImageSize(FromDataUrl(page["DOC"], PNG)));
            Assert.Equal("Rechnung 4711\nSeite 2\n", Encoding.UTF8.GetString(FromDataUrl(page["FULLTEXT"], TEXT)));

            // The page files fetched for the stream and an OCR zone leave no temp folder behind
            string tmp = GlobalSettings.GetValue<string>("FILE_TMP_FOLDER");
            // Comparing the number of subfolders before and after is how leftover temp folders are
            // detected.
            int folders = Directory.GetDirectories(tmp).Length;
            var stream = client.GetAsync($"api/cap/CapDocViewer/StreamDocItem?docUID={doc.Id}&pageUID={doc.Pages[0]}").Result;
            Assert.Equal("application/octet-stream", stream.Content.Headers.ContentType.MediaType);
            // The download keeps the original file name of the scan.
            Assert.Equal("scan1.tif", stream.Content.Headers.ContentDisposition.FileName);
            // Streamed bytes must equal the stored TIFF exactly, so no conversion may happen on
            // the way.
            Assert.Equal(doc.Images[0], stream.Content.ReadAsByteArrayAsync().Result);
            Post(client, "CapDocViewer/ExtractOCRTextFromPage", new { PageUID = doc.Pages[0], X = 0, Y = 0, Width = 600, Height = 800 });
            Assert.Equal(folders, Directory.GetDirectories(tmp).Length);
        }

        [Fact]
        public void ViewerGivesNothingToOtherUsers()
        {
            Doc doc = NewDoc();
            var other = TestHost.Client(URL, TestHost.Token("OTHER"));
            // A foreign user gets -1 instead of an HTTP error.
            Assert.Equal(-1, (int)Get(other, "CapDocViewer/GetDocumentPageCount?docUID=" + doc.Id));
            Assert.Equal(JTokenType.Null, Get(other, "CapDocViewer/GetPageByPageUid?pageUid=" + doc.Pages[0])["DOC"].Type);
            // Creating an annotation for a foreign page yields an empty string.
            Assert.Equal("", (string)Get(other, $"CapDocViewer/GetNewAnnotationByPageUid?pageUID={doc.Pages[0]}&annoType=1&percentMetric=false&posX=1&posY=1&width=5&height=5"));
            var save = other.PutAsync("api/cap/CapDocViewer/SaveNewAnnotationByPageUid",
                new StringContent(JsonConvert.SerializeObject(new { pageUid = doc.Pages[0], jsonAnnotations = "[]" }), Encoding.UTF8, "application/json")).Result;
            // Only saving is refused with 401; the reads above answer 200 with empty values.
            Assert.Equal(HttpStatusCode.Unauthorized, save.StatusCode);
            // The OCR zone call answers with a JSON null for a foreign user.
            Assert.Equal(JTokenType.Null, Post(other, "CapDocViewer/ExtractOCRTextFromPage", new { PageUID = doc.Pages[0], X = 0, Y = 0, Width = 600, Height = 800 }).Type);
        }

        [Fact]
        public void AnnotationsAreMadeSavedReadBackAndRendered()
        {
            Doc doc = NewDoc();
            var client = Client(doc);
            // A rectangle in per mille of the 600x800 page: 60,80 300x200 pixels
            string json = (string)Get(client, $"CapDocViewer/GetNewAnnotationByPageUid?pageUID={doc.Pages[0]}&annoType=1&percentMetric=true&posX=100&posY=100&width=500&height=250");
            // The route returns a JSON string that holds an array with one layer, so it is parsed
            // a second time.
            JToken layer = JArray.Parse(json).Single();
            Assert.Equal("ANNENUM_RECT", (string)layer["Items"]["SHAPE"]["Name"]);
            // 100 per mille of 600 is 60 and of 800 is 80; 500 per mille of 600 is 300 and 250 of
            // 800 is 200, so corners run clockwise 60,80, 360,80, 360,280, 60,280.
            Assert.Equal(new[] { "60, 80", "360, 80", "360, 280", "60, 280" }, layer["Items"]["SHAPE"]["Segments"].Select(s => (string)s));

            Post(client, "CapDocViewer/SaveNewAnnotationByPageUid", new { pageUid = doc.Pages[0], jsonAnnotations = json }, HttpMethod.Put);
            // The saved layers come back in ANNOTATION as a text data URL and must keep the name
            // and segments.
            JToken saved = JArray.Parse(Encoding.UTF8.GetString(FromDataUrl(Get(client, "CapDocViewer/GetPageByPageUid?pageUid=" + doc.Pages[0])["ANNOTATION"], TEXT))).Single();
            Assert.Equal((string)layer["Name"], (string)saved["Name"]);
            Assert.Equal(layer["Items"]["SHAPE"]["Segments"].ToString(), saved["Items"]["SHAPE"]["Segments"].ToString());

            // The annotation goes URL-escaped in the query with a null body; the answer is a PNG
            // data URL string.
            string raster = (string)Post(client, "CapDocViewer/RenderAnnotationByPageUid?pageUID=" + doc.Pages[0] + "&jsonAnnotation=" + Uri.EscapeDataString(json), null);
            using (var img = new Bitmap(new MemoryStream(FromDataUrl(raster, PNG))))
            {
                // The raster is 304x204 for the 300x200 rectangle, four pixels larger each way,
                // red at x 2 on the left edge and transparent inside.
                Assert.Equal(new Size(304, 204), img.Size);
                Assert.Equal(Color.Red.ToArgb(), img.GetPixel(2, 100).ToArgb());
                Assert.Equal(0, img.GetPixel(150, 100).A);
            }

            // A note on page 2 by position, then no annotations on page 1 by position
            JToken note = JArray.Parse((string)Get(client, $"CapDocViewer/GetNewAnnotation?docUID={doc.Id}&selectedPageIndex=2&annoType=notiz&posX=10&posY=10&width=50&height=40")).Single();
            // annoType also accepts the name notiz besides a number.
            Assert.Equal("ANNENUM_NOTIZ", (string)note["Items"]["SHAPE"]["Name"]);
            // An empty array saved to page index 1 removes the layer saved above, so page 1's
            // ANNOTATION reads back null.
            Post(client, "CapDocViewer/SaveNewAnnotation", new { docUID = doc.Id, selectedPageIndex = 1, jsonAnnotations = "[]" }, HttpMethod.Put);
            Assert.Equal(JTokenType.Null, Get(client, "CapDocViewer/GetPageByPageUid?pageUid=" + doc.Pages[0])["ANNOTATION"].Type);
            // An unknown annotation type yields an empty string instead of an error.
            Assert.Equal("", (string)Get(client, $"CapDocViewer/GetNewAnnotationByPageUid?pageUID={doc.Pages[0]}&annoType=unknown&percentMetric=false&posX=1&posY=1&width=5&height=5"));
        }

        [Fact]
        public void PhotoIsStraightenedAndOcrZoneRead()
        {
            Doc doc = NewDoc();
            // A sheet photographed askew on a dark table
            string photo;
            // A 640x480 dark image with a white quadrilateral whose corners are the expected
            // curRect values.
            using (Bitmap bmp = new Bitmap(640, 480))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(40, 40, 40));
                    g.FillPolygon(Brushes.White, new[] { new Point(100, 60), new Point(520, 90), new Point(500, 420), new Point(80, 400) });
                }
                bmp.Save(ms, ImageFormat.Png);
                photo = PNG + Convert.ToBase64String(ms.ToArray());
            }
            var request = new { base64Image = photo, dewarpImage = true, imageColorMode = 2 };
            // The same request goes to the viewer route with role members and to the web scan
            // route with its own role, and both must give the same result.
            foreach (var call in new[] { Tuple.Create("CapDocViewer", "members"), Tuple.Create("WebScan", "web_scan_app_confirmed") })
            {
                JToken result = Post(Client(doc, call.Item2), call.Item1 + "/ExtractDataImage", request);
                // curRect lists the four corners as x,y pairs in drawing order, each within 3
                // pixels of the polygon.
                float[] corners = result["curRect"].ToObject<float[]>();
                float[] expected = { 100, 60, 520, 90, 500, 420, 80, 400 };
                for (int i = 0; i < 8; i++)
                    Assert.InRange(corners[i], expected[i] - 3, expected[i] + 3);
                using (var img = new Bitmap(new MemoryStream(FromDataUrl(result["base64ResultImage"], PNG))))
                {
                    // About 420x340 matches the top edge, 520 - 100 = 420 wide, and the left edge,
                    // 400 - 60 = 340 high; white at both corners and the centre means no table
                    // background is left.
                    Assert.InRange(img.Width, 415, 425);
                    Assert.InRange(img.Height, 335, 345);
                    foreach (var p in new[] { new Point(5, 5), new Point(img.Width - 5, img.Height - 5), new Point(img.Width / 2, img.Height / 2) })
                        Assert.Equal(Color.White.ToArgb(), img.GetPixel(p.X, p.Y).ToArgb());
                }
            }

            // The zone 30,30 300x50 covers the words Rechnung and 4711 on page 2 but not Seite,
            // which sits lower; the result echoes the page ID.
            JToken zone = Post(Client(doc), "CapDocViewer/ExtractOCRTextFromPage", new { PageUID = doc.Pages[1], X = 30, Y = 30, Width = 300, Height = 50 });
            Assert.Equal("Rechnung 4711", (string)zone["Text"]);
            Assert.Equal(doc.Pages[1], (string)zone["PageUID"]);
        }

        [Fact]
        public void PagesAreDownloadedAsZip()
        {
            Doc doc = NewDoc();
            var client = Client(doc);
            // With HAS_HOLDSTRUCTURE true the expected entries sit under a folder named after the
            // document, and EXPORT_TYPE 0 gives the original scan files.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/cap/CapDocViewer/DownloadPagesAsZipBase64")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { PAGE_IDS = doc.Pages, HAS_HOLDSTRUCTURE = true, EXPORT_TYPE = 0 }), Encoding.UTF8, "application/json")
            };
            var response = client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The file name comes in the ZipFileName header; its values are joined so one or
            // several both work.
            Assert.EndsWith(".zip", string.Join("", response.Headers.GetValues("ZipFileName")));
            using (var zip = new ZipArchive(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                // Entries are sorted and backslashes normalised, so neither archive order nor
                // separator style affects the check.
                var entries = zip.Entries.OrderBy(e => e.FullName).ToArray();
                Assert.Equal(new[] { "Rechnung 4711/scan1.tif", "Rechnung 4711/scan2.tif" }, entries.Select(e => e.FullName.Replace('\\', '/')));
                for (int i = 0; i < 2; i++)
                    using (var ms = new MemoryStream())
                    {
                        entries[i].Open().CopyTo(ms);
                        // Each entry must equal the original TIFF bytes.
                        Assert.Equal(doc.Images[i], ms.ToArray());
                    }
            }

            // The PDF of the document stops at the licence gate
            var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, doc.User) }, "test"));
            // Access is built for a claims principal carrying the owner's name and the OAuth
            // secret; null from ConvertDocToPdf is the expected outcome.
            Assert.Null(WebDocAccess.GetCapWebDocAccess(user, doc.Id, OAuthSettings.GetSecretIDBase64()).ConvertDocToPdf());
        }

        [Fact]
        public void WawiGetsFullTextPages()
        {
            Doc doc = NewDoc();
            // The full-text page manager is used directly, without HTTP.
            var manager = new WebApiRessourceSH.Controller.ControllerServiceDocManager();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Writes each page's full text into dir and returns the UID and file path per page, in
            // page order.
            var pages = manager.GetAllFulltextPages(doc.Id, dir);
            Assert.Equal(doc.Pages, pages.Select(p => p.UID));
            Assert.StartsWith("Rechnung 4711\nSeite 2", File.ReadAllText(pages[1].Path));
            Assert.StartsWith("Rechnung 4711\nSeite 1", File.ReadAllText(manager.GetFulltextPage(doc.Pages[0]).Path));
            // An unknown page gives null and an unknown document an empty list rather than an
            // exception.
            Assert.Null(manager.GetFulltextPage("no-such-page"));
            Assert.Empty(manager.GetAllFulltextPages("no-such-doc", dir));
            // Deletes the folder recursively, together with the files the manager wrote.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DocumentIsLockedAndUnlocked()
        {
            Doc doc = NewDoc();
            var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, doc.User) }, "test"));
            // Access for the owner; locking and then unlocking must each report true, which leaves
            // the document unlocked afterwards.
            var access = WebDocAccess.GetCapWebDocAccess(user, doc.Id, OAuthSettings.GetSecretIDBase64());
            Assert.True(access.SetDocEditLockedState(true).Result);
            Assert.True(access.SetDocEditLockedState(false).Result);
        }
    }
}
