/*
 * Web API endpoints under api/man/system give the web client system-wide and per-user settings.
 * Most actions open an ODBC connection from the global settings and read single values from system
 * or preference tables, then wrap them in an ObservableResult or return them directly. Themes are
 * kept in two places: a per-user setting in the database and a global SelectedTheme.txt under
 * ~/Content/Settings, which is the fallback when a user has no own theme. The uploaded logo and
 * the SelectedLogo.txt that points at it are written to the same folder. Only the SMTP update and
 * the global theme save also check that the caller belongs to the ADMINISTRATOREN group.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using UAManagement;
using UAManagement.BBS;
using UAManagement.Context;
using UAManagement.Helpers;
using UAManagement.Logging;
using UAManagement.Server;
using UAWebCommon.Helpers;
using UAWebCommon.Models;

namespace UAWebManagementService.Controller
{
    /// <summary>
    /// GetSystemData fills Fibu, UKNRInUse and ShowWarenEingangWf, and nOEM_Type and IsSBA keep
    /// their defaults (0 and false) in that reply.
    /// </summary>
    public class SystemContextData
    {
        public int Fibu { get; set; }
        public bool UKNRInUse { get; set; }
        public bool ShowWarenEingangWf { get; set; }
        public int nOEM_Type { get; set; }
        public bool IsSBA { get; set; }
    }

    /// <summary>
    /// GetErfassungsSettingsData fills the three flags, each true only when the stored integer is
    /// exactly 1.
    /// </summary>
    public class ErfassungContextData
    {
        public bool AppendedFieldsInMask { get; set; }
        public bool WFAutoSplit { get; set; }
        public bool NoKontoKosStDescription { get; set; }
        public CManageError Error { get; set; }
    }

    /// <summary>
    /// The deep-link roles can reach every action in this controller, so admin-only changes need
    /// their own group check inside the action.
    /// </summary>
    [RoutePrefix("api/man/system")]
    [Authorize(Roles = "members, deep_link_wf_view, deep_link_arc_view")]
    public class SystemController : ApiController
    {
        /// <summary>
        /// Methode um Einstellungen, welche im Einscannen benötigt werden, zu holen
        /// </summary>
        [HttpGet]
        [Route("geterfassungsettingsdata")]
        public IHttpActionResult GetErfassungsSettingsData()
        {
            // There is no catch in this action, so a database failure goes through Web API's own
            // error handling instead of an ObservableResult.
            var obsRes = new ObservableResult<ErfassungContextData>(true);
            var data = new ErfassungContextData();
            using (var mycon = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                mycon.Open();
                data.AppendedFieldsInMask = false;
                // The key is spelled "ApendedFieldsInMask" and must match the stored key exactly;
                // any value other than 1 (0, 2, or a missing entry) gives false.
                var appendedFields = SystemContextVarHelper.GetINT_WERTFromKey("ApendedFieldsInMask", mycon);
                data.AppendedFieldsInMask = appendedFields == 1 ? true : false;

                var wfAutoSplit = SystemContextVarHelper.GetINT_WERTFromKey("WFAutoSplit", mycon);
                data.WFAutoSplit = wfAutoSplit == 1 ? true : false;

                var noKtoKstDesciption = SystemContextVarHelper.GetINT_WERTFromKey("NoKontoKosStDescription", mycon);
                data.NoKontoKosStDescription = noKtoKstDesciption == 1 ? true : false;
            }

            if (data != null)
            {
                if (data.Error != null)
                {
                    obsRes.Error = data.Error;
                    obsRes.ResultObject = null;
                }
                else
                {
                    obsRes.ResultObject = data;
                }
            }
            else
            {
                obsRes.Error = null;
                obsRes.ResultObject = null;
            }

            return Ok(obsRes);
        }

        [HttpGet]
        [Route("getUD_TEXT_AUSWAHL")]
        public IHttpActionResult GetUD_TEXT_AUSWAHL(int mandNr, int kanzlei)
        {
            var UD_TEXT_AUSWAHLValue = "0";

            using (var mycon = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                mycon.Open();
                // Both values are ints put into the SQL text, so only digits and a minus sign can
                // reach the statement; MANDANT is compared as a quoted string, KANZLEI as a
                // number.
                var myCommand = new OdbcCommand($@"SELECT  WERT, XML_SETTINGS FROM SYS_MAND_PREF WHERE MANDANT = '{mandNr}' AND KANZLEI={kanzlei} AND SCHLUESSEL = '{"UDTEXT_AUSWAHL"}';", mycon);
                OdbcDataReader myreader;
                myreader = myCommand.ExecuteReader();

                // If there is no matching row the reply stays "0"; if there are several, the WERT
                // of the last row read wins.
                while (myreader.Read())
                {
                    UD_TEXT_AUSWAHLValue = myreader["WERT"].ToString();
                }
            }

            // The raw string is returned without an ObservableResult wrapper.
            return Ok(UD_TEXT_AUSWAHLValue);
        }

        /// <summary>
        /// Methode ob UKNR in Nutzung ist (nur Buchhaltung)
        /// </summary>
        [HttpGet]
        [Route("getuknrinuse")]
        public IHttpActionResult GetUKNRInUse()
        {
            var obsRes = new ObservableResult<bool>(true);

            // UKNR counts as in use only when the global Fibu setting is FIBU.Bestellung, and
            // every other value gives false.
            if (GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.Fibu == Uniarchiv.Context.FIBU.Bestellung)
            {
                obsRes.ResultObject = true;
            }
            else
            {
                obsRes.ResultObject = false;
            }

            return Ok(obsRes);
        }

        [HttpGet]
        [Route("getfibu")]
        public IHttpActionResult GetFibu()
        {
            var systemContext = GlobalSettings.GetGlobalSettings();
            // The enum is sent as its integer value, so the client has to map the number back
            // itself.
            return Ok((int)systemContext.BaseSystemContext.ConContext.Fibu);
        }
        /// <summary>
        /// Methode um aus der MwST-AT-Datei die Inhalte als Liste zu holen
        /// </summary>
        [HttpGet]
        [Route("getmwstlist")]
        public IHttpActionResult GetMwStList()
        {
            var obsRes = new ObservableResult<double>(false);
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                // The rates are read from the DEF_SYNC directory of the global context and
                // returned as a collection, so the constructor gets false as in the other list
                // actions.
                obsRes.ResultObjectCollection = CHelpFunctions.GetMwstList(mySystemContext.Dirs.DEF_SYNC);
                obsRes.Error = null;
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Methode um SystemContext Daten zu holen.
        /// </summary>
        [HttpGet]
        [Route("getsystemdata")]
        public IHttpActionResult GetSystemData()
        {
            var systemContext = GlobalSettings.GetGlobalSettings();
            var myresult = new SystemContextData();

            using (var mycon = new OdbcConnection(systemContext.BaseSystemContext.ConContext.ConnStrUD))
            {
                mycon.Open();

                
                // Fibu and UKNRInUse come from the cached connection context; only the SYSPARA
                // value below needs the open connection.
                myresult.Fibu = (int)systemContext.BaseSystemContext.ConContext.Fibu;   
               

                myresult.UKNRInUse = (systemContext.BaseSystemContext.ConContext.Fibu == Uniarchiv.Context.FIBU.Bestellung) ? true : false; 

              

                var showWarenEingangWf = CHelpFunctions.GetValueFromSysPara("SHOW_WARENEINGANG_WF", CHelpFunctions.SysParaValueType.intvalue, mycon);
                if (string.IsNullOrWhiteSpace(showWarenEingangWf))
                {
                    myresult.ShowWarenEingangWf = false;
                }
                else
                {
                    // A blank value means false; otherwise the text goes through Int16 to bool, so
                    // "0" gives false and "1" or "2" gives true, while non-numeric text throws and
                    // is not caught here. This differs from the Erfassung flags, where only
                    // exactly 1 counts.
                    myresult.ShowWarenEingangWf = Convert.ToBoolean(Convert.ToInt16(showWarenEingangWf));
                }
            }

            return Ok(myresult);
        }

        /// <summary>
        /// Methode um SMTP-Daten zu aktualisieren
        /// </summary>
        [HttpPost]
        [Route("updatesmtp")]
        public IHttpActionResult UpdateSMTP(SMTPSettingsInfo smtpInfo)
        {
            var obsRes = new ObservableResult<SMTPSettingsInfo>(true);
            var result = new SMTPSettingsInfo();
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();

                    // The caller must be in a group whose upper-cased name is ADMINISTRATOREN;
                    // otherwise an error goes back with HTTP 200 and nothing is written.
                    if (Gruppe.GetByUser(this.User.Identity.Name, false, mycon).Result.Where(c => c.NAME.ToUpper() == "ADMINISTRATOREN").FirstOrDefault() == null)
                    {
                        obsRes.Error = new CManageError("Die Zugriffsrechte sind unzureichend.");
                        return Ok(obsRes);
                    }

                    // The host, port, user, password, authentication type and SSL flag are passed
                    // on as received, with no checks in this action.
                    result = SMTPSettings.Update(smtpInfo.SMTPHOST, smtpInfo.SMTPPORT, smtpInfo.SMTPUSERNAME, smtpInfo.SMTPPASSWD, smtpInfo.AuthType, smtpInfo.SSLEnabled, mycon);

                    if (result.Error != null)
                    {
                        obsRes.Error = result.Error;
                        obsRes.ResultObject = null;
                    }
                    else
                    {
                        obsRes.ResultObject = result;
                        obsRes.Error = null;
                    }
                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Methode um SMTP-Daten zu holen
        /// </summary>
        [HttpGet]
        [Route("getsmtp")]
        public IHttpActionResult GetSMTP()
        {
            var obsRes = new ObservableResult<SMTPSettingsInfo>(true);
            var result = new SMTPSettingsInfo();
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();

                    result = SMTPSettings.GetInfo(mycon);

                    // If GetInfo returns null, neither branch runs and the reply keeps the
                    // ObservableResult's initial state.
                    if (result != null)
                    {
                        if (result.Error != null)
                        {
                            obsRes.Error = result.Error;
                            obsRes.ResultObject = null;
                        }
                        else
                        {
                            obsRes.ResultObject = result;
                            obsRes.Error = null;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(obsRes);
        }

        /// <summary>
        /// Methode um Einstellungen, welche im Workflow benötigt werden, zu holen
        /// </summary>
        [HttpGet]
        [Route("getworkflowsettingsdata")]
        public IHttpActionResult GetWorkflowSettingsData()
        {
            var obsRes = new ObservableResult<WebWorkflowSettingsData>(true);
            var myWebWorkflowSettingsData = new WebWorkflowSettingsData();
            // This action builds and initialises its own connection context instead of using the
            // cached global one.
            var conContext = new CConnectionContext();
            conContext.Init();

            using (var myCon = new OdbcConnection(conContext.ConnStrUD))
            {
                myCon.Open();

                var myCmdScrollHistoryToEnd = new OdbcCommand();
                myCmdScrollHistoryToEnd.Connection = myCon;
                // ODBC placeholders are positional, so the parameter names are ignored and the two
                // AddWithValue calls must stay in the order of the question marks: user first, key
                // second.
                myCmdScrollHistoryToEnd.CommandText = "SELECT WERT FROM SYS_USER_PREF where KUERZEL=? and SCHLUESSEL=?";
                myCmdScrollHistoryToEnd.Parameters.AddWithValue("", this.User.Identity.Name);
                myCmdScrollHistoryToEnd.Parameters.AddWithValue("", "WF_SCROLL_HISTORY_TO_END");

                using (var readerScrollHistoryToEnd = myCmdScrollHistoryToEnd.ExecuteReader())
                {
                    if (readerScrollHistoryToEnd.Read())
                    {
                        var res = 0;
                        // A missing or non-numeric WERT leaves res at 0 and gives false; only 1
                        // gives true.
                        int.TryParse(readerScrollHistoryToEnd["WERT"].ToString(), out res);
                        myWebWorkflowSettingsData.ScrollHistoryToEnd = ((res == 1) ? true : false);
                    }
                }

                var myCmdRejectWithNotice = new OdbcCommand();
                myCmdRejectWithNotice.Connection = myCon;
                myCmdRejectWithNotice.CommandText = "select INT_WERT from SYSPARA_ where NAME= 'WF_RejectWithNotice'";

                using (var readerRejectWithNotice = myCmdRejectWithNotice.ExecuteReader())
                {
                    if (readerRejectWithNotice.Read())
                    {
                        // The direct cast needs INT_WERT to be a non-null 32-bit integer, and a
                        // NULL or other type throws here. If there is no row, the flag keeps its
                        // default.
                        myWebWorkflowSettingsData.WF_RejectWithNotice = ((int)readerRejectWithNotice["INT_WERT"] == 1) ? true : false;
                    }
                }
            }

            if (myWebWorkflowSettingsData != null)
            {
                if (myWebWorkflowSettingsData.Error != null)
                {
                    obsRes.Error = myWebWorkflowSettingsData.Error;
                    obsRes.ResultObject = null;
                }
                else
                {
                    obsRes.ResultObject = myWebWorkflowSettingsData;
                }
            }
            else
            {
                obsRes.Error = null;
                obsRes.ResultObject = null;
            }

            return Ok(obsRes);
        }
        [HttpPut]
        [Route("WriteErrorLog")]
        public IHttpActionResult WriteErrorLog(ClientError clientError)
        {

            // An empty or null message is refused with 400; the text is written to the UAWebNG log
            // as an error entry without further checks.
            if (string.IsNullOrEmpty(clientError.message))
            {
                return StatusCode(System.Net.HttpStatusCode.BadRequest);
            }
            var log = LogPool.Get(ProductName.UAWebNG, string.Empty);
            log.WriteLogEntry(LogEntryType.Error, clientError.message);
           return Ok();
        }
        [HttpPost]
        [Route("saveUserTheme")]
        public IHttpActionResult SaveUserTheme(string sThemePath)
        {
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            var obsRes = new ObservableResult<bool>(true);
            obsRes.Error = null;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    // The path is stored as the per-user setting UNIWEBNG_USER_THEME, and the bool
                    // from the save call becomes the result.
                    var myResult = UAManagement.BBS.User.SaveUserSettingExt(this.User.Identity.Name, "UNIWEBNG_USER_THEME", sThemePath, "", mycon);
                    obsRes.ResultObject = myResult;
                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return Ok(obsRes);
        }
        [HttpGet]
        [Route("getUserTheme")]
        public IHttpActionResult GetUserTheme()
        {
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            var obsRes = new ObservableResult<string>(true);
            obsRes.Error = null;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    var sComment = "";
                    var sTheme = "";
                    UAManagement.BBS.User.LoadUserSetting(this.User.Identity.Name, "UNIWEBNG_USER_THEME", out sTheme, out sComment, mycon);
                    // Only when the user has no own theme is the global SelectedTheme.txt used as
                    // the fallback.
                    if (string.IsNullOrWhiteSpace(sTheme))
                    {
                        var path = Path.Combine(HostingEnvironment.MapPath("~/Content"), "Settings", "SelectedTheme.txt");
                        if (File.Exists(path))
                        {
                            var sr = new StreamReader(path);
                            var line = sr.ReadLine();
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                // The file's first line is expected as key=value, so
                                // "SelectedThemePath=Styles/Blue/dist/UniWebNg_BLUE.css" gives the
                                // part after the first '='. A line without '=' throws and becomes
                                // HTTP 500, and a value that itself holds '=' is cut at its second
                                // '='.
                                sTheme = line.Split('=')[1];
                            }
                            sr.Close();
                            sr.Dispose();
                        }
                    }
                    // If there is neither a user setting nor a usable file, the result is the
                    // empty or blank value that LoadUserSetting left.
                    obsRes.ResultObject = sTheme;

                }
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return Ok(obsRes);
        }

        [HttpGet]
        [Route("getGlobalUserTheme")]
        public IHttpActionResult GetGlobalUserTheme()
        {
            var obsRes = new ObservableResult<string>(true);
            obsRes.Error = null;
            StreamReader sr = null;
            StreamWriter sw = null;
            try
            {
                var path = Path.Combine(HostingEnvironment.MapPath("~/Content"), "Settings", "SelectedTheme.txt");
                // An existing file with a blank first line gives the built-in blue theme path
                // without rewriting the file.
                if (File.Exists(path))
                {
                    sr = new StreamReader(path);
                    var line = sr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        obsRes.ResultObject = line.Split('=')[1];
                    }
                    else
                    {
                        obsRes.ResultObject = "Styles/Blue/dist/UniWebNg_BLUE.css";
                    }

                }
                else
                {
                    // A missing file is created with the default blue theme, so this GET can write
                    // to the Settings folder.
                    sw = new StreamWriter(path, false);
                    sw.WriteLine("SelectedThemePath=Styles/Blue/dist/UniWebNg_BLUE.css");
                    obsRes.ResultObject = "Styles/Blue/dist/UniWebNg_BLUE.css";
                }

            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
                if (sw != null)
                {
                    // Closing the writer flushes the line to disk, and without it the new file
                    // could stay empty.
                    sw.Close();
                    sw.Dispose();
                }
            }

            return Ok(obsRes);
        }

        [HttpPost]
        [Route("saveGlobalUserTheme")]
        public IHttpActionResult SaveGlobalUserTheme(string sThemePath)
        {
            var mySystemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            var obsRes = new ObservableResult<bool>(true);
            obsRes.Error = null;
            obsRes.ResultObject = true;

            try
            {
                using (var mycon = new OdbcConnection(mySystemContext.ConContext.ConnStrUD))
                {
                    mycon.Open();
                    // Besides the admin check, the path is refused when blank, when it holds ".."
                    // or ":", or when it starts with a slash or backslash, so only relative paths
                    // without parent steps are written.
                    if (Gruppe.GetByUser(this.User.Identity.Name, false, mycon).Result.Where(c => c.NAME.ToUpper() == "ADMINISTRATOREN").FirstOrDefault() == null
                        || string.IsNullOrWhiteSpace(sThemePath) || sThemePath.Contains("..") || sThemePath.Contains(":") || sThemePath.StartsWith("/") || sThemePath.StartsWith("\\"))
                    {
                        obsRes.ResultObject = false;
                        obsRes.Error = new CManageError("Die Zugriffsrechte sind unzureichend oder der Pfad ist ungültig.");
                        return Ok(obsRes);
                    }
                }

                // The connection is already closed here, because the database is needed only for
                // the group check.
                var path = Path.Combine(HostingEnvironment.MapPath("~/Content"), "Settings", "SelectedTheme.txt");


                // The file is overwritten as a whole (append is false), so it always holds exactly
                // one SelectedThemePath line.
                var sw = new StreamWriter(path, false);
                sw.WriteLine("SelectedThemePath=" + sThemePath);
                sw.Close();
                sw.Dispose();



            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return Ok(obsRes);
        }

        [HttpPost]
        [Route("uploadcustomlogo")]
        public async Task<IHttpActionResult> UploadCustomLogo()
        {
            var systemContext = GlobalSettings.GetGlobalSettings().BaseSystemContext;

            var obsRes = new ObservableResult<bool>(true);
            var destPath = HostingEnvironment.MapPath("~/Content/Settings");
            StreamWriter swLogoPath = null;

            try
            {

                // The request must be multipart, and the Content/Settings folder must already
                // exist, because the provider saves files straight into it.
                if (!Request.Content.IsMimeMultipartContent() || !Directory.Exists(destPath))
                {
                    return InternalServerError(new Exception("Der Image-Pfad konnte nicht gefunden werden!"));
                }

                var streamProvider = new CustomMultipartFormDataStreamProvider(destPath);

                // Reading the multipart body writes every file part to disk under destPath before
                // the counts below are checked.
                await Request.Content.ReadAsMultipartAsync(streamProvider);

                var filenames = new List<FileInfo>();

                foreach (var fileData in streamProvider.FileData)
                {
                    filenames.Add(new FileInfo(fileData.LocalFileName));
                }

                if (filenames.Count <= 0)
                {
                    return InternalServerError(new Exception("Fehler beim Übertragen der Datei!"));
                }

                if (filenames.Count > 1)
                {
                    // With more than one file, all saved parts are deleted before the error, so no
                    // stray uploads stay in the folder.
                    filenames.ForEach(f => f.Delete());
                    return InternalServerError(new Exception("Es wurden zu viele Dateien übertragen!\nEs darf maximal eine Datei übertragen werden!"));
                }

                string LogoPath = Path.Combine(destPath, "SelectedLogo.txt");
                // SelectedLogo.txt is written before the move, so if the move fails the text still
                // points at MainLogo.png.
                swLogoPath = new StreamWriter(LogoPath, false);
                swLogoPath.WriteLine("SelectedThemePath=/Content/Settings/MainLogo.png"); // MainLogo kann nicht vorgegeben werden, dient hier nur zum Aufruf im Client

                // FileInfo.MoveTo throws when the target exists, so the old MainLogo.png has to be
                // deleted first.
                if (File.Exists(Path.Combine(destPath, "MainLogo.png")))
                {
                    File.Delete(Path.Combine(destPath, "MainLogo.png"));
                }

                // The uploaded file is renamed to MainLogo.png whatever its format or original
                // name was.
                filenames[0].MoveTo(Path.Combine(destPath, "MainLogo.png"));

                obsRes.Error = null;
                obsRes.ResultObject = true;
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            finally
            {
                if (swLogoPath != null)
                {
                    // Closing in finally flushes SelectedLogo.txt even when a later step throws.
                    swLogoPath.Close();
                    swLogoPath.Dispose();
                }
            }

            return Ok(obsRes);
        }
    }
}
