/*
 * A SignalR hub named DMSHub that tracks connecting nodes and relays job updates into the WPF
 * window. Connect and reconnect register the caller with NodeRegistrar when its query string marks
 * it as a node, and disconnect calls UnregisterNode for the same callers. UpdateStatus and
 * RemoveCompletedJob pass the received SignalR payload to the ActionsPage inside the ExplorerPage
 * of the main window, on the UI thread.
 */
using Common;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Threading.Tasks;
using System.Windows;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages
{
    [HubName("DMSHub")]
    public class DMSHub : Hub
    {
        public override Task OnConnected()
        {
            if (this.Context.IsNode())
            {
                this.Context.RegisterNode();
            }
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (this.Context.IsNode())
            {
                this.Context.UnregisterNode();
            }
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            if (this.Context.IsNode())
            {
                // Registering again replaces any entry under the same node name with the current
                // connection id.
                this.Context.RegisterNode();
            }
            return base.OnReconnected();
        }

        public void UpdateStatus(SignalR signalR)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {

                    // Hub methods run off the UI thread, so the page is reached through the
                    // dispatcher; if the main frame holds no ExplorerPage, or its actions frame no
                    // ActionsPage, the update is dropped.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var mainControl = (Application.Current.MainWindow as MainWindow).MainFrame.Content as ExplorerPage;
                        var actionsPage = mainControl?.ActionsFrame.Content as ActionsPage;
                        actionsPage?.UpdateStatus(signalR);
                    }));

                });
            }
            catch (Exception ex)
            {

               // Only errors raised while scheduling reach this catch; the queued delegates run
               // later, outside this try.
               LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.LogCategory, "Web Socket Communication",ex.Message);
            }
        }

        public void RemoveCompletedJob(SignalR signalR)
        {
            try
            {

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {


                    var mainControl = (Application.Current.MainWindow as MainWindow).MainFrame.Content as ExplorerPage;
                    var actionsPage = mainControl?.ActionsFrame.Content as ActionsPage;
                    actionsPage?.RemoveCompletedTask(signalR);
                }));
            }
            catch (Exception)
            {

            }
        }
    }
}
