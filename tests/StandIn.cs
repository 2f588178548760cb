using System;
using SharePointServer;

namespace Tests
{
    /// <summary>
    /// The SharePoint stand-in with its sample site, on a free port, for one test class.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public StandIn()
        {
            Server = new SharePointStandIn();
            Server.Start();
        }

        public SharePointStandIn Server { get; private set; }

        public string SiteUrl
        {
            get { return Server.BaseUrl + "/sites/sample"; }
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
