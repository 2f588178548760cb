/*
 * Texts the runner writes: a diagnostics section name, a progress pattern, export notices, and
 * fragments joined around a column's display name and value to form error lines.
 */
namespace DMMJobRunner.Resources
{
    /// <summary>
    /// The runner's message texts.
    /// </summary>
    public static class Messages
    {
        public const string DiagnosticMessageSection = "JobRunner Diagnostics";
        /// <summary>
        /// The two placeholders give, say, 3 and 10 as "3/10".
        /// </summary>
        public const string LoadListsProgress = "{0}/{1}";
        public const string ExportStarted = "Export of the selected items started.";
        public const string ExportCompleted = "Export of the selected items completed.";
        public const string ErrorUserFieldResolveFromOtherWeb = "The lookup field '{0}' looks up a list of another web and cannot be resolved.";

        // Error lines read "Column '<display name>' ...".
        public const string ErrorColumnText1 = "Column '";
        public const string ErrorColumnText2 = "Unable to resolve ";
        public const string ErrorColumnText3 = "': ";
        /// <summary>
        /// Paired with ErrorNumberValidate around the value: "Column 'Price': 'abc' is not a valid
        /// number."
        /// </summary>
        public const string ErrorNumber = "': '";
        public const string ErrorNumberValidate = "' is not a valid number.";
        public const string ErrorDate = "': invalid date: ";
        public const string ErrorLookUpResolve = "': unable to resolve the lookup value ";
        public const string ErrorLookUpMultiFound = "': more than one value for a single-value column.";
        public const string ErrorFile = "The file name can't be changed.";
    }
}
