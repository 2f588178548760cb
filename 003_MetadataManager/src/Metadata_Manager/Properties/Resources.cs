/*
 * Holds the GUI's licence messages and action-bar titles as constants, and builds the action bar's
 * one icon with System.Drawing each time it is read.
 */
using System.Drawing;

namespace Metadata_Manager.Properties
{
    /// <summary>
    /// The GUI's licence texts and action-bar entries.
    /// </summary>
    public static class Resources
    {
        #region Action bar

        public const string Cross = "Close";
        public const string Add = "Add";
        public const string Information = "Information";

        /// <summary>
        /// The action bar's icon: a new 16 x 16 bitmap each read, filled in the theme colour.
        /// </summary>
        public static Bitmap Dashboard
        {
            // The caller owns the returned Bitmap, which is IDisposable; reading the property
            // twice gives two separate bitmaps.
            get
            {
                Bitmap bitmap = new Bitmap(16, 16);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // Clear paints all 256 pixels in the colour that ColorTranslator.FromHtml
                    // parses from Common.Constants.GradientColor; the Graphics is disposed before
                    // the return, and the bitmap keeps the pixels.
                    graphics.Clear(ColorTranslator.FromHtml(global::Common.Constants.GradientColor));
                }
                return bitmap;
            }
        }

        #endregion

        #region Licence

        public const string NoLicense = "No License";
        public const string StartUsingEvaluationVersion = "Start using the evaluation version by activating the product.";
        /// <summary>
        /// This text and the next are built to wrap a name: "The trial period of " + name + " has
        /// expired. Contact our sales team for more information."
        /// </summary>
        public const string TrialPeriodHasBeenExpired = "The trial period of ";
        public const string ContactOurSalesForMoreInformation = " has expired. Contact our sales team for more information.";
        public const string DataIQWillBeAvailableWithOnlyViewingRights = "The product stays available with viewing rights only.";
        public const string NotActive = "Not Active";
        public const string Active = "Active";
        public const string Expired = "Expired";
        public const string DaysLeft = "Days left";
        public const string Unlimited = "Unlimited";
        /// <summary>
        /// {0}: the number of sites left.
        /// </summary>
        public const string SitesRemaining = "{0} sites remaining";
        public const string SAOffice = "Office";
        public const string SystemError = "System Error";
        public const string PleaseEnterActivationPassword = "Please enter the activation password.";
        public const string ActivatedSuccessfully = "The product was activated successfully.";

        #endregion
    }
}
