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
        private readonly string _user = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _stack = Guid.NewGuid().ToString("N");
        private readonly int _mand = new Random().Next(1000, 999999);

        public StackTests()
        {
            TestHost.Sql("insert into SYS_STAPEL (ID, BETRIEBNR, KANZLEI, MANDNR, MODUL, USER_ID, NAME, ERSTELLT, ERSTELLER, ART) values (?, 1, 1, ?, 0, ?, 'Eingang', ?, ?, 0)",
                _stack, _mand, _user, DateTime.Now, _user);
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME, PASSWORT) values (?, ?, '')", _user, "Erika " + _user);
        }

        private HttpResponseMessage Send(HttpMethod method, string route, object body = null, string user = null)
        {
            var request = new HttpRequestMessage(method, "api/cap/stack/" + route + (route.Contains("?") ? "&" : "?") + "sStackID=" + _stack);
            if (body is HttpContent)
                request.Content = (HttpContent)body;
            else if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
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
            return result["ResultObject"].Type != JTokenType.Null ? result["ResultObject"] : result["ResultObjectCollection"];
        }

        private JToken Post(string route, object body)
        {
            JObject result = Call(HttpMethod.Post, route, body);
            return result["ResultObject"].Type != JTokenType.Null ? result["ResultObject"] : result["ResultObjectCollection"];
        }

        private static List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
            using (var cmd = new OdbcCommand(sql, con))
            {
                con.Open();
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

        private static byte[] Picture(int width, int height, ImageFormat format)
        {
            using (var bmp = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.LightGray);
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        private static byte[] TwoPageTiff()
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", "TwoPages.tif"));
        }

        /// <summary>Uploads the files into the stack (3), a folder (2) or a document (1); the new tree nodes.</summary>
        private JArray Upload(string destId, int nodeType, params KeyValuePair<string, byte[]>[] files)
        {
            var content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, byte[]> file in files)
                content.Add(new ByteArrayContent(file.Value), "file", file.Key);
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
            return Rows(@"select h.ID, h.POS, p.SYS_ID, p.POS, d.DATEINAME from SYS_DMS_HEFT h left join SYS_DMS_PAGES p on p.HEFT_ID = h.ID
                left join SYS_DMS_DOC d on d.PAGE_ID = p.SYS_ID and d.ART = 0 where h.MAPPEN_ID = ? order by h.POS, p.POS", folderId);
        }

        [Fact]
        public void ImportIntoStackFolderAndDocument()
        {
            JArray nodes = Upload("", 3, F("TwoPages.tif", TwoPageTiff()), F("Beleg.png", Picture(30, 20, ImageFormat.Png)), F("Liste.pdf", new byte[] { 37, 80, 68, 70 }));
            Assert.Equal(7, nodes.Count);
            string folder = (string)nodes[0]["ID"];
            List<object[]> tree = Tree(folder);
            Assert.Equal(new[] { "TwoPages_1.tif", "TwoPages_2.tif", "Beleg(png).tif" }, tree.Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2, 3 }, tree.Select(r => (int)r[1]));
            object[] item = Rows("select SYS_ID, EXTENSION, FILESIZE from SYS_DMS_DOC where PAGE_ID = ?", tree[2][2])[0];
            Assert.Equal((int)item[2], (int)new FileInfo("work/data/Pages/" + item[0] + "." + item[1]).Length);

            Upload(folder, 2, F("Nachtrag.tif", Picture(10, 10, ImageFormat.Tiff)));
            Upload((string)tree[0][0], 1, F("Anlage.png", Picture(10, 10, ImageFormat.Png)));
            tree = Tree(folder);
            Assert.Equal(new[] { "TwoPages_1.tif", "Anlage(png).tif", "TwoPages_2.tif", "Beleg(png).tif", "Nachtrag.tif" }, tree.Select(r => (string)r[4]));
            Assert.Equal(new[] { 1, 2 }, tree.Take(2).Select(r => (int)r[3]));
            Assert.DoesNotContain(Directory.GetFiles("work/tmp", "Anlage*", SearchOption.AllDirectories), f => true);
        }
    }
}
