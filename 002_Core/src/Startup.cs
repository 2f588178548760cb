/*
 * Reads five command-line arguments into static fields, sets process-wide HTTP connection and TLS
 * settings, then runs the hidden MainWindow, whose job reads those fields. If the argument count
 * is not five, the process exits without opening a window. Exceptions thrown on this thread during
 * setup or while the form runs are shown in a message box.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace Core
{
    public class Startup
    {
        internal static string ActionName = "";
        internal static string UserName = "";
        internal static string ProjectName = "";
        internal static string SiteUrl = "";
        internal static int Authentication = 0;
        private static int MaxConns = 25;

        #region Application Entry Point
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Sets the working directory to the executable's folder, so relative paths resolve
                // there wherever the process was launched from.
                Environment.CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                Common.Product.InitializeLoggingService();

                // This must run before MainWindow is built, because its constructor passes these
                // static fields to the JobRunner.
                if (!Init(args)) return;

                ServicePointManager.DefaultConnectionLimit = MaxConnections();
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Product.SSLValidationResultCallback);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                Application.Run(new MainWindow());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// With MaxConns at 25 this returns 2. A value outside the four cases keeps the current
        /// default limit.
        /// </summary>
        private static int MaxConnections()
        {
            switch (MaxConns)
            {
                case 25:
                    return 2;
                case 50:
                    return 4;
                case 75:
                    return 8;
                case 100:
                    return 32;
                default:
                    return ServicePointManager.DefaultConnectionLimit;
            }
        }

        private static bool Init(string[] args)
        {
            if (args.Length == 5)
            {
                Common.Product.ProjectName = args[0];
                ProjectName = Common.Product.ProjectName;
                ActionName = args[1];
                UserName = args[2];
                SiteUrl = args[3];
                // A non-numeric fifth argument makes int.Parse throw, and Main shows that message.
                Authentication = int.Parse(args[4]);
            }
            else
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
