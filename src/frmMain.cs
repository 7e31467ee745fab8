/*
 * Keeps an invisible form open so the message loop runs, starts the service timers, and ends the
 * application when the watched process stops.
 */
using System;
using System.Windows.Forms;
using TimeClockOBMENOWebExtensions.Classes;
using System.Diagnostics;

namespace TimeClockOBMENOWebExtensions
{
    public partial class frmMain : Form
    {
        WebExtensionsService WebExtensionsService;
        public frmMain()
        {
            InitializeComponent();
            if (!Debugger.IsAttached)
            {
                this.ShowInTaskbar = false;
                this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                this.StartPosition = FormStartPosition.Manual;
                // Placed 10 pixels past the bottom-right corner of the combined screen area and
                // sized 1 by 1, so it stays out of sight; with a debugger attached it shows
                // normally.
                this.Location = new System.Drawing.Point(SystemInformation.VirtualScreen.Right + 10, SystemInformation.VirtualScreen.Bottom + 10);
                this.Size = new System.Drawing.Size(1, 1);
            }
            WebExtensionsService = WebExtensionsService.Instance;
            WebExtensionsService.startTimers();
            WebExtensionsService.TimeClockOBMENOStopped += WebExtensionsService_TimeClockOBMENOStopped;
            WebExtensionsService.TimeClockOBMENOStarted += WebExtensionsService_TimeClockOBMENOStarted;
        }

        void WebExtensionsService_TimeClockOBMENOStopped(object sender, EventArgs e)
        {
            WebExtensionsService.writeLog("Time CLock OBMENO not running event!");
            // Called on a timer thread. Closing the application leads to Program's exit handler,
            // which waits for running uploads.
            Application.Exit();
        }

        void WebExtensionsService_TimeClockOBMENOStarted(object sender, EventArgs e)
        {
            WebExtensionsService.writeLog("Time CLock OBMENO running event!");            
        }

    }
}
