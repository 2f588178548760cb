using System.Windows;

namespace Metadata_Manager.Windows
{
    /// <summary>
    /// Interaction logic for AdvancedFilterWindow.xaml
    /// </summary>
    public partial class AdvancedFilterWindow : Window
    {
        /// <summary>
        /// Constructor Method of Advance filter class
        /// </summary>
        /// <param name="model"></param>
        public AdvancedFilterWindow(AdvFilterViewModel model)
        {
            InitializeComponent();
            // The checkboxes bind two-way to the model's Enable* properties, so each toggle is
            // written into the model at once, before any button closes the dialog.
            DataContext = model;
        }

        /// <summary>
        /// Click event for Close button in the header
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCloseX_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Click event for OK button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult works only for a window opened with ShowDialog; WPF throws
            // InvalidOperationException otherwise.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Click event for Cancel button 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }

}
