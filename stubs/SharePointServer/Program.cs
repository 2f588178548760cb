// Stand-in for a SharePoint server, which can't be had here: started by hand with
//   mono SharePointServer.exe [port] [dataFile]
// The port falls back to SHAREPOINT_STANDIN_PORT, then 8080; the data file to
// SHAREPOINT_STANDIN_DATA, then SampleSite.xml beside the program. Runs until Ctrl+C.
using System;
using System.Linq;
using System.Threading;

namespace SharePointServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_PORT");
            if (string.IsNullOrEmpty(portText)) port = 8080;
            else if (!int.TryParse(portText, out port))
            {
                Console.Error.WriteLine("usage: SharePointServer.exe [port] [dataFile]");
                return 2;
            }
            string dataFile = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_DATA");
            SharePointStandIn server = new SharePointStandIn(string.IsNullOrEmpty(dataFile) ? null : dataFile, port);
            server.Start();
            Console.WriteLine("SharePoint stand-in listening on " + server.BaseUrl + "/");
            foreach (string url in server.Data.Sites.Select(s => s.Url))
                Console.WriteLine("  site " + server.BaseUrl + url);
            Console.WriteLine("  sign-in: POST " + server.BaseUrl + SharePointStandIn.SignInPath + " (username, password)");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
