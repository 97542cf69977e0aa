// Stand-in for Uniarchiv.UACommonUD: the state of a capture document after the mandatory-field check.
namespace Uniarchiv.UACommonUD
{
    public enum DocState { Unvollstaendig = 0, Vollstaendig = 1 }
}
