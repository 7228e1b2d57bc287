using System.Text.RegularExpressions;

namespace CoreLib
{
    public static class StringLike
    {
        /// <summary>
        /// Wildcard match of the whole text, ignoring case: '*' stands for any run of characters,
        /// '?' for one character. A null text matches nothing.
        /// </summary>
        public static bool Like(this string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
