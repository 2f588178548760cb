using System;
using System.Net.Security;
using System.Threading;
using System.Windows;
using Common;

namespace Metadata_Manager
{
	public class App : Application
	{
		private static Mutex singleton = new Mutex(true, "{5FDC3268-5DFD-4D16-A6C1-65127ECCB0F7}");

		void Application_Startup(object sender, StartupEventArgs e)
		{
			// Ensure single instance.
			if (!singleton.WaitOne(TimeSpan.Zero, true))
            {
				Environment.Exit(0);
            }
			Product.InitializeLoggingService();
			string appDataFolderPath = Product.CommonUserDataFolderPath;			

			System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Product.SSLValidationResultCallback);
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
		}

		void Application_Exit(object sender, ExitEventArgs e)
		{
		}

		void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
	        try
	        {
				Exception exception = e.Exception;
				MessageBox.Show(exception.Message + "\r\n" + exception.StackTrace);
	        }
	        catch (Exception)
	        {
	        }		
		
			e.Handled = true;
		}

		#region App Conventions

        private static readonly string appGuid = "8ba9033f-26c7-4fef-9bfb-71f9dd2c23d1";

        # endregion

		public void InitializeComponent()
		{
			this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);
			this.Exit += new System.Windows.ExitEventHandler(this.Application_Exit);
			this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.Application_DispatcherUnhandledException);
			this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
		}
		
		/// <summary>
		/// Application Entry Point.
		/// </summary>
		[System.STAThreadAttribute()]
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public static void Main() {
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
