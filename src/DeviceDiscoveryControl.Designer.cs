namespace DeviceDiscoveryControl
{
    partial class DeviceDiscoveryControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            if (disposing && findId != 0)
            {
                deviceFinder.CancelAsyncFind(findId);
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_btnRefresh = new System.Windows.Forms.Button();
            this.discoveredDevicesListBox = new System.Windows.Forms.ListBox();
            this.upnpPresentationBrowser = new System.Windows.Forms.WebBrowser();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer1.Panel1.Controls.Add(this.m_btnRefresh);
            this.splitContainer1.Panel1.Controls.Add(this.discoveredDevicesListBox);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.upnpPresentationBrowser);
            this.splitContainer1.Size = new System.Drawing.Size(514, 374);
            this.splitContainer1.SplitterDistance = 171;
            this.splitContainer1.TabIndex = 0;
            // 
            // m_btnRefresh
            // 
            this.m_btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_btnRefresh.Location = new System.Drawing.Point(3, 348);
            this.m_btnRefresh.Name = "m_btnRefresh";
            this.m_btnRefresh.Size = new System.Drawing.Size(168, 23);
            this.m_btnRefresh.TabIndex = 1;
            this.m_btnRefresh.Text = "Refresh";
            this.m_btnRefresh.UseVisualStyleBackColor = true;
            this.m_btnRefresh.Click += new System.EventHandler(this.m_btnRefresh_Click);
            // 
            // discoveredDevicesListBox
            // 
            this.discoveredDevicesListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.discoveredDevicesListBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.discoveredDevicesListBox.FormattingEnabled = true;
            this.discoveredDevicesListBox.IntegralHeight = false;
            this.discoveredDevicesListBox.Location = new System.Drawing.Point(0, 0);
            this.discoveredDevicesListBox.Margin = new System.Windows.Forms.Padding(0);
            this.discoveredDevicesListBox.Name = "discoveredDevicesListBox";
            this.discoveredDevicesListBox.Size = new System.Drawing.Size(171, 345);
            this.discoveredDevicesListBox.TabIndex = 0;
            // 
            // upnpPresentationBrowser
            // 
            this.upnpPresentationBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.upnpPresentationBrowser.Location = new System.Drawing.Point(0, 0);
            this.upnpPresentationBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.upnpPresentationBrowser.Name = "upnpPresentationBrowser";
            this.upnpPresentationBrowser.Size = new System.Drawing.Size(339, 374);
            this.upnpPresentationBrowser.TabIndex = 0;
            // 
            // DeviceDiscoveryControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.Controls.Add(this.splitContainer1);
            this.Name = "DeviceDiscoveryControl";
            this.Size = new System.Drawing.Size(514, 374);
            this.Load += new System.EventHandler(this.DeviceDiscoveryControl_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
