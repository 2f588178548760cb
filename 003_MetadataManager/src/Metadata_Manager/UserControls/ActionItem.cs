using System.Drawing;

namespace Metadata_Manager.UserControls
{
    /// <summary>
    /// One entry of the action bar: its icon and its title.
    /// </summary>
    public class ActionItem : ViewModelBase
    {
        private Bitmap _image;
        private string _title;

        public Bitmap Image
        {
            get { return _image; }
            set
            {
                _image = value;
                OnPropertyChanged("Image");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
    }
}
