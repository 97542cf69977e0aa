// Stand-in for the common_cs helper library: splitting a counter-account ("Gegenkonto") string.
namespace common_cs
{
    public static class CHelpers
    {
        /// <summary>"4400" gives account 4400 and sub-account -1; "4400-2" (also "4400/2", "4400.2") gives 4400 and 2.</summary>
        public static void SplitGKonto(string gkonto, out long konto, out int uknr)
        {
            string[] parts = (gkonto ?? "").Trim().Split(new[] { '-', '/', '.' }, 2);
            long.TryParse(parts[0].Trim(), out konto);
            if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), out uknr))
                uknr = -1;
        }
    }
}
