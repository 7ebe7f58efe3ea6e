namespace SelviRio.ServiceTray
{
    partial class TrayManagerForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayManagerForm));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mniStart = new System.Windows.Forms.ToolStripMenuItem();
            this.mniStop = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mniSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.mniCertificate = new System.Windows.Forms.ToolStripMenuItem();
            this.mniLogs = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mniExit = new System.Windows.Forms.ToolStripMenuItem();
            this.serviceController = new System.ServiceProcess.ServiceController();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mniStart,
            this.mniStop,
            this.toolStripSeparator2,
            this.mniSettings,
            this.mniCertificate,
            this.mniLogs,
            this.toolStripSeparator1,
            this.mniExit});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(189, 218);
            // 
            // mniStart
            // 
            this.mniStart.Image = global::SelviRio.ServiceTray.Properties.Resources.SelviRioServiceStarted32x32;
            this.mniStart.Name = "mniStart";
            this.mniStart.Size = new System.Drawing.Size(188, 30);
            this.mniStart.Text = "Start";
            this.mniStart.Click += new System.EventHandler(this.mniStart_Click);
            // 
            // mniStop
            // 
            this.mniStop.Image = global::SelviRio.ServiceTray.Properties.Resources.SelviRioServiceStopped16x16;
            this.mniStop.Name = "mniStop";
            this.mniStop.Size = new System.Drawing.Size(188, 30);
            this.mniStop.Text = "Stop";
            this.mniStop.Click += new System.EventHandler(this.mniStop_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(185, 6);
            // 
            // mniSettings
            // 
            this.mniSettings.Name = "mniSettings";
            this.mniSettings.Size = new System.Drawing.Size(188, 30);
            this.mniSettings.Text = "Settings";
            this.mniSettings.Click += new System.EventHandler(this.mniSettings_Click);
            // 
            // mniCertificate
            // 
            this.mniCertificate.Name = "mniCertificate";
            this.mniCertificate.Size = new System.Drawing.Size(188, 30);
            this.mniCertificate.Text = "Certificate";
            this.mniCertificate.Click += new System.EventHandler(this.mniCertificate_Click);
            // 
            // mniLogs
            // 
            this.mniLogs.Name = "mniLogs";
            this.mniLogs.Size = new System.Drawing.Size(188, 30);
            this.mniLogs.Text = "Logs";
            this.mniLogs.Click += new System.EventHandler(this.mniLogs_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(185, 6);
            // 
            // mniExit
            // 
            this.mniExit.Name = "mniExit";
            this.mniExit.Size = new System.Drawing.Size(188, 30);
            this.mniExit.Text = "Exit";
            this.mniExit.Click += new System.EventHandler(this.mniExit_Click);
            // 
            // serviceController
            // 
            this.serviceController.ServiceName = "SelviRioService";
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 500;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "SelviRio Service";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // TrayManagerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(338, 173);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TrayManagerForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Tray Manager";
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.ServiceProcess.ServiceController serviceController;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripMenuItem mniExit;
        private System.Windows.Forms.ToolStripMenuItem mniStart;
        private System.Windows.Forms.ToolStripMenuItem mniStop;
        private System.Windows.Forms.ToolStripMenuItem mniSettings;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem mniCertificate;
        private System.Windows.Forms.ToolStripMenuItem mniLogs;
    }
}
