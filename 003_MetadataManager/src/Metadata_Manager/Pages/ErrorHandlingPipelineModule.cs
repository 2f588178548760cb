/*
 * When a hub method throws, the error's message and then any inner exception's message are shown
 * in message boxes before the error goes on to the default handling.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Security.Principal;
using System.Windows;

namespace Metadata_Manager.Pages
{
    public class ErrorHandlingPipelineModule : HubPipelineModule
    {
        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            MessageBox.Show(exceptionContext.Error.Message);
            if (exceptionContext.Error.InnerException != null)
            {
                MessageBox.Show(exceptionContext.Error.InnerException.Message);
            }
            base.OnIncomingError(exceptionContext, invokerContext);
        }
    }
}
