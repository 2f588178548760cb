/*
 * Keeps the names passed to OnPropertyChanged as constants, so a setter and its binding share one
 * spelling; WPF matches these names to properties exactly, case included.
 */
namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The property names the list settings view model raises PropertyChanged with.
    /// </summary>
    public static class StringResources
    {
        /// <summary>
        /// Its value is StatusMessage, not LoadingDocuments, so raising it refreshes a binding on a
        /// StatusMessage property.
        /// </summary>
        public const string LoadingDocumentsName = "StatusMessage";
        public const string TitleName = "Title";
        public const string DescriptionName = "Description";
        public const string TemplateNameName = "TemplateName";
        /// <summary>
        /// Most settings come in pairs, a value name and a Text name, each raised on its own when
        /// that property changes.
        /// </summary>
        public const string ContentApprovalName = "ContentApproval";
        public const string ContentApprovalTextName = "ContentApprovalText";
        public const string VersioningName = "Versioning";
        public const string VersioningTextName = "VersioningText";
        public const string MinorVersioningName = "MinorVersioning";
        public const string MinorVersioningTextName = "MinorVersioningText";
        public const string RequireCheckoutName = "RequireCheckout";
        public const string RequireCheckoutTextName = "RequireCheckoutText";
        public const string ContentTypesName = "ContentTypes";
        public const string ContentTypesTextName = "ContentTypesText";
        public const string NewFoldersName = "NewFolders";
        public const string NewFoldersTextName = "NewFoldersText";
        public const string AppearInSearchName = "AppearInSearch";
        public const string AppearInSearchTextName = "AppearInSearchText";
        public const string QuickEditName = "QuickEdit";
        public const string QuickEditTextName = "QuickEditText";
        /// <summary>
        /// The two limits have no Text partner.
        /// </summary>
        public const string MajorLimitName = "MajorLimit";
        public const string MinorLimitName = "MinorLimit";
    }
}
