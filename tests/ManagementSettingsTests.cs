/*
 * Drives the management service's api/man endpoints against the test database. Each test seeds
 * rows through TestHost.Sql or the local helpers, and calls endpoints as a named user through Call
 * and Send, which come in by using static from ManagementTests. It then checks the JSON answer
 * and, where something is written, the rows or files left behind. Benutzer recreates a user with
 * an encrypted password, Admin puts a user into the Administratoren group, and Scalar reads back a
 * single value over ODBC. Each test deletes its own rows before inserting them, so it can run
 * again on the same database.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.ManagementTests;

namespace Tests
{
    /// <summary>The management service (api/man): settings, themes, users, deputies, cases, resubmissions.</summary>
    public class ManagementSettingsTests
    {
        /// <summary>
        /// Opens its own connection from the ODBC_CONNECTION app setting and returns the first
        /// column of the first row, or null when there is no row. Values bind by position to the ?
        /// markers in sql.
        /// </summary>
        private static object Scalar(string sql, params object[] values)
        {
            using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
            using (var cmd = new OdbcCommand(sql, con))
            {
                con.Open();
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value);
                return cmd.ExecuteScalar();
            }
        }


        /// <summary>
        /// Clears the user's rows in BENUTZER, BENUTZER_RECHTE and SYS_USER_PREF so that rights and
        /// preferences from earlier runs are gone, then inserts the user named "Name " + kuerzel.
        /// Passing inaktiv = 1 creates an inactive user.
        /// </summary>
        private static void Benutzer(string kuerzel, string passwort, int inaktiv = 0)
        {
            foreach (string table in new[] { "BENUTZER", "BENUTZER_RECHTE", "SYS_USER_PREF" })
                TestHost.Sql("delete from " + table + " where KUERZEL=?", kuerzel);
            // The stored password is EncryptStr(kuerzel, passwort) under this key; the setpwd
            // check of OLDPWD in the password test expects a password stored this way.
            TestHost.Sql("insert into BENUTZER (KUERZEL, NAME, PASSWORT, INAKTIV) values (?, ?, ?, ?)", kuerzel, "Name " + kuerzel,
                new UAManagement.Helpers.Blowfish("BLOWFISH_KEY_PLACEHOLDER").EncryptStr(kuerzel, passwort), inaktiv);
        }

        /// <summary>
        /// Replaces any group rows for the user with membership of Administratoren; the SMTP and
        /// theme tests need this before they can write.
        /// </summary>
        private static void Admin(string kuerzel)
        {
            TestHost.Sql("delete from GRPBEN where BENKUERZEL=?", kuerzel);
            TestHost.Sql("insert into GRPBEN (GRPNAME, BENKUERZEL) values ('Administratoren', ?)", kuerzel);
        }

        [Fact]
        public void WebClientSettingsComeFromTheSystemAndUserRows()
        {
            // The parameter ApendedFieldsInMask shows up in the answer as AppendedFieldsInMask.
            TestHost.SysPara("ApendedFieldsInMask", 1);
            TestHost.SysPara("WFAutoSplit", 0);
            TestHost.SysPara("NoKontoKosStDescription", 1);
            TestHost.SysPara("SHOW_WARENEINGANG_WF", 1);
            TestHost.SysPara("WF_RejectWithNotice", 1);
            TestHost.Sql("delete from SYS_MAND_PREF where MANDANT=5201");
            // Only client 5201, firm 1 gets UDTEXT_AUSWAHL = 2; client 5299 has no row, and the
            // endpoint answers "0" for it.
            TestHost.Sql("insert into SYS_MAND_PREF (MANDANT, KANZLEI, SCHLUESSEL, WERT) values (5201, 1, 'UDTEXT_AUSWAHL', '2')");
            Benutzer("SETU", "x");
            // The preference is set for SETU only, so the same request made as OTHER reads
            // ScrollHistoryToEnd as false.
            TestHost.Sql("insert into SYS_USER_PREF (KUERZEL, SCHLUESSEL, WERT) values ('SETU', 'WF_SCROLL_HISTORY_TO_END', '1')");

            JToken erfassung = Call("SETU", "api/man/system/geterfassungsettingsdata")["ResultObject"];
            Assert.True((bool)erfassung["AppendedFieldsInMask"]);
            Assert.False((bool)erfassung["WFAutoSplit"]);
            Assert.True((bool)erfassung["NoKontoKosStDescription"]);
            Assert.Equal("2", (string)Call("SETU", "api/man/system/getUD_TEXT_AUSWAHL?mandNr=5201&kanzlei=1"));
            Assert.Equal("0", (string)Call("SETU", "api/man/system/getUD_TEXT_AUSWAHL?mandNr=5299&kanzlei=1"));
            Assert.False((bool)Call("SETU", "api/man/system/getuknrinuse")["ResultObject"]);
            Assert.Equal(1, (int)Call("SETU", "api/man/system/getfibu"));
            // The list is compared in order, each entry read as a double.
            Assert.Equal(new[] { 20.0, 13, 10, 0 }, Call("SETU", "api/man/system/getmwstlist")["ResultObjectCollection"].Select(v => (double)v));
            JToken system = Call("SETU", "api/man/system/getsystemdata");
            Assert.Equal(1, (int)system["Fibu"]);
            Assert.True((bool)system["ShowWarenEingangWf"]);
            JToken workflow = Call("SETU", "api/man/system/getworkflowsettingsdata")["ResultObject"];
            Assert.True((bool)workflow["ScrollHistoryToEnd"]);
            Assert.True((bool)workflow["WF_RejectWithNotice"]);
            Assert.False((bool)Call("OTHER", "api/man/system/getworkflowsettingsdata")["ResultObject"]["ScrollHistoryToEnd"]);

            // Deep-link users may read the settings, not the users' data.
            Assert.Equal(HttpStatusCode.OK, Send("SETU", HttpMethod.Get, "api/man/system/getfibu", null, "deep_link_wf_view").StatusCode);
            // The user and token kind are the same as in the request above; only the endpoint
            // differs between that 200 and this 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("SETU", HttpMethod.Get, "api/man/User/getStartModul", null, "deep_link_wf_view").StatusCode);
        }

        [Fact]
        public void SmtpSettingsAreWrittenAndReadBack()
        {
            string smtp = "{\"SMTPHOST\":\"mail.test\",\"SMTPPORT\":587,\"SMTPUSERNAME\":\"bot\",\"SMTPPASSWD\":\"geheim\",\"AuthType\":1,\"SSLEnabled\":true}";
            Admin("SMU");
            // updatesmtp answers with the stored settings, so the new host can be checked at once.
            Assert.Equal("mail.test", (string)Call("SMU", "api/man/system/updatesmtp", smtp)["ResultObject"]["SMTPHOST"]);
            JToken read = Call("SMU", "api/man/system/getsmtp")["ResultObject"];
            Assert.Equal(587, (int)read["SMTPPORT"]);
            // The password read back is exactly the one sent.
            Assert.Equal("geheim", (string)read["SMTPPASSWD"]);
            Assert.True((bool)read["SSLEnabled"]);

            // Only an administrator may change them.
            var refused = Send("SMD", HttpMethod.Post, "api/man/system/updatesmtp", smtp.Replace("mail.test", "other.test"), "deep_link_wf_view");
            // SMD was never made an administrator; the refusal arrives as Error.ErrorMsg in the
            // body, and the status code is not checked.
            Assert.NotNull((string)JToken.Parse(refused.Content.ReadAsStringAsync().Result)["Error"]["ErrorMsg"]);
            // The host is still mail.test, so the refused write changed nothing.
            Assert.Equal("mail.test", (string)Call("SMU", "api/man/system/getsmtp")["ResultObject"]["SMTPHOST"]);
        }

        [Fact]
        public void ThemesAndLogoLiveInTheApplicationsContentFolder()
        {
            // The files sit under Content/Settings of the running application's base directory, so
            // the test can read them directly.
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Settings");
            // With SelectedTheme.txt gone, getGlobalUserTheme answers with the blue default and
            // writes the file again.
            File.Delete(Path.Combine(settings, "SelectedTheme.txt"));
            Assert.Equal("Styles/Blue/dist/UniWebNg_BLUE.css", (string)Call("THU", "api/man/system/getGlobalUserTheme")["ResultObject"]);
            Assert.True(File.Exists(Path.Combine(settings, "SelectedTheme.txt")));
            Admin("THU");
            Assert.True((bool)Call("THU", "api/man/system/saveGlobalUserTheme?sThemePath=Styles/Red/red.css", "")["ResultObject"]);
            // THX is not an administrator, so saving the global theme reports false and the red
            // theme stays.
            Assert.False((bool)Call("THX", "api/man/system/saveGlobalUserTheme?sThemePath=Styles/Green/green.css", "")["ResultObject"]);
            Assert.Equal("Styles/Red/red.css", (string)Call("THU", "api/man/system/getGlobalUserTheme")["ResultObject"]);

            // Recreating THU clears its SYS_USER_PREF rows, so it has no theme of its own and
            // getUserTheme falls back to the global red one.
            Benutzer("THU", "x");
            Assert.Equal("Styles/Red/red.css", (string)Call("THU", "api/man/system/getUserTheme")["ResultObject"]);
            Assert.True((bool)Call("THU", "api/man/system/saveUserTheme?sThemePath=Styles/Green/green.css", "")["ResultObject"]);
            Assert.Equal("Styles/Green/green.css", (string)Call("THU", "api/man/system/getUserTheme")["ResultObject"]);

            // These bytes are uploaded as logo.png and must be stored unchanged as MainLogo.png.
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
            var upload = new MultipartFormDataContent();
            upload.Add(new ByteArrayContent(png), "file", "logo.png");
            // The request is built by hand rather than through Send because its body is multipart
            // form data.
            var response = TestHost.Client("URL_MANAGEMENT_SERVICE", TestHost.Token("THU")).PostAsync("api/man/system/uploadcustomlogo", upload).Result;
            Assert.True((bool)JToken.Parse(response.Content.ReadAsStringAsync().Result)["ResultObject"]);
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(settings, "MainLogo.png")));
            Assert.StartsWith("SelectedThemePath=/Content/Settings/MainLogo.png", File.ReadAllText(Path.Combine(settings, "SelectedLogo.txt")));
            // The uploaded file's own name is not kept in the settings folder.
            Assert.False(File.Exists(Path.Combine(settings, "logo.png")));
            // A JSON body instead of multipart data makes the upload fail with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("THU", HttpMethod.Post, "api/man/system/uploadcustomlogo", "{}").StatusCode);
        }

        [Fact]
        public void ClientErrorsAreLogged()
        {
            // The GUID lets this run's entry be found in a log file that other runs also write to.
            string message = "Client-Fehler " + Guid.NewGuid();
            Assert.Equal(HttpStatusCode.OK, Send("LOGU", HttpMethod.Put, "api/man/system/WriteErrorLog", "{\"message\":\"" + message + "\"}").StatusCode);
            Assert.Contains(message, File.ReadAllText(Path.Combine(Path.GetTempPath(), "UAWebNG.log")));
            // An empty message is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send("LOGU", HttpMethod.Put, "api/man/system/WriteErrorLog", "{\"message\":\"\"}").StatusCode);
        }

        [Fact]
        public void UserProfileRightsStartModuleHotkeysAndPassword()
        {
            Benutzer("PWU", "alt");
            TestHost.Sql("insert into BENUTZER_RECHTE (KUERZEL, RECHT) values ('PWU', 'EXPORT'), ('PWU', 'ADMIN')");
            TestHost.Sql("insert into SYS_USER_PREF (KUERZEL, SCHLUESSEL, WERT) values ('PWU', 'HOTKEY_SAVE', 'X')");

            // The rights are expected as ADMIN, EXPORT, the reverse of the order in which they
            // were inserted.
            Assert.Equal(new[] { "ADMIN", "EXPORT" }, Call("PWU", "api/man/User/getGlobalRightsForUser")["ResultObject"]["RECHTE"].Select(r => (string)r));
            // For a user with no BENUTZER row, the answer carries an error message instead of
            // rights.
            Assert.NotNull((string)Call("NOBODY", "api/man/User/getGlobalRightsForUser")["Error"]["ErrorMsg"]);
            // A freshly recreated user reads start module 0.
            Assert.Equal(0, (int)Call("PWU", "api/man/User/getStartModul")["ResultObject"]);
            Assert.True((bool)Call("PWU", "api/man/User/setStartModul?startModul=3")["ResultObject"]["Result"]);
            Assert.Equal(3, (int)Call("PWU", "api/man/User/getStartModul")["ResultObject"]);
            Assert.False((bool)Call("NOBODY", "api/man/User/setStartModul?startModul=3")["ResultObject"]["Result"]);
            // SETU reads PWU's hotkeys by code: HOTKEY_SAVE comes from the inserted preference,
            // while HOTKEY_ACCEPT comes back as U although no row was inserted for it.
            JToken keys = Call("SETU", "api/man/User/geterfassunghotkeys?kuerzel=PWU")["ResultObject"];
            Assert.Equal("X", (string)keys["HOTKEY_SAVE"]);
            Assert.Equal("U", (string)keys["HOTKEY_ACCEPT"]);

            string change = "{\"KUERZEL\":\"PWU\",\"OLDPWD\":\"alt\",\"PWD\":\"neu\"}";
            Assert.True((bool)Call("PWU", "api/man/User/setpwd", change)["ResultObject"]);
            // The same body now fails because the stored password is already neu, so OLDPWD alt no
            // longer matches.
            JToken refused = Call("PWU", "api/man/User/setpwd", change);
            Assert.False((bool)refused["ResultObject"]);
            Assert.Equal("Das derzeitige Passwort ist nicht korrekt!", (string)refused["Error"]["ErrorMsg"]);
            // Replacing alt gives OLDPWD neu and PWD neu, which matches the stored password and is
            // accepted.
            Assert.True((bool)Call("PWU", "api/man/User/setpwd", change.Replace("alt", "neu"))["ResultObject"]);
        }

        [Fact]
        public void UserDirectoryListsActiveUsersInFull()
        {
            Benutzer("DIRA", "x");
            Benutzer("DIRI", "x", 1);
            // getallfull leaves out the inactive DIRI, while getallbasic below still lists it
            // exactly once, under the field Name.
            JToken full = Call("DIRA", "api/man/User/getallfull")["ResultObjectCollection"];
            Assert.Contains("DIRA", full.Select(u => (string)u["KUERZEL"]));
            Assert.DoesNotContain("DIRI", full.Select(u => (string)u["KUERZEL"]));
            JToken basic = Call("DIRA", "api/man/User/getallbasic")["ResultObjectCollection"];
            Assert.Equal("Name DIRI", (string)basic.Single(u => (string)u["KUERZEL"] == "DIRI")["Name"]);
        }

        [Fact]
        public void OwnDeputiesAreAddedEditedListedAndDeleted()
        {
            TestHost.Sql("delete from SYS_BENUTZER_STELLVERTRETER where KUERZEL='SVU'");
            // day(d) is now plus d days, formatted as dd.MM.yyyy HH:mm:ss; sv builds a deputy
            // entry owned by SVU, and an empty id means a new entry.
            Func<int, string> day = d => DateTime.Now.AddDays(d).ToString("dd.MM.yyyy HH:mm:ss");
            Func<string, int, int, string> sv = (id, from, to) => "{\"ID\":\"" + id + "\",\"KUERZEL\":\"SVU\",\"StellvertreterIdentifier\":\"VERTRETER\",\"StellvertreterTyp\":0,"
                + "\"Description\":\"Urlaub\",\"BeginDateTime\":\"" + day(from) + "\",\"EndDateTime\":\"" + day(to) + "\"}";

            string id1 = (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", 1, 10))["ResultObject"]["ID"];
            string id2 = (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", 20, 30))["ResultObject"]["ID"];
            // A start two days in the past is refused with a message mentioning Vergangenheit, and
            // an unparsable start with one mentioning Startdatum.
            Assert.Contains("Vergangenheit", (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", -2, 10))["Error"]["ErrorMsg"]);
            Assert.Contains("Startdatum", (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", 1, 10).Replace(day(1), "kein Datum"))["Error"]["ErrorMsg"]);
            // The edit moves id1 to start on day 2 with the description Krank, and the answer
            // returns the edited entry.
            Assert.Equal("Krank", (string)Call("SVU", "api/man/SV/editstellvertreter", sv(id1, 2, 10).Replace("Urlaub", "Krank"))["ResultObject"]["Description"]);

            // The request is made as lowercase svu and still lists SVU's two entries, ordered id1
            // then id2.
            JToken list = Call("svu", "api/man/SV/getallstellvertreter")["ResultObjectCollection"];
            Assert.Equal(new[] { id1, id2 }, list.Select(s => (string)s["ID"]));
            Assert.Equal("Krank", (string)list[0]["Description"]);

            // An unknown ID fails the delete; the others are deleted all the same.
            Assert.False((bool)Call("SVU", "api/man/SV/deletestellvertreter", "[\"" + id1 + "\",\"UNBEKANNT\",\"" + id2 + "\"]"));
            // Both known IDs were deleted despite the failed result.
            Assert.Empty(Call("SVU", "api/man/SV/getallstellvertreter")["ResultObjectCollection"]);
            id1 = (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", 1, 10))["ResultObject"]["ID"];
            // A delete that names only known IDs reports true.
            Assert.True((bool)Call("SVU", "api/man/SV/deletestellvertreter", "[\"" + id1 + "\"]"));

            // Another user's entry is neither deleted nor overwritten; a new entry belongs to the caller.
            TestHost.Sql("delete from SYS_BENUTZER_STELLVERTRETER where ID='SVX1' or KUERZEL='SVX'");
            // An entry owned by SVX, with dates in 2031.
            TestHost.Sql("insert into SYS_BENUTZER_STELLVERTRETER (ID, KUERZEL, NAME, BEGINDATE, ENDDATE) values ('SVX1', 'SVX', 'X', '2031-01-01', '2031-02-01')");
            Assert.False((bool)Call("SVU", "api/man/SV/deletestellvertreter", "[\"SVX1\"]"));
            Assert.NotNull((string)Call("SVU", "api/man/SV/editstellvertreter", sv("SVX1", 1, 10))["Error"]["ErrorMsg"]);
            // After the refused edit, the row's owner is still SVX.
            Assert.Equal("SVX", (string)Scalar("select KUERZEL from SYS_BENUTZER_STELLVERTRETER where ID='SVX1'"));
            // The body names SVX as owner, but the stored entry belongs to the caller, SVU.
            Assert.Equal("SVU", (string)Call("SVU", "api/man/SV/addstellvertreter", sv("", 1, 10).Replace("\"SVU\"", "\"SVX\""))["ResultObject"]["KUERZEL"]);
        }

        [Fact]
        public void CaseIsMadeFromTwoCaptureDocuments()
        {
            // Mandant comes from ManagementTests through using static and is called for client
            // 5202 and user VGU.
            Mandant(5202, "VGU");
            // Removes the stack, the two documents, their booking rows and client 5202's info rows
            // left by earlier runs.
            TestHost.Sql("delete from SYS_STAPEL where ID='ST5202'");
            TestHost.Sql("delete from SYS_DMS_HEFT where ID in ('VG5202A', 'VG5202B')");
            TestHost.Sql("delete from SYS_BU_MAIN where HEFT_ID in ('VG5202A', 'VG5202B')");
            TestHost.Sql("delete from SYS_DMS_INFO2 where MANDANTENNR=5202");
            // The stack's ARO value A1:R1:O1 must be copied into the case's info row.
            TestHost.Sql("insert into SYS_STAPEL (ID, NAME, MANDNR, KANZLEI, BETRIEBNR, ARO) values ('ST5202', 'Eingang', 5202, 1, 1, 'A1:R1:O1')");
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, STAPEL_ID, MAPPEN_ID, NAME) values ('VG5202A', 'ST5202', '', 'A'), ('VG5202B', 'ST5202', '', 'B')");
            TestHost.Sql("insert into SYS_BU_MAIN (HEFT_ID, KONTO, KONTO_BEZ_, BELEGDATUM, BUTEXT, BELEGFELD1, BRUTTO) values ('VG5202A', 70001, 'Lieferant', '2024-05-02', 'Ware', 'RE-17', 119.5)");
            // Document B has only an account, a date and a gross amount, so its INFO line has
            // empty fields.
            TestHost.Sql("insert into SYS_BU_MAIN (HEFT_ID, KONTO, BELEGDATUM, BRUTTO) values ('VG5202B', 70002, '2024-05-03', 20)");

            // The case names both documents in DOC_UIDS and gives its dates as dd.MM.yyyy.
            string vorgang = "{\"IS_FOLDER\":false,\"FIX\":\"1\",\"BETREFF\":\"Rechnung Mai\",\"DOC_UIDS\":[\"VG5202A\",\"VG5202B\"],\"AN\":\"PKU\",\"EMPFAENGERART\":0,"
                + "\"ERSTELLER\":\"VGU\",\"ERSTELLT\":\"01.05.2024\",\"FAELLIG\":\"15.05.2024\"}";
            Assert.True((bool)Call("VGU", "api/man/vorgang/writevorgangentry?sStackID=ST5202", vorgang)["ResultObject"]);

            string folder = (string)Scalar("select FOLDER_ID from SYS_DMS_INFO2 where MANDANTENNR=5202");
            Assert.Equal("A1:R1:O1", (string)Scalar("select ARO from SYS_DMS_INFO2 where MANDANTENNR=5202"));
            Assert.Equal("Mandant 5202", (string)Scalar("select MANDANTNAME from SYS_DMS_INFO2 where MANDANTENNR=5202"));
            // INFO has one line per booking row, document A first, with tab-separated account,
            // account name, receipt date, text, BELEGFELD1 and gross. Missing values are empty,
            // dates read like 02.05.2024 00:00:00, and the amounts appear as 119,5 and 20.
            Assert.Equal("70001\tLieferant\t02.05.2024 00:00:00\tWare\tRE-17\t119,5\n70002\t\t03.05.2024 00:00:00\t\t\t20\n", (string)Scalar("select INFO from SYS_DMS_INFO2 where MANDANTENNR=5202"));
            Assert.Equal(DateTime.Today, ((DateTime)Scalar("select LETZTE_AENDERUNG from SYS_DMS_INFO2 where MANDANTENNR=5202")).Date);
            // FAELLIG is taken from the case's "15.05.2024".
            Assert.Equal(new DateTime(2024, 5, 15), (DateTime)Scalar("select FAELLIG from SYS_DMS_INFO2 where MANDANTENNR=5202"));
            // The folder takes its name from BETREFF and is stored with FOLDERTYPE 2.
            Assert.Equal("Rechnung Mai", (string)Scalar("select NAME from SYS_MAPPEN where ID=? and FOLDERTYPE=2", folder));
            // Both documents are moved into the new folder and marked READ_ONLY = 1 and STAT_GESP
            // = 1.
            Assert.Equal(2, Convert.ToInt32(Scalar("select count(*) from SYS_DMS_HEFT where MAPPEN_ID=? and READ_ONLY=1 and STAT_GESP=1", folder)));

            // An unknown stack makes the request fail with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("VGU", HttpMethod.Post, "api/man/vorgang/writevorgangentry?sStackID=UNBEKANNT", vorgang).StatusCode);
        }

        [Fact]
        public void ResubmissionsOfADocumentAreSavedAndRead()
        {
            TestHost.Sql("delete from SYS_DMS_HEFT where ID='WV5203'");
            TestHost.Sql("delete from SYS_WIEDERVORLAGE where HEFT_ID='WV5203'");
            // A document with no stack and no folder, needed only so that its resubmissions have a
            // target.
            TestHost.Sql("insert into SYS_DMS_HEFT (ID, STAPEL_ID, MAPPEN_ID, NAME) values ('WV5203', '', '', 'Dok')");

            // The two dates are sent as UTC, with UIDs a and b set by the client.
            string dates = "[{\"UID\":\"a\",\"WV_DATUM\":\"2030-01-02T09:00:00Z\"},{\"UID\":\"b\",\"WV_DATUM\":\"2030-03-04T09:00:00Z\"}]";
            Assert.True((bool)Call("WVU", "api/man/wiedervorlagen/savewiedervorlagenbydoc?sDocID=WV5203", dates)["ResultObject"]);
            JToken read = Call("WVU", "api/man/wiedervorlagen/getwiedervorlagenbydoc?sDocID=WV5203")["ResultObjectCollection"];
            // Dates come back in local time and in date order; for example, 09:00 UTC is read as
            // 10:00 on a machine one hour ahead of UTC.
            Assert.Equal(new[] { new DateTime(2030, 1, 2, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), new DateTime(2030, 3, 4, 9, 0, 0, DateTimeKind.Utc).ToLocalTime() },
                read.Select(w => (DateTime)w["WV_DATUM"]));
            // The client's UID a is not among those read back.
            Assert.DoesNotContain("a", read.Select(w => (string)w["UID"]));

            // An unknown document gives an error containing "nicht geladen".
            Assert.Contains("nicht geladen", (string)Call("WVU", "api/man/wiedervorlagen/getwiedervorlagenbydoc?sDocID=UNBEKANNT")["Error"]["ErrorMsg"]);
        }
    }
}
