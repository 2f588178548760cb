using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The analysis the condition window is opened for.
    /// </summary>
    public class AnalyzeViewModel : ViewModelBase
    {
    }
}
