/*
 * Texts and settings of the contact form: prompts, regular expressions for name and e-mail checks,
 * the mail's subject and body labels, HTML openings, and the Simple MAPI status texts. The body
 * labels are strung after the company line, and each later label opens with a line break, so every
 * field begins its own line.
 */
namespace Metadata_Manager.Constants
{
    /// <summary>
    /// Texts, patterns and mail settings of the contact form (ContactUsPage).
    /// </summary>
    public static class Constants
    {
        public const string AppName = "Metadata Manager";

        public static class MethodBase
        {
            public const string ElementName = "ContactUsPage";
        }

        public static class ResourceLabels
        {
            public static class Contact
            {
                public const string SalutationTitle = "salutation";
                /// <summary>
                /// Its leading space lets it follow a prompt directly: Enter_U plus this reads
                /// "Please enter a valid e-mail address".
                /// </summary>
                public const string Email_Valid = " a valid e-mail address";
            }
        }

        public static class Messages
        {
            public static class NotSupported
            {
                /// <summary>
                /// Ends with ": " so the reason can follow on the same line.
                /// </summary>
                public const string ButtonSelection = "The file cannot be attached: ";
            }

            /// <summary>
            /// A match means the input fails: "Ann2" matches FirstAndLastExpression through the
            /// digit while "O'Neil" does not, and "Ann  Lee" matches SpaceExpression through its
            /// double space.
            /// </summary>
            public static class Restrictions
            {
                /// <summary>
                /// A name holding anything but letters, spaces, dots, hyphens and apostrophes.
                /// </summary>
                public const string FirstAndLastExpression = @"[^\p{L}\s\.\-']";
                /// <summary>
                /// A name that starts or ends with a space, or holds two in a row.
                /// </summary>
                public const string SpaceExpression = @"^\s|\s$|\s{2,}";
                public const string EmailExpression = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            }

            public static class Form
            {
                public static class Validation
                {
                    public const string Enter_U = "Please enter";
                    /// <summary>
                    /// Unlike Enter_U, it already ends with a space before the word that follows.
                    /// </summary>
                    public const string R_U = "Please select a ";
                }
            }

            public static class Email
            {
                public const string ToAddress = "support@example.com";
                public const string SubjectContent = "Metadata Manager support request";
                public const string MailError = "Mail";

                public static class Body
                {
                    /// <summary>
                    /// The only label without a leading "\r\n", so the plain-text body starts on
                    /// its first line.
                    /// </summary>
                    public const string HtmlBodyDisplay = "Company: ";
                    public const string Phone = "\r\nE-mail: ";
                    public const string Name = "\r\nName: ";
                    public const string CompanyName = "\r\nUser status: ";
                    public const string Products = "\r\nProduct: ";
                    public const string Version = "\r\nVersion: ";
                    public const string OperatingSystem = "\r\nOperating system: ";
                    public const string ServicePack = "\r\nService pack: ";
                    public const string Description = "\r\nDescription: ";
                }

                /// <summary>
                /// Opening tags only; StyleTag1 and StyleTag2 are fuller html and head openings
                /// with a language and a UTF-8 charset.
                /// </summary>
                public static class HtmlBody
                {
                    public const string HtmlTag = "<html>";
                    public const string HeadTag = "<head>";
                    public const string BodyTag = "<body>";
                    public const string BodyHeaderTag = "<h1>";
                    public const string HeaderTag = "<h1 style=\"font-family:Segoe UI;font-size:14pt\">";
                    public const string StyleTag1 = "<html lang=\"en\">";
                    public const string StyleTag2 = "<head><meta charset=\"utf-8\">";
                }

                public static class Form
                {
                    public static class Validation
                    {
                        public const string FirstAndLastValid = "Please enter letters only";
                    }

                    /// <summary>
                    /// Simple MAPI's answers, by return code 0 to 26.
                    /// </summary>
                    public static class Status
                    {
                        /// <summary>
                        /// Declared in return-code order: Success is 0 and NotSupported, the last,
                        /// is 26.
                        /// </summary>
                        public const string Success = "OK";
                        public const string UserAbort = "User abort";
                        public const string Failure = "General MAPI failure";
                        public const string LogInFailure = "MAPI login failure";
                        public const string DiskFull = "Disk full";
                        public const string InsufficientMemory = "Insufficient memory";
                        public const string AccessDenied = "Access denied";
                        public const string Unknown = "-unknown-";
                        public const string TooManySessions = "Too many sessions";
                        public const string TooManyFiles = "Too many files were specified";
                        public const string TooManyRecipients = "Too many recipients were specified";
                        public const string AttachmentNotFound = "A specified attachment was not found";
                        public const string AttachmentOpenFailure = "Attachment open failure";
                        public const string AttachmentWriteFailure = "Attachment write failure";
                        public const string UnknownRecipient = "Unknown recipient";
                        public const string BadRecipType = "Bad recipient type";
                        public const string NoMessages = "No messages";
                        public const string InvalidMessage = "Invalid message";
                        public const string TextTooLarge = "Text too large";
                        public const string InvalidSession = "Invalid session";
                        public const string TypeNotSupported = "Type not supported";
                        public const string AmbiguousRecipient = "A recipient was specified ambiguously";
                        public const string MessageInUse = "Message in use";
                        public const string NetworkFailure = "Network failure";
                        public const string InvalidEditFields = "Invalid edit fields";
                        public const string InvalidRecipients = "Invalid recipients";
                        /// <summary>
                        /// UnknownError ends with an open parenthesis for the unmatched code to
                        /// follow.
                        /// </summary>
                        public const string NotSupported = "Not supported";
                        /// <summary>
                        /// A code past the table.
                        /// </summary>
                        public const string UnknownError = "MAPI error (";
                    }
                }
            }
        }
    }
}
