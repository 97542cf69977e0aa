// Stand-in for UAManagement.Helpers: kinds of input-mask elements (FELDER.EXT_ART).
namespace UAManagement.Helpers
{
    public enum ErfassungsMaskType
    {
        StaticsTextField = 1
    }
}
