/*
 * Serves the user-related endpoints under api/man/User for callers in the members role: global
 * rights, reading and setting the start module, capture hotkeys, user lists and password change.
 * Each action opens its own ODBC connection, passes it to the static User methods of
 * UAManagement.BBS, and wraps the outcome in an ObservableResult that goes out with HTTP 200.
 * Errors reported by the data layer travel inside that result. The signed-in name from
 * User.Identity.Name selects the record for rights and start module, while the hotkey and password
 * actions take the user code from the request. A password change first runs ValidateUser against
 * the current password before writing the new one.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using UAManagement;
using UAManagement.BBS;
using UAWebCommon.Helpers;
using UAWebCommon.Models;
using System.Security.Claims;
using UAManagement.Helpers;

namespace UAWebManagementService.Controller
{
    [RoutePrefix("api/man/User")]
    [Authorize(Roles = "members")]
    public class UserController : ApiController
    {
        [HttpGet]
        [Route("getGlobalRightsForUser")]
        public IHttpActionResult GetGlobalRightsForUser()
        {
            // The connection string comes from the process-wide GlobalSettings, and the using
            // block closes the connection once the response has been built.
            using (OdbcConnection odbcCon = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                odbcCon.Open();
                ObservableResult<GlobaleRechteInfo> retVal = new ObservableResult<GlobaleRechteInfo>(true);

                // The lookup key is the authenticated name, so this endpoint returns only the
                // caller's own rights. An error from the lookup is passed on in place of a result;
                // otherwise RECHTE becomes the payload.
                UserInfo userInfo = UAManagement.BBS.User.GetById(this.User.Identity.Name, odbcCon);
                if (userInfo.Error != null)
                    retVal.Error = userInfo.Error;
                else
                    retVal.ResultObject = userInfo.RECHTE;

                return Ok(retVal);
            }
        }

        [HttpGet]
        [Route("getStartModul")]
        public IHttpActionResult GetStartModul()
        {
            using (OdbcConnection odbcCon = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                odbcCon.Open();
                ObservableResult<int> retVal = new ObservableResult<int>(true);
                // The stored module number is passed through unchanged, and no error is set on
                // this path.
                int startModul = UAManagement.BBS.User.GetStartModul(this.User.Identity.Name, odbcCon);
                retVal.ResultObject = startModul;
                return Ok(retVal);
            }
        }

        /// <summary>
        /// This action changes stored data but is bound to HTTP GET, so startModul arrives as a
        /// query-string parameter, e.g. setStartModul?startModul=3.
        /// </summary>
        [HttpGet]
        [Route("setStartModul")]
        public IHttpActionResult SetStartModul(int startModul)
        {
            using (OdbcConnection odbcCon = new OdbcConnection(GlobalSettings.GetGlobalSettings().BaseSystemContext.ConContext.ConnStrUD))
            {
                odbcCon.Open();
                ObservableResult<BoolResult> retVal = new ObservableResult<BoolResult>(true);
                bool result = UAManagement.BBS.User.SetStartModul(this.User.Identity.Name, startModul, odbcCon);
                // A false result from the data layer is reported as a BoolResult carrying an error
                // message, and success carries an empty message. Both are sent with HTTP 200.
                if (!result)
                {
                    retVal.ResultObject = new BoolResult(result, "Fehler beim Setzen des Startmoduls.");
                }
                else
                {
                    retVal.ResultObject = new BoolResult(result, "");
                }
                return Ok(retVal);
            }
        }

        [HttpGet]
        [Route("geterfassunghotkeys")]
        public IHttpActionResult GetErfassungHotKeys(string kuerzel)
        {
            ObservableResult<UserErfassungHotKeys> retVal = new ObservableResult<UserErfassungHotKeys>(true);
            GlobalSettings gs = GlobalSettings.GetGlobalSettings();
            // The built-in letters are fallbacks. Each of the five settings below overrides its
            // default only when the stored value is non-blank.
            UserErfassungHotKeys defaultHotKeys = new UserErfassungHotKeys();
            defaultHotKeys.HOTKEY_SAVE = "S";
            defaultHotKeys.HOTKEY_ACCEPT = "U";
            defaultHotKeys.BUTTONS_ADD = "S";
            defaultHotKeys.BUTTONS_ENTER = "H";
            defaultHotKeys.BUTTONS_SPLIT = "B";
            using (OdbcConnection odbcCon = new OdbcConnection(gs.BaseSystemContext.ConContext.ConnStrUD))
            {
                string storedValue = "";
                string error = "";
                odbcCon.Open();
                // storedValue is reassigned by every call, so each check sees only the value just
                // loaded. For example, HOTKEY_SAVE stored as "X" replaces "S", while a stored "  "
                // leaves "S".
                UAManagement.BBS.User.LoadUserSetting(kuerzel, "HOTKEY_SAVE", out storedValue, out error, odbcCon);
                if (!string.IsNullOrWhiteSpace(storedValue))
                {
                    defaultHotKeys.HOTKEY_SAVE = storedValue;
                }
                UAManagement.BBS.User.LoadUserSetting(kuerzel, "HOTKEY_ACCEPT", out storedValue, out error, odbcCon);
                if (!string.IsNullOrWhiteSpace(storedValue))
                {
                    defaultHotKeys.HOTKEY_ACCEPT = storedValue;
                }
                UAManagement.BBS.User.LoadUserSetting(kuerzel, "BUTTONS_ADD", out storedValue, out error, odbcCon);
                if (!string.IsNullOrWhiteSpace(storedValue))
                {
                    defaultHotKeys.BUTTONS_ADD = storedValue;
                }
                UAManagement.BBS.User.LoadUserSetting(kuerzel, "BUTTONS_ENTER", out storedValue, out error, odbcCon);
                if (!string.IsNullOrWhiteSpace(storedValue))
                {
                    defaultHotKeys.BUTTONS_ENTER = storedValue;
                }
                UAManagement.BBS.User.LoadUserSetting(kuerzel, "BUTTONS_SPLIT", out storedValue, out error, odbcCon);
                if (!string.IsNullOrWhiteSpace(storedValue))
                {
                    defaultHotKeys.BUTTONS_SPLIT = storedValue;
                }
                retVal.ResultObject = defaultHotKeys;
            }
            return Ok(retVal);
        }

        [HttpGet]
        [Route("getallfull")]
        public IHttpActionResult GetAllUser()
        {
            // Unlike the other actions, this one builds a fresh CConnectionContext initialised
            // with two nulls instead of using the GlobalSettings context.
            CConnectionContext conCon = new CConnectionContext();
            conCon.Init(null, null);
            using (OdbcConnection odbcCon = new OdbcConnection(conCon.ConnStrUD))
            {
                ObservableResult<UserInfo> retVal = new ObservableResult<UserInfo>(false);
                UserInfos userInfos = UAManagement.BBS.User.GetAll(odbcCon);
                if (userInfos.Error != null)
                    retVal.Error = userInfos.Error;
                else
                {
                    // Only users whose INAKTIV field is 0 are returned, as full records from
                    // GetAll.
                    UserInfo[] ar = userInfos.Result.Where(c => c.INAKTIV == 0).ToArray();
                    retVal.ResultObjectCollection = ar;
                }
                return Ok(retVal);
            }
        }

        [HttpGet]
        [Route("getallbasic")]
        public IHttpActionResult GetAllBasicUserInfos()
        {
            UAWebCommon.PrintFunctionInfo.PrintInfo("GetAllBasicUserInfos");

            try
            {
                CConnectionContext conCon = new CConnectionContext();
                conCon.Init(null, null);
                using (OdbcConnection odbcCon = new OdbcConnection(conCon.ConnStrUD))
                {
                    odbcCon.Open();
                    ObservableResult<UserBasicInfo> retVal = new ObservableResult<UserBasicInfo>(false);
                    UserBasicInfo[] ar = UAManagement.BBS.User.GetAllBasicInfos(odbcCon);
                    retVal.ResultObjectCollection = ar;
                    return Ok(retVal);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while opening the connection, becomes HTTP
                // 500 carrying the exception rather than an error inside the result.
                return InternalServerError(ex);
            }
        }

        [HttpPost]
        [Route("setpwd")]
        public IHttpActionResult UpdateUserPWD(UserPwdInfo newPwdInfo)
        {
            ObservableResult<bool> retVal = new ObservableResult<bool>(true);
            UAManagement.Context.CBaseSystemContext cbsc = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            try
            {
                using (OdbcConnection odbcCon = new OdbcConnection(cbsc.ConContext.ConnStrUD))
                {
                    odbcCon.Open();
                    // The old password must match before anything is written. A mismatch returns
                    // false with an error message and leaves the stored password as it was.
                    if (ValidateUser(newPwdInfo.OLDPWD, newPwdInfo.KUERZEL, odbcCon))
                    {
                        Blowfish bwf = new Blowfish("BLOWFISH_KEY_PLACEHOLDER");
                        // The new password is encrypted with the same key string and the same
                        // (user code, password) argument order that ValidateUser uses, so the two
                        // must change together or later validation fails.
                        retVal.ResultObject = UAManagement.BBS.User.UpdatePwd(newPwdInfo.KUERZEL, bwf.EncryptStr(newPwdInfo.KUERZEL, newPwdInfo.PWD), odbcCon);
                        retVal.Error = null;
                    }
                    else
                    {
                        retVal.ResultObject = false;
                        retVal.Error = new CManageError("Das derzeitige Passwort ist nicht korrekt!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are folded into the result as the exception message plus false, so
                // the caller still receives HTTP 200.
                retVal.Error = new CManageError(ex.Message.ToString());
                retVal.ResultObject = false;
            }
            return Ok(retVal);
        }

        /// <summary>
        /// Checks a plain password by encrypting it and comparing it with the stored value of the
        /// first user whose KUERZEL matches exactly. It reads the whole user list to find that
        /// user.
        /// </summary>
        bool ValidateUser(string sPasswd, string sKuerzel, OdbcConnection odbcCon)
        {
            Blowfish bwf = new Blowfish("BLOWFISH_KEY_PLACEHOLDER");
            string sEncPasswd = bwf.EncryptStr(sKuerzel, sPasswd);
            var users = UAManagement.BBS.User.GetAll(odbcCon);
            UserInfo currUser = users.Result.Where(info => info.KUERZEL == sKuerzel).FirstOrDefault();
            // The comparison ignores letter case on both sides, e.g. a stored "ab12" equals a
            // computed "AB12". An unknown user code yields false.
            return (currUser != null && currUser.PASSWORT.ToUpper() == sEncPasswd.ToUpper());
        }


    }
}
