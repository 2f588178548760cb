using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The main window's running-jobs counter, kept as text.
    /// </summary>
    public class ButtonMainViewModel : ViewModelBase
    {
        private string _runningJobsCount = "0";

        public string RunningJobsCount
        {
            get { return _runningJobsCount; }
            set
            {
                _runningJobsCount = value;
                OnPropertyChanged("RunningJobsCount");
            }
        }
    }
}
