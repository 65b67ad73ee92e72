/*
 * Parses HTML with AngleSharp and reports whether a CSS selector matches any element.
 */
using AngleSharp.Html.Parser;

namespace bstparse
{
    public static class Scrapy
    {
        public static Selector Selector(string html)
        {
            return new Selector(html);
        }
    }

    public class Selector
    {
        private readonly AngleSharp.Html.Dom.IHtmlDocument _doc;

        public Selector(string html)
        {
            // Null html is parsed as an empty document, so exist_css then returns false.
            _doc = new HtmlParser().ParseDocument(html ?? "");
        }

        public bool exist_css(string css)
        {
            return _doc.QuerySelector(css) != null;
        }
    }
}
