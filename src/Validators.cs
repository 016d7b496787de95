using System.IO;
using System.Linq;

namespace PlannerAddIn
{
    internal static class Validators
    {
        internal static string GetAlias(string emailAddress)
        {
            if (string.IsNullOrEmpty(emailAddress))
            {
                return emailAddress;
            }
            int at = emailAddress.IndexOf('@');
            return at > 0 ? emailAddress.Substring(0, at) : emailAddress;
        }

        /// <summary>
        /// Invalid characters are dropped, not replaced, and trimming runs before spaces are
        /// replaced. For example, " a b?.txt " with replaceSpaces becomes "a_b.txt".
        /// </summary>
        internal static string GetFileNameValid(string fileName, bool replaceSpaces)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }
            var invalidChars = Path.GetInvalidFileNameChars();
            string valid = new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray()).Trim();
            return replaceSpaces ? valid.Replace(' ', '_') : valid;
        }
    }
}
