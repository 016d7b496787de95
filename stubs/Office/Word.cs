// Stands in for the Word object model (Microsoft.Office.Interop.Word) behind an Outlook inspector's editor:
// a Document holding the item's text, and its Application's Selection (Start/End) whose Text is the selected part.
namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        internal Document(string content)
        {
            Application = new Application(content ?? string.Empty);
        }

        public Application Application { get; }
    }

    public class Application
    {
        internal Application(string content)
        {
            Selection = new Selection(content);
        }

        public Selection Selection { get; }
    }

    public class Selection
    {
        private readonly string _content;

        internal Selection(string content)
        {
            _content = content;
        }

        public int Start { get; set; }

        public int End { get; set; }

        public string Text => _content.Substring(Start, End - Start);
    }
}
