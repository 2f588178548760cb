/*
 * Adds an error-handling module to SignalR's global hub pipeline, then maps SignalR into the OWIN
 * app that OwinStartup selects.
 */
using Microsoft.AspNet.SignalR;
using Owin;

[assembly: Microsoft.Owin.OwinStartup(typeof(Metadata_Manager.SignalRStartupClass))]

namespace Metadata_Manager
{
	class SignalRStartupClass
    {
        public void Configuration(IAppBuilder app)
        {
            GlobalHost.HubPipeline.AddModule(new Pages.ErrorHandlingPipelineModule());
            app.MapSignalR();
        }
    }
}
