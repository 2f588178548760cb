using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Common;
using Core.Exporting;

namespace Core
{
    /// <summary>
    /// Hidden form that hosts one job: it starts the job on a background task and closes when the
    /// hub sends the cancel message for it.
    /// </summary>
    public class MainWindow : System.Windows.Forms.Form, Common.IJobRunnerUpdate
    {
        #region Signal R
        IHubProxy _serverProxy;
        HubConnection _serverConnection;

        #endregion
        private Task task;
        private JobRunner jobRunner;
        private CancellationToken cancellationToken;
        private CancellationTokenSource cancellationTokenSource;
        private System.ComponentModel.IContainer components;

        void IJobRunnerUpdate.Update(Common.SignalR signalR)
        {
            // The started hub connection is reused; a new one is built only when none is connected.
            Connect();
            // Blocks the job thread until the hub accepts the update, so progress reaches the hub
            // in the order it is reported. Without a live hub the update is dropped.
            if (_serverConnection.State == ConnectionState.Connected)
            {
                _serverProxy.Invoke(Constants.Request, new object[] { signalR }).Wait();
            }
        }

        void IJobRunnerUpdate.RemoveCompletedJob(Common.SignalR signalR)
        {
            Connect();
            if (_serverConnection.State == ConnectionState.Connected)
            {
                _serverProxy.Invoke(Constants.CompleteRequest, new object[] { signalR }).Wait();
            }
        }

        #region ctor
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // A failed connect is swallowed inside Connect, so the job still starts without a
                // live hub.
                Connect();
                jobRunner = new JobRunner(this, Startup.ProjectName, Startup.ActionName, Startup.UserName, Startup.Authentication, Startup.SiteUrl);
                //CancelToken
                cancellationTokenSource = new CancellationTokenSource();
                cancellationToken = cancellationTokenSource.Token;
                // The token only stops the task before it begins; once Run is running, cancelling
                // does not stop RunJob.
                task = Task.Factory.StartNew(() => { Run(); }, cancellationToken);

                // Zero opacity plus a tool-window border keeps the form invisible and out of the
                // Alt+Tab list.
                this.Opacity = 0;
                this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            }
            catch (Exception)
            {

            }
        }
        #endregion
        public void Connect()
        {
            if (_serverConnection != null && _serverConnection.State == ConnectionState.Connected)
            {
                return;
            }
            if (_serverConnection != null)
            {
                _serverConnection.Dispose();
            }
            var queryString = new Dictionary<string, string>();
            queryString.Add(Constants.UserTypeKey, Constants.UserType);
            queryString.Add(Constants.AppId, Constants.AppIdValue);

            _serverConnection = new HubConnection(Common.SignalRHub.HubUrl + Constants.HubString, queryString);
            _serverConnection.Headers.Add(Constants.NodeName, Startup.ProjectName);
            _serverConnection.Headers.Add(Constants.JobId, Common.Product.JobId.ToString());

            _serverProxy = _serverConnection.CreateHubProxy(Constants.BrivolixHub);

            try
            {
                _serverConnection.Start().Wait();
                // The cancel handler is registered only after Start succeeds; a failed connect is
                // tried again at the next report.
                _serverProxy.On<string>(Constants.JobCancel, (name) => WindowClose(name));
            }
            catch (AggregateException)
            {

            }
            catch (Exception)
            {
            }
        }

        private void WindowClose(string msg)
        {
            // The hub callback arrives off the UI thread, so Close is handed to the form's thread.
            this.BeginInvoke(new Action(this.Close));
        }

        private void Run()
        {
            jobRunner.RunJob(this);
        }

        #region Dispose
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (cancellationTokenSource != null)
            {
                // Signals the token on close; the window does not wait for the running job.
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Dispose

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Progress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "MainWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MainWindow";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
