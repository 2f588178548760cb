/*
 * Shows a contact form that fills in product and operating-system details on load, checks the
 * user's entries, and passes the result to the default mail client through Simple MAPI. Each
 * LostFocus or DropDownClosed handler writes an error text, or an empty string, into its field's
 * TxtBlock. ContactUsDetailsValidation later reads those texts along with the text boxes, so a
 * field's error only counts once its handler has run. SendButton_Click runs the validators, builds
 * a plain-text body from label strings and field values, and hands it to the nested MAPI class
 * together with any attachment paths gathered by BrowseBtn_Click. MAPI copies recipients and files
 * into unmanaged arrays, calls MAPISendMail, shows a message box for return codes above 1, and
 * frees the memory before returning.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.Devices;
using System.IO;
using System.Net.Mail;
using System.Linq;
using System.Xml.Linq;
using Pelvera.Windows.Logging;
using static Metadata_Manager.Constants.Constants;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for ContactUsPage.xaml
    /// </summary>
    public partial class ContactUsPage : Page
    {
        /// <summary>
        /// To Initialize the component 
        /// </summary>
        public ContactUsPage()
        {
            InitializeComponent();
        }
        #region Contact PAge Constructor
        /// <summary>
        /// to set the OS, Service Pack and version number of OS
        /// </summary>
        /// <param name="sender">object type of sender</param>
        /// <param name="e">contains the event data</param>
        private void ContactUsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // If any call below throws, for example the OS name query, the exception is logged
            // with an empty Guid, and boxes not yet assigned keep their previous text.
            try
            {
                // Environment.OSVersion.ServicePack gives an empty string when no service pack is
                // installed, which leaves ServicePackTextBox empty and fails the required-field
                // checks later.
                string ServicePack = Environment.OSVersion.ServicePack;
                // ComputerInfo comes from Microsoft.VisualBasic.Devices and supplies the full OS
                // name that is shown to the user and copied into the mail body.
                string fullOsName = new ComputerInfo().OSFullName;
                ProductsTextBox.Text = Common.Product.FullName;
                VersionTextBox.Text = Common.Product.Version;

                OSTextBox.Text = fullOsName.ToString();
                ServicePackTextBox.Text = ServicePack;
                
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
        }
        #endregion
        
        /// <summary>
        /// property to determine if multiple files can be attached
        /// </summary>
        public bool Multiselect { get; set; }
        #region Attachment Browse Button
        /// <summary>
        /// to attach a file from local drive
        /// </summary>
        /// <param name="sender">object type of sender</param>
        /// <param name="e">contains the event data</param>
        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The box is emptied first so that each click replaces the earlier selection
                // instead of adding to it, and the length check below sees an empty box.
                AttachmentTxtBox.Text = string.Empty;
              
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                dlg.Multiselect = true;
                // The dialog result is not read. A cancelled dialog leaves FileNames empty, so no
                // paths are collected and the box stays empty.
                dlg.ShowDialog();
                var attachtxt = string.Empty;
                if (AttachmentTxtBox.Text.Length == 0)
                {
                    if (dlg.FileNames != null)
                    {
                        foreach (var item in dlg.FileNames)
                        {
                            try
                            {
                                // FileInfo can throw on a path it cannot handle. That file is
                                // reported in a message box and skipped, and the other files are
                                // still kept.
                                FileInfo attachFile = new FileInfo(item);
                                // Each full path is followed by "; ", so two files give "C:\a.txt;
                                // C:\b.txt; ". SendButton_Click splits the text on exactly that
                                // separator.
                                attachtxt = attachtxt + attachFile.FullName + "; ";
                            }
                            catch(System.Exception eE)
                            { System.Windows.Forms.MessageBox.Show(Messages.NotSupported.ButtonSelection + eE.Message); }
                        }
                    }

                    // The box is written only when at least one path was collected.
                    if (!string.IsNullOrEmpty(attachtxt))
                    {
                        AttachmentTxtBox.Text = attachtxt;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
        }
        #endregion

        #region Form Validation
        
        /// <summary>
        /// Firstname validation
        /// </summary>
        /// <returns>returns false if string has any special characters</returns>
        private bool FirstNameValidation()
        {
            try
            {
                // Both patterns come from Messages.Restrictions. A match on either one marks the
                // first name as not allowed.
                string firstAndLastExpression = Messages.Restrictions.FirstAndLastExpression;  
                string spaceExpression = Messages.Restrictions.SpaceExpression;  
                    
                // Regex.IsMatch searches the whole string for a match unless the pattern itself is
                // anchored, so a single matching character anywhere is enough to reject the name.
                if (Regex.IsMatch(FirstNameTextBox.Text, firstAndLastExpression) == true || Regex.IsMatch(FirstNameTextBox.Text, spaceExpression) == true) 
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            // This line is reached only after a logged exception, so a failure while matching lets
            // the name pass.
            return true;
        }
        /// <summary>
        /// Lastname validation
        /// </summary>
        /// <returns>returns false if string has any special characters</returns>
        private bool LastNameValidation()
        {
            try
            {
                string firstAndLastExpression = Messages.Restrictions.FirstAndLastExpression; 
                string spaceExpression = Messages.Restrictions.SpaceExpression;  
                    
                // The last name uses the same two patterns and the same rule as
                // FirstNameValidation.
                if (Regex.IsMatch(LastNameTextBox.Text, firstAndLastExpression) == true || Regex.IsMatch(LastNameTextBox.Text, spaceExpression) == true) 
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            // As with the first name, an exception is logged and the last name is treated as
            // valid.
            return true;
        }

        /// <summary>
        /// Email validation
        /// </summary>
        /// <returns>returns true if string is not a valid email format</returns>
        private bool EmailValidation()
        {
            try
            {
                // The result is inverted: true means the trimmed address fails the pattern, which
                // is why SendButton_Click negates this method. Trailing whitespace is removed
                // before matching, but leading whitespace is not.
                if ((Regex.IsMatch(EmailTextBox.Text.TrimEnd(), Messages.Restrictions.EmailExpression)) == false)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            // This line is reached when the address matches or when matching threw, so both cases
            // count as a valid address.
            return false;
        }
        
        /// <summary>
        /// to validate empty text boxes in Main form
        /// </summary>
        /// <returns>true if all the required fields are filled</returns>
        private bool ContactUsDetailsValidation()
        {
            // Four checks run in order, and the first one that fires decides the result. For
            // example, if every box is filled but FirstNameTxtBlock still holds an error from
            // LostFocus, the first two checks are passed over and the third finds the error text
            // and returns false.
            try
            {
                //empty validation
                if (SalutationComboBox.SelectedIndex == 0 || FirstNameTextBox.Text.Length == 0 || LastNameTextBox.Text.Length == 0 || CompanyTextBox.Text.Length == 0 || ProblemDescriptionTextBox.Text.Length == 0
                 || UserStatusTextBox.Text.Length == 0 || ServicePackTextBox.Text.Length == 0)
                {
                    //check if any of the text blocks has no error message
                    if (SalutationTxtBlock.Text == "" || FirstNameTxtBlock.Text == "" || LastNameTxtBlock.Text == "" || EmailTxtBlock.Text == "" || CompanyTxtBlock.Text == "" || ProblemDescriptionTxtBlock.Text == ""
                        || UserStatusTxtBlock.Text == "" || ServicePackTxtBlock.Text == "")
                    {
                        //message that informs user about mandatory fields
                        ValidateTxtBlock.Visibility = Visibility.Visible;
                        // This line is reached when a required box is empty and at least one of
                        // the listed TxtBlocks is blank. If every listed block already holds text,
                        // control falls through, and the third check then returns false instead.
                        return false;
                    }
                }

                //if entire form contains empty fields then show the message
                if (SalutationComboBox.SelectedIndex == 0 && FirstNameTextBox.Text.Length == 0 && LastNameTextBox.Text.Length == 0 && EmailTextBox.Text.Length == 0 && CompanyTextBox.Text.Length == 0
                  && UserStatusTextBox.Text.Length == 0 && ProblemDescriptionTextBox.Text.Length == 0 && ServicePackTextBox.Text.Length == 0)
                {
                    // This check catches a form left completely untouched, in case the first check
                    // fell through.
                    ValidateTxtBlock.Visibility = Visibility.Visible;
                    return false;
                }

                //if any of the text block contains error message then show the message
                if (SalutationTxtBlock.Text != "" || FirstNameTxtBlock.Text != "" || LastNameTxtBlock.Text != "" || EmailTxtBlock.Text != "" || CompanyTxtBlock.Text != "" || UserStatusTxtBlock.Text != "" || ProductTxtBlock.Text != "" || VersionTxtBlock.Text != "" || OperatingSystemTxtBlock.Text != "" || ServicePackTxtBlock.Text != "" || ProblemDescriptionTxtBlock.Text != "")
                {
                    // Any non-empty TxtBlock blocks sending, including those for product, version
                    // and operating system. This holds even after the box itself has been filled,
                    // until that field's LostFocus handler clears the text.
                    ValidateTxtBlock.Visibility = Visibility.Visible;
                    return false;
                }

                //success message
                if (SalutationComboBox.SelectedIndex != 0 && FirstNameTextBox.Text.Length != 0 && LastNameTextBox.Text.Length != 0 && EmailTextBox.Text.Length != 0 && CompanyTextBox.Text.Length != 0
                    && UserStatusTextBox.Text.Length != 0 && ProductsTextBox.Text.Length != 0 && VersionTextBox.Text.Length != 0 && OSTextBox.Text.Length != 0 && ServicePackTextBox.Text.Length != 0 && ProblemDescriptionTextBox.Text.Length != 0)
                {
                    // Success needs every box to be non-empty, including the email box and the
                    // auto-filled product, version and OS boxes. The mandatory-field banner is
                    // then hidden and its text cleared.
                    ValidateTxtBlock.Visibility = Visibility.Collapsed;
                    ValidateTxtBlock.Text = "";
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            // Reached when no branch above returned, or after a logged exception. For example, an
            // empty email box with every TxtBlock blank ends here, and the form counts as invalid.
            return false;
        }
        #endregion
       
        ///<summary>
        /// Build body format for download
        ///</summary> 
        ///<returns>Returns a string to build download body format</returns>
        public string DownloadRequestBody()
        {
            // The result stays empty if building the document throws.
            string downloadrequestbody = string.Empty;

            try
            {
                //format of the main page body
                XDocument mainPage = new XDocument(
                    new XElement("html",
                    new XElement("body",
                    new XElement("p", "Name"),
                    new XElement("p", FirstNameTextBox.Text))));

                // XDocument.ToString writes indented markup without an XML declaration and escapes
                // the text, so a first name of "A&B" appears as "A&amp;B" inside the second p
                // element.
                downloadrequestbody = mainPage.ToString();
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            return downloadrequestbody;
        }
        #region SendButton Button
        /// <summary>
        /// to send mail 
        /// </summary>
        /// <param name="sender">object type of sender</param>
        /// <param name="e">contains the event data</param>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // The && chain short-circuits from left to right, so the name and email patterns only
            // run once the form check passes. EmailValidation is negated because it returns true
            // for an invalid address.
            if (ContactUsDetailsValidation() && !EmailValidation() && FirstNameValidation() && LastNameValidation())
            {
                try
                {
                    // To send mail with attachment
                    var fullname = SalutationComboBox.Text + " " + FirstNameTextBox.Text + " " + LastNameTextBox.Text;
                    // This list collects the trimmed attachment paths that are handed to
                    // MAPI.AddAttachments.
                    List<string> list = new List<string>();
                    // A new MAPI instance is created on each click, so recipients and attachments
                    // from an earlier send cannot carry over.
                    MAPI _mapi = new MAPI();

                    // Attachment text that is empty or only whitespace means no attachments. Both
                    // branches build the same body: each label string from Messages.Email.Body is
                    // followed by a field value, in the order written, and the body is passed as
                    // plain note text.
                    if (string.IsNullOrWhiteSpace(AttachmentTxtBox.Text))
                    {
                        //to add a recipient for the support email
                        _mapi.AddRecipientTo(Messages.Email.ToAddress);
                        //To send mail without attachment to helpdesk, which has only one mail id.
                        _mapi.SendMailPopup(Messages.Email.SubjectContent, Messages.Email.Body.HtmlBodyDisplay + CompanyTextBox.Text
                                         + Messages.Email.Body.Phone + EmailTextBox.Text + Messages.Email.Body.Name + fullname
                                         + Messages.Email.Body.CompanyName + UserStatusTextBox.Text + Messages.Email.Body.Products + ProductsTextBox.Text
                                         + Messages.Email.Body.Version + VersionTextBox.Text + Messages.Email.Body.OperatingSystem + OSTextBox.Text
                                         + Messages.Email.Body.ServicePack + ServicePackTextBox.Text + Messages.Email.Body.Description + ProblemDescriptionTextBox.Text ?? "");
                    }
                    else
                    {
                        // With the text "C:\a.txt; C:\b.txt; ", splitting on "; " with
                        // RemoveEmptyEntries gives ["C:\a.txt", "C:\b.txt"]; the trailing
                        // separator produces no entry.
                        var arrays = AttachmentTxtBox.Text.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries);

                        //to exclude the last array if it is blank
                        if (string.IsNullOrWhiteSpace(arrays[arrays.Length - 1]))
                        {
                            // RemoveEmptyEntries drops empty strings but keeps whitespace-only
                            // ones, so a whitespace-only final entry is removed here. Only the
                            // last entry is checked.
                            arrays = arrays.Take(arrays.Count() - 1).ToArray();
                        }

                        foreach (var file in arrays)
                        {
                            // Trimming removes spaces that were left around a path when the user
                            // edited the box by hand.
                            list.Add(file.Trim());
                        }

                        // Attachments and the recipient must be added before SendMailPopup, which
                        // reads both lists and then clears them. If there are more than 20 paths,
                        // the mail is offered with no attachments at all.
                        _mapi.AddAttachments(list);
                        _mapi.AddRecipientTo(Messages.Email.ToAddress);
                        //To send mail with attachment to helpdesk, which has only one mail id.
                        _mapi.SendMailPopup(Messages.Email.SubjectContent, Messages.Email.Body.HtmlBodyDisplay + CompanyTextBox.Text
                                         + Messages.Email.Body.Phone + EmailTextBox.Text + Messages.Email.Body.Name + fullname
                                         + Messages.Email.Body.CompanyName + UserStatusTextBox.Text + Messages.Email.Body.Products + ProductsTextBox.Text
                                         + Messages.Email.Body.Version + VersionTextBox.Text + Messages.Email.Body.OperatingSystem + OSTextBox.Text
                                         + Messages.Email.Body.ServicePack + ServicePackTextBox.Text + Messages.Email.Body.Description + ProblemDescriptionTextBox.Text ?? "");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged here, including a failed split or a MAPI call that
                    // throws. Nothing is shown to the user, apart from the error box that SendMail
                    // itself may raise.
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
                }
            }
        }


        ///<summary>
        /// Build body format in html for send mail
        ///</summary>
        ///<param name="body">string</param>
        ///<returns>Returns a string to build html body format</returns>
        public string BodyHeader(string body)
        {
            // The four replacement strings come from Messages.Email.HtmlBody and are swapped in
            // for the matching plain tags.
            string _firstStyleTag = Messages.Email.HtmlBody.StyleTag1;
            string _secondStyleTag = Messages.Email.HtmlBody.StyleTag2;
            string _bodyStyle = Messages.Email.HtmlBody.BodyTag;
            string _headerElement = Messages.Email.HtmlBody.HeaderTag;
            
            // The Replace calls run in sequence, so each later search also sees text that an
            // earlier replacement inserted. A tag that does not occur in body leaves body
            // unchanged.
            return body.Replace(Messages.Email.HtmlBody.HtmlTag, _firstStyleTag)
                .Replace(Messages.Email.HtmlBody.HeadTag, _secondStyleTag)
                .Replace(Messages.Email.HtmlBody.BodyTag, _bodyStyle)
                .Replace(Messages.Email.HtmlBody.BodyHeaderTag, _headerElement);
        }

        ///<summary>
        ///Add reply to mail Id's
        ///</summary>
        ///<param name="mail">MailMessage mail</param>
        ///<param name="toAddress">string toAddress</param>
        ///<param name="displayName">string displayName</param>
        ///<returns>Returns Mail message</returns>    
        private MailMessage AddReplyToMailIds(MailMessage mail, string toAddress, string displayName)
        {
            try
            {
                // An address list separated by ';' is split. The first address gets no display
                // name, and every later one is given displayName.
                if (toAddress.Contains(';'))
                {
                    bool firstIndex = true;
                    foreach (var mailId in toAddress.Split(';'))
                    {
                        if (firstIndex)
                        {
                            mail.ReplyToList.Add(new MailAddress(mailId));
                            firstIndex = false;
                        }
                        else
                        {
                            mail.ReplyToList.Add(new MailAddress(mailId, displayName));
                        }
                    }
                }
                else
                {
                    // A single address always carries displayName.
                    mail.ReplyToList.Add(new MailAddress(toAddress, displayName));
                }
                return mail;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
            // This line is reached after an exception, for example when MailAddress rejects an
            // entry such as the empty one left by a trailing ';'. The caller then receives null
            // instead of mail.
            return null;
        }
        #endregion


        #region OnKeyDown
        /// <summary>
        /// events to display Success or Validate messages depending upon where cursor is set
        /// </summary>
        /// <param name="sender">object type sender</param>
        /// <param name="e">contains the event data</param>
        private void SalutationComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Index 0 counts as no salutation chosen. Any other index clears the error, which
            // ContactUsDetailsValidation treats as valid.
            if (SalutationComboBox.SelectedIndex == 0)
            {
                SalutationTxtBlock.Text = Messages.Form.Validation.R_U + ResourceLabels.Contact.SalutationTitle;
            }
            else
            {
                SalutationTxtBlock.Text = "";
            }
        }

        private void FirstNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name gets the "enter" message. Otherwise the name is
            // checked against the restriction patterns.
            if (string.IsNullOrWhiteSpace(FirstNameTextBox.Text))
            {
                FirstNameTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                // FirstNameValidation returns false when a pattern matches, so a false result sets
                // the error text.
                if (!FirstNameValidation())
                {
                    FirstNameTxtBlock.Text = Messages.Email.Form.Validation.FirstAndLastValid;
                }
                else
                {
                    FirstNameTxtBlock.Text = "";
                }
            }
        }

        private void LastNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // This mirrors FirstNameTextBox_LostFocus for the last name.
            if (string.IsNullOrWhiteSpace(LastNameTextBox.Text))
            {
                LastNameTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                if (!LastNameValidation())
                {
                    LastNameTxtBlock.Text = Messages.Email.Form.Validation.FirstAndLastValid;
                }
                else
                {
                    LastNameTxtBlock.Text = "";
                }
            }
        }

        private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
            {
                EmailTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                // EmailValidation returns true for an invalid address, so a true result sets the
                // error text.
                if (EmailValidation())
                {
                    EmailTxtBlock.Text = Messages.Form.Validation.Enter_U + ResourceLabels.Contact.Email_Valid;
                }
                else
                {
                    EmailTxtBlock.Text = "";
                }
            }
        }

        private void CompanyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The company field only has to be non-blank; its content is not checked.
            if (string.IsNullOrWhiteSpace(CompanyTextBox.Text))
            {
                CompanyTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                CompanyTxtBlock.Text = "";
            }
        }

        private void UserStatusTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The user status field only has to be non-blank.
            if (string.IsNullOrWhiteSpace(UserStatusTextBox.Text))
            {
                UserStatusTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                UserStatusTxtBlock.Text = "";
            }
        }

        private void ProductsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The product, version and OS boxes are filled on load. These handlers only raise an
            // error if the user clears one of them.
            if (string.IsNullOrWhiteSpace(ProductsTextBox.Text))
            {
                ProductTxtBlock.Text = Messages.Form.Validation.R_U;
            }
            else
            {
                ProductTxtBlock.Text = "";
            }
        }

        private void VersionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(VersionTextBox.Text))
            {
                VersionTxtBlock.Text = Messages.Form.Validation.R_U;
            }
            else
            {
                VersionTxtBlock.Text = "";
            }
        }

        private void OSTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(OSTextBox.Text))
            {
                OperatingSystemTxtBlock.Text = Messages.Form.Validation.R_U;
            }
            else
            {
                OperatingSystemTxtBlock.Text = "";
            }
        }

        private void ServicePackTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The service pack field only has to be non-blank. It is filled on load, but that
            // value can be empty.
            if (string.IsNullOrWhiteSpace(ServicePackTextBox.Text))
            {
                ServicePackTxtBlock.Text = Messages.Form.Validation.Enter_U;
            }
            else
            {
                ServicePackTxtBlock.Text = "";
            }
        }
        private void ProblemDescriptionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // The problem description only has to be non-blank. Any exception is logged and
                // the error text is left as it was.
                if (string.IsNullOrWhiteSpace(ProblemDescriptionTextBox.Text))
                {
                    ProblemDescriptionTxtBlock.Text = Messages.Form.Validation.Enter_U;
                }
                else
                {
                    ProblemDescriptionTxtBlock.Text = "";
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, AppName, MethodBase.ElementName, ex.Message);
            }
        }
        #endregion
        #region MAPI class to handle mail functionality
        /// <summary>
        /// MAPI class to send email via default email client
        /// </summary>
        class MAPI
        {
            /// <summary>
            /// The array is indexed by the MAPISendMail return code. The 27 entries cover codes 0
            /// to 26, with 0 meaning success and 1 meaning the user cancelled, and GetLastError
            /// relies on this order.
            /// </summary>
            readonly string[] errors = new string[] {
		        Messages.Email.Form.Status.Success ,
		        Messages.Email.Form.Status.UserAbort ,
		        Messages.Email.Form.Status.Failure ,
		        Messages.Email.Form.Status.LogInFailure ,
		        Messages.Email.Form.Status.DiskFull ,
		        Messages.Email.Form.Status.InsufficientMemory ,
		        Messages.Email.Form.Status.AccessDenied ,
		        Messages.Email.Form.Status.Unknown ,
		        Messages.Email.Form.Status.TooManySessions ,
		        Messages.Email.Form.Status.TooManyFiles ,
		        Messages.Email.Form.Status.TooManyRecipients ,
		        Messages.Email.Form.Status.AttachmentNotFound ,
		        Messages.Email.Form.Status.AttachmentOpenFailure ,
		        Messages.Email.Form.Status.AttachmentWriteFailure ,
		        Messages.Email.Form.Status.UnknownRecipient ,
		        Messages.Email.Form.Status.BadRecipType ,
		        Messages.Email.Form.Status.NoMessages ,
		        Messages.Email.Form.Status.InvalidMessage ,
		        Messages.Email.Form.Status.TextTooLarge ,
		        Messages.Email.Form.Status.InvalidSession ,
		        Messages.Email.Form.Status.TypeNotSupported ,
		        Messages.Email.Form.Status.AmbiguousRecipient ,
		        Messages.Email.Form.Status.MessageInUse ,
		        Messages.Email.Form.Status.NetworkFailure ,
		        Messages.Email.Form.Status.InvalidEditFields ,
		        Messages.Email.Form.Status.InvalidRecipients ,
		        Messages.Email.Form.Status.NotSupported
	        };
           //used for sending the email logon UI and dialog are passed as flags 1 and 8 in send mail
            private const int MAPI_LOGON_UI = 1;
            private const int MAPI_DIALOG = 8;

            /// <summary>
            /// MapiMessage is a class, so P/Invoke passes it as a pointer to its sequential fields.
            /// Its strings are marshalled as ANSI, the DllImport default.
            /// </summary>
            [DllImport("MAPI32.DLL")]
            static extern int MAPISendMail(IntPtr sess, IntPtr hwnd, MapiMessage message, int flg, int rsv);

            /// <summary>
            /// This field holds the last return code from MAPISendMail and is read by GetLastError.
            /// Cleanup resets it to 0.
            /// </summary>
            int m_lastError = 0;
            /// <summary>
            /// Recipients and attachments build up through the Add methods and are only consumed
            /// and cleared by SendMail, so they must be added before sending.
            /// </summary>
            List<MapiRecipDesc> m_recipients = new List<MapiRecipDesc>();
            List<string> m_attachments = new List<string>();

            /// <summary>
            /// If more than this many files are added, GetAttachments sends none of them instead of
            /// cutting the list short.
            /// </summary>
            const int maxAttachments = 20;

            //to embed Recepient TO/CC/BCC
            private enum HowTo
            {
                /// <summary>
                /// The numeric values 0 to 3 are written directly into recipClass, so they must
                /// stay in this order.
                /// </summary>
                MAPI_ORIG = 0,
                MAPI_TO,
                MAPI_CC,
                MAPI_BCC
            }


            /// <summary>
            /// Add a receipient
            /// </summary>
            /// <param name="email">email of the recepient</param>
            /// <returns>success</returns>
            public bool AddRecipientTo(string email)
            {
                // This returns AddRecipient's result, which is always true.
                return AddRecipient(email, HowTo.MAPI_TO);
            }
            /// <summary>
            ///Add a CC receipient
            /// </summary>
            /// <param name="email">email of the CC receipient</param>
            /// <returns>success</returns>
            public bool AddRecipientCC(string email)
            {
                return AddRecipient(email, HowTo.MAPI_CC);
            }
            /// <summary>
            /// Add a BCC receipient
            /// </summary>
            /// <param name="email">email of the BCC receipient</param>
            /// <returns>success</returns>
            public bool AddRecipientBCC(string email)
            {
                return AddRecipient(email, HowTo.MAPI_BCC);
            }

            /// <summary>
            /// Fetch Attachments
            /// </summary>
            /// <param name="attachments">List of attachments</param>
            public void AddAttachments(List<string> attachments)
            {
                // Paths are appended to any paths already added; this method does not check them.
                m_attachments.AddRange(attachments);
            }

            /// <summary>
            /// Add an attachment
            /// </summary>            
            /// <param name="strAttachmentFileName">full path to an attachment file</param>
            public void AddAttachment(string strAttachmentFileName)
            {
                //add a file to attachments
                m_attachments.Add(strAttachmentFileName);
            }

            /// <summary>
            /// Send the given email
            /// </summary>
            /// <param name="strSubject">subject of the email</param>
            /// <param name="strBody">body of the email</param>
            /// <returns>success</returns>
            public int SendMailPopup(string strSubject, string strBody)
            {
                // The flags combine to 1 | 8 = 9, which lets the client prompt for logon and opens
                // its compose window so the user can edit and send.
                return SendMail(strSubject, strBody, MAPI_LOGON_UI | MAPI_DIALOG);
            }

            /// <summary>
            /// to send mail without a login popup
            /// </summary>
            /// <param name="strSubject">subject of mail</param>
            /// <param name="strBody">Body of the mail</param>
            /// <returns>returns zero if sent success</returns>
            public int SendMailDirect(string strSubject, string strBody)
            {
                // Only the logon flag is passed, so no compose window is requested.
                return SendMail(strSubject, strBody, MAPI_LOGON_UI);
            }

            ///<summary>to send the mail and show any mail error</summary>
            /// <param name="strSubject">subject of mail</param>
            /// <param name="strBody">Body of the mail</param>
            /// <param name = "how">specifies the send flags</param>
            private int SendMail(string strSubject, string strBody, int how)
            {
                // The subject and body are set here. The recipient and file pointers and their
                // counts are filled in next, straight into the message fields through out
                // parameters.
                MapiMessage msg = new MapiMessage
                {
                    subject = strSubject,
                    noteText = strBody
                };

                msg.recips = GetRecipients(out msg.recipCount);
                msg.files = GetAttachments(out msg.fileCount);

                // No session handle or parent window is passed.
                m_lastError = MAPISendMail(new IntPtr(0), new IntPtr(0),
                msg, how, 0);

                // Code 0 (success) and code 1 (user abort) show nothing. Higher codes show the
                // text from the errors array.
                if (m_lastError > 1)
                {
                    System.Windows.Forms.MessageBox.Show(GetLastError(), Messages.Email.MailError);
                }
                // Cleanup runs after the message box, because it resets m_lastError to 0, which
                // GetLastError reads. The code is kept first so the caller still gets it.
                int lastError = m_lastError;
                Cleanup(ref msg);

                return lastError;
            }

            /// <summary>
            /// <para>to add a recipient to send the email</para>
            /// </summary>
            /// <param name ="email" > email Id of function</param>
            /// <return> success</return >
            private bool AddRecipient(string email, HowTo howTo)
            {
                // Only name and recipClass are set; address stays null.
                MapiRecipDesc recipient = new MapiRecipDesc();

                recipient.recipClass = (int)howTo;
                recipient.name = email;
                m_recipients.Add(recipient);

                return true;
            }

            /// <summary>
            /// <para>returns a recipient from the recipient list</para>
            /// </summary>
            /// <param name="recipCount">number of recipients</param>
            private IntPtr GetRecipients(out int recipCount)
            {
                // store the count of recipients and initialize start of the recipient
                recipCount = 0;
                // With no recipients, a null pointer and a count of 0 are returned.
                if (m_recipients.Count == 0)
                    return IntPtr.Zero;

                // Each MapiRecipDesc is written one after another into a single block. For
                // example, three recipients take three times mapiDescSize bytes.
                int mapiDescSize = Marshal.SizeOf(typeof(MapiRecipDesc));

                IntPtr pRecips = Marshal.AllocHGlobal(m_recipients.Count * mapiDescSize);

                IntPtr ptr = pRecips;
                foreach (MapiRecipDesc recip in m_recipients)
                {
                    // The fDeleteOld argument is false because the block was just allocated and
                    // holds no earlier structures. The strings are copied to unmanaged memory here
                    // and are freed by DestroyStructure in Cleanup.
                    Marshal.StructureToPtr(recip, ptr, false);
                    ptr += mapiDescSize;
                }

                recipCount = m_recipients.Count;
                return pRecips;
            }

            /// <summary>
            /// <para>to get a list of attachments</para>
            /// </summary>
            /// <param name="fileCount">number of file count</param>
            /// <returns>list of attachments</returns>
            private IntPtr GetAttachments(out int fileCount)
            {
                fileCount = 0;
                if (m_attachments == null)
                    return IntPtr.Zero;

                //check if any attachments has been added
                if ((m_attachments.Count <= 0) || (m_attachments.Count > maxAttachments))
                    return IntPtr.Zero;

                int mapiFileDescSize = Marshal.SizeOf(typeof(MapiFileDesc));

                IntPtr pFiles = Marshal.AllocHGlobal(m_attachments.Count * mapiFileDescSize);

                MapiFileDesc mapiFileDesc = new MapiFileDesc();
                // A position of -1 tells Simple MAPI not to place the attachment inside the note
                // text.
                mapiFileDesc.position = -1;

                IntPtr ptr = pFiles;
                foreach (string strAttachment in m_attachments)
                {
                    // The shown name is only the file name, while path holds the full path. For
                    // "C:\logs\a.txt" these are "a.txt" and the full string.
                    mapiFileDesc.name = Path.GetFileName(strAttachment);
                    mapiFileDesc.path = strAttachment;

                    // One MapiFileDesc object is reused for every file. StructureToPtr copies its
                    // current values into unmanaged memory, so overwriting it on the next pass
                    // does not change earlier entries.
                    Marshal.StructureToPtr(mapiFileDesc, ptr, false);
                    ptr += mapiFileDescSize;
                }
                fileCount = m_attachments.Count;

                return pFiles;
            }

            /// <summary>
            /// <para>To clean recipients and attachments</para>
            /// </summary>
            /// <param name="msg">mapi mail mesage</param>
            private void Cleanup(ref MapiMessage msg)
            {
                int size;
                IntPtr ptr;

                // The counts stored in msg match the number of structures written, so each one is
                // destroyed exactly once before its block is freed.
                if (msg.recips != IntPtr.Zero)
                {
                    size = Marshal.SizeOf(typeof(MapiRecipDesc));
                    ptr = msg.recips;

                    for (int i = 0; i < msg.recipCount; i++)
                    {
                        // DestroyStructure frees the unmanaged strings that StructureToPtr
                        // allocated for name and address.
                        Marshal.DestroyStructure(ptr, typeof(MapiRecipDesc));
                        ptr += size;
                    }
                    Marshal.FreeHGlobal(msg.recips);
                }

                if (msg.files != IntPtr.Zero)
                {
                    size = Marshal.SizeOf(typeof(MapiFileDesc));
                    ptr = msg.files;

                    for (int i = 0; i < msg.fileCount; i++)
                    {
                        Marshal.DestroyStructure(ptr, typeof(MapiFileDesc));
                        ptr += size;
                    }

                    Marshal.FreeHGlobal(msg.files);
                }

                // Clearing both lists lets the same instance be used again, because later Add
                // calls start from empty lists.
                m_recipients.Clear();
                m_attachments.Clear();
                m_lastError = 0;
            }

            ///<summary>
            ///To check any error in sending mail 
            ///</summary>
            public string GetLastError()
            {
                // Codes 0 to 26 map directly to the errors array.
                if (m_lastError <= 26)
                    return errors[m_lastError];

                // A code above 26 is shown as a generic message with the number appended, for
                // example 30 becomes the UnknownError text followed by "30)".
                return Messages.Email.Form.Status.UnknownError + m_lastError.ToString() + ")";
            }

        }

        /// <summary>
        /// message structure to send mail
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MapiMessage
        {
            /// <summary>
            /// The field order and types must match the native Simple MAPI message structure,
            /// because the layout is sequential and is marshalled as it stands.
            /// </summary>
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            /// <summary>
            /// recipCount and recips are filled together by GetRecipients, and fileCount and files
            /// are filled together by GetAttachments.
            /// </summary>
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;

        }

        ///<summary>
        /// file description structure
        ///</summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MapiFileDesc
        {
            /// <summary>
            /// The field order must match the native file descriptor. The type pointer stays zero.
            /// </summary>
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr type;

        }
        /// <summary>
        /// recipient description structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MapiRecipDesc
        {
            public int reserved;
            /// <summary>
            /// recipClass receives a HowTo value, and the entry ID fields stay empty.
            /// </summary>
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }


        #endregion
    }
}
