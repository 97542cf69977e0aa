namespace UAWebCommon.Models
{
    /// <summary>A password change: the user's current and new password.</summary>
    public class UserPwdInfo
    {
        public string KUERZEL { get; set; }
        public string OLDPWD { get; set; }
        public string PWD { get; set; }
    }

    /// <summary>The keys of the capture screen's shortcuts and buttons.</summary>
    public class UserErfassungHotKeys
    {
        public string HOTKEY_SAVE { get; set; }
        public string HOTKEY_ACCEPT { get; set; }
        public string BUTTONS_ADD { get; set; }
        public string BUTTONS_ENTER { get; set; }
        public string BUTTONS_SPLIT { get; set; }
    }
}
