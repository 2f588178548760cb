using Pelvera.Windows.Profile_Manager;

namespace Metadata_Manager.Windows
{
    /// <summary>
    /// The saved sign-in profiles, under the name the connect window uses.
    /// </summary>
    public class exProfileManager : ProfileManagerBase { }
}
