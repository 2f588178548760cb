/*
 * Code-behind for a loading indicator: SetThemeColor parses the configured gradient color string
 * and stores it as a brush under a resource key for XAML lookup.
 */
namespace Metadata_Manager.Utilities
{
public partial class LoadingCirularProgressBar
    {
        public LoadingCirularProgressBar()
        {
            InitializeComponent();
        }

        public void SetThemeColor()
        {
            System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(global::Common.Constants.GradientColor);
            this.Resources[Constants.DMMLoadingThemeColorKey] = new System.Windows.Media.SolidColorBrush(color);
        }
    }
}
