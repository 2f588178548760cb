using System;

namespace Core.Exporting
{
    /// <summary>
    /// XTermSet entity.
    /// </summary>
    public sealed class XTermSet
    {
        // Id
        public Guid Id { get; private set; }

        // TermStoreId
        public Guid TermStoreId { get; private set; }

        /// <summary>
        /// constructor: To mark a XTermSet entity.
        /// </summary>
        /// <param name="id">New XTermSet Id.</param>
        /// <param name="termStoreId">New XTermSet TermStoreId.</param>
        public XTermSet(Guid id, Guid termStoreId)
        {
            Id = id;
            TermStoreId = termStoreId;
        }
    }
}
