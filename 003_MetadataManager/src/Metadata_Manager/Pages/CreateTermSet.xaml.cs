using System.Windows.Controls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for CreateTermSet.xaml: the name of the group, term set or term to
    /// create under the node selected in the taxonomy tree.
    /// </summary>
    public partial class CreateTermSet : Page
    {
        ActionsViewModel _actionsViewModel;

        public CreateTermSet(ActionsViewModel actionsViewModel)
        {
            InitializeComponent();
            _actionsViewModel = actionsViewModel;
        }
    }
}
