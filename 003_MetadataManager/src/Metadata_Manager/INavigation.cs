/*
 * Exposes page navigation and a breadcrumb toggle for a named site.
 */
using System.Windows.Navigation;

namespace Metadata_Manager
{
    public interface INavigation
    {
        NavigationService NavigationService { get; }
        void EnableMainBreadCrum(bool isO365, string siteName);
    }
}
