/*
 * Contract for an explorer view that loads from an ExplorerViewModel, adds and removes action
 * items, reports their count, and switches between running-list and explorer modes.
 */
using System;

namespace Metadata_Manager
{
    public interface IExplorer
    {
        void LoadExplorer(Metadata_Manager.Pages.ExplorerViewModel model);
        void ChangeActions(Boolean isEnable);
        void AddItemToActions(Metadata_Manager.Pages.ExplorerItem item, Metadata_Manager.Pages.ExplorerViewModel model);
        void RemoveItemFromActions(Metadata_Manager.Pages.ExplorerItem item, Metadata_Manager.Pages.ExplorerViewModel model);
        int GetActionItemsCount();
        void EnableRunningList();
        void EnableExplorer();
    }
}
