using System.Linq;

namespace Shared.Storage.DocumentDb
{
    /// <summary>The documents of one type; each filter that is not null must match one of its values.</summary>
    public class DocumentQuery
    {
        public string DocumentType { get; }

        public string[] Ids { get; set; }

        public string[] Keys { get; set; }

        public string[] Indexes { get; set; }

        public string[] Owners { get; set; }

        public string Timestamp { get; set; }

        public DocumentQuery(string documentType)
        {
            DocumentType = documentType;
        }

        internal bool MatchesNothing
        {
            // An empty filter array matches nothing, so the database is skipped. A null filter
            // means no filter.
            get { return new[] { Ids, Keys, Indexes, Owners }.Any(values => values != null && values.Length == 0); }
        }
    }
}
