// Stand-in for the licence gate of the Uniarchiv library (CUserContext.Build with a licence code): it always
// refuses, so whatever needs a licensed user context (the PDF printer) stops there.
using UAManagement;

namespace Uniarchiv.Context
{
    public enum LicenseModel { TRUST }

    public class CSystemContext
    {
        public CSystemContext(bool bInit = true)
        {
        }
    }

    public class CUserContext
    {
        /// <summary>True only after a licence was granted, which this stand-in never does.</summary>
        public bool IsLicensed { get; private set; }

        public BoolResult Build(CSystemContext sysContext, string sCode, string sKuerzel, string sPassword, LicenseModel model)
        {
            IsLicensed = false;
            return new BoolResult(false, "Keine gültige Lizenz.");
        }
    }
}
