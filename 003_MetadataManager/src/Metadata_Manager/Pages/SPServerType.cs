using System.Windows.Media;
using Metadata_Manager.Resources;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The taxonomy node kinds and icons under the names the move and copy page uses; they are
    /// GenericResources' own, so nodes of either tree compare alike.
    /// </summary>
    public static class SPServerType
    {
        public static class Type
        {
            public const string TaxonomyStore = GenericResources.TermStoreString;
            public const string TaxonomyGroup = GenericResources.TermGroupString;
            public const string TaxonomyTermSet = GenericResources.TermSetString;
            public const string TaxonomyTerm = GenericResources.TermString;
        }

        public static class Image
        {
            public static ImageSource TaxonomyIcon { get { return GenericResources.termStoreIcon; } }
            public static ImageSource GroupIcon { get { return GenericResources.termSetGroup; } }
            public static ImageSource TermSetIcon { get { return GenericResources.termSetIcon; } }
            public static ImageSource TermIcon { get { return GenericResources.subTermIcon; } }
        }
    }
}
