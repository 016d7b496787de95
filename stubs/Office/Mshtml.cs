// Stands in for the MSHTML document (mshtml): an HTMLDocument that HTML is written into, whose body gives the
// rendered text (tags dropped, white space collapsed, line breaks for <br> and block ends, entities decoded).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace mshtml
{
    public interface IHTMLElement
    {
        string outerText { get; }
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }

        void write(params object[] psarray);
    }

    public class HTMLDocument : IHTMLDocument2
    {
        private readonly StringBuilder _html = new StringBuilder();

        public IHTMLElement body => _html.Length == 0 ? null : new HTMLBody(_html.ToString());

        public void write(params object[] psarray)
        {
            foreach (var part in psarray)
            {
                _html.Append(part);
            }
        }

        private class HTMLBody : IHTMLElement
        {
            private readonly string _html;

            public HTMLBody(string html)
            {
                _html = html;
            }

            public string outerText
            {
                get
                {
                    var text = Regex.Replace(_html, @"<(script|style)\b.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, @"\s+", " ");
                    text = Regex.Replace(text, @"\s*(<br\b[^>]*>|</(p|div|li|tr|h[1-6])\s*>)\s*", "\r\n", RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, "<[^>]*>", string.Empty);
                    return WebUtility.HtmlDecode(text).Trim();
                }
            }
        }
    }
}
