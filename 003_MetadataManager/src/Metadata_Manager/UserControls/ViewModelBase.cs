using System.ComponentModel;

namespace Metadata_Manager.UserControls
{
    /// <summary>
    /// Base of the GUI's view models: raises PropertyChanged for the name a setter passes.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
