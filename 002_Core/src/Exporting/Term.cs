using System;

namespace Core.Exporting
{
    /// <summary>
    /// Term entity.
    /// </summary>
    public sealed class Term
    {
        // Term Value.
        public string TermLabel { get; private set; }

        // Term Guid.
        public string TermGuid { get; private set; }

        // Term Path.
        public string TermPath { get; private set; }

        /// <summary>
        /// Values are stored as given; the id is kept as text, not a Guid.
        /// </summary>
        public Term(string label, string id, string path)
        {
            this.TermLabel = label;
            this.TermGuid = id;
            this.TermPath = path;
        }	
    }
}
