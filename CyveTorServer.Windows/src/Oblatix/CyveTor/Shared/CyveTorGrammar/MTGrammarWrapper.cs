using System;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.CyveTorGrammar
{
    // Reads tag queries. The grammar: a regular expression over the tags, written #"<expression>".
    public class MTGrammarWrapper
    {
        public TagRegexExpression Parse(string query)
        {
            // The shortest accepted query is #"" (three characters), and its expression is empty.
            if (query == null || query.Length < 3 || !query.StartsWith("#\"", StringComparison.Ordinal) || !query.EndsWith("\"", StringComparison.Ordinal))
            {
                throw new FormatException($"Not a tag query: {query}");
            }

            // This drops the leading #" and the trailing quote. An invalid pattern makes the Regex
            // constructor throw ArgumentException.
            return new TagRegexExpression(new Regex(query.Substring(2, query.Length - 3)));
        }
    }

    public class TagRegexExpression
    {
        public Regex Regex { get; }

        public TagRegexExpression(Regex regex)
        {
            Regex = regex;
        }
    }
}
