using Owin;

namespace Metadata_Manager
{
	class SignalRStartupClass
    {
        /// <summary>
        /// OWIN invokes Configuration by name. MapSignalR serves hubs under "/signalr".
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            app.MapSignalR();
        }
    }
}
