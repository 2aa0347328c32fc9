using System.Linq;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation
{
    public class QueryToActivityMatcher
    {
        private readonly TagRegexExpression _expression;

        public QueryToActivityMatcher(MTGrammarWrapper parser, string query)
        {
            // The query is parsed once here, so a malformed query fails when the matcher is made,
            // not during matching.
            _expression = parser.Parse(query);
        }

        // matchTagCombination: the expression is matched against the activity's tags joined by ", "; otherwise against each tag.
        public bool IsSatisfiedBy(TimeSheetActivity activity, bool matchTagCombination)
        {
            // IsMatch succeeds on a match anywhere in the text unless the expression uses ^ and $.
            return matchTagCombination ?
                _expression.Regex.IsMatch(activity.TagCombination) :
                activity.Tags.Any(_expression.Regex.IsMatch);
        }
    }
}
