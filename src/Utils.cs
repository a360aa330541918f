/*
 * String helpers: extract a group from a regex's first match, or compare two strings ignoring
 * case.
 */
using System.Text.RegularExpressions;

namespace RaldaNo.EvtaRia.MSSQL {
    public static class Utils {
        public static string GetRegexResult(string text, string pattern, int groupIndex) {
            // Matching ignores case, and . also matches newlines.
            Regex reg = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            MatchCollection matches = reg.Matches(text);
            return (matches.Count > 0 && matches[0].Groups.Count >= groupIndex - 1 ? matches[0].Groups[groupIndex].Value : string.Empty);
        }
        public static bool SameText(string string1, string string2) { return string1.ToUpper().Equals(string2.ToUpper()); }
    }
}
