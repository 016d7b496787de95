using System.Text.RegularExpressions;

namespace PlannerAddIn.BE
{
    public static class UtilityPPS3
    {
        /// <summary>
        /// Regex matching the given task key as a whole word, e.g. "PRJ-12" in a mail subject or text.
        /// </summary>
        public static Regex JiraRegex(string id)
        {
            // Lookarounds block matches inside a longer key, so "PRJ-1" matches neither "PRJ-12"
            // nor "XPRJ-1".
            return new Regex(@"(?<![\w-])" + Regex.Escape(id ?? string.Empty) + @"(?![\w-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
