using System;

namespace Shared.Storage.DocumentDb
{
    /// <summary>A row of the Document table; Content is the document's JSON text.</summary>
    public class Document
    {
        public string DocumentType { get; set; }

        public string Id { get; set; }

        public string Key { get; set; }

        public string IndexValue { get; set; }

        public string Owner { get; set; }

        /// <summary>
        /// An opaque concurrency token, a new GUID on every write, not a time.
        /// </summary>
        public string Timestamp { get; set; }

        public DateTime? UpdatedUtcTime { get; set; }

        public string Content { get; set; }
    }
}
