/*
 * Only string constants live here. Each GC_ value is a plain literal written like a handler's
 * method name, so renaming a handler does not change the text logged for it.
 */
namespace Metadata_Manager.Resources
{
    /// <summary>
    /// Log category and method names of the shared list-view and profile handlers.
    /// </summary>
    public static class ErrorCode
    {
        public const string GenericComponent = "Generic Component";
        public const string GC_FilterClose_Event = "FilterClose_MouseLeftButtonDown";
        public const string GC_ProfileManager_Event = "Arrow_Click";
        public const string GC_ListView_CheckBoxChecked = "ListView_CheckBoxChecked";
        public const string GC_ListView_CheckBoxUnChecked = "ListView_CheckBoxUnChecked";
        /// <summary>
        /// The value is just "GetParent", without the ListView_CheckBox prefix that the constant's
        /// name carries.
        /// </summary>
        public const string GC_ListView_CheckBoxGetParent = "GetParent";
        public const string GC_ShowFolderDocuments_MouseDoubleClick = "ShowFolderDocuments_MouseDoubleClick";
    }
}
