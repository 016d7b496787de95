// Stand-in for the product's hidden strings: the code hides its own strings behind ProtectedStrings.Get(id).
// Nothing here decodes them; every id returns the same fixed placeholder.
namespace PlannerAddIn.BE
{
    internal static class ProtectedStrings
    {
        /// <summary>
        /// Every id, known or not, returns the same text.
        /// </summary>
        internal static string Get(int id)
        {
            return "[protected string]";
        }
    }
}
