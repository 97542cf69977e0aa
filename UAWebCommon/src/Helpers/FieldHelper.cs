using UAManagement.Archiv;

namespace UAWebCommon.Helpers
{
    public static class FieldHelper
    {
        /// <summary>Height of a single-line input field and of a memo field on the web input mask.</summary>
        private const int FIELD_HEIGHT = 22;
        private const int MEMO_HEIGHT = 66;
        private const int ART_MEMO = 2;

        /// <summary>
        /// The bottom edge of the field on the web mask: its top edge plus the height of its kind (memo fields are
        /// three lines high).
        /// </summary>
        public static int GetFieldYEFromType(FeldInfo feldInfo)
        {
            return feldInfo.YA + (feldInfo.ART == ART_MEMO ? MEMO_HEIGHT : FIELD_HEIGHT);
        }
    }
}
