namespace Box.Backstage.Forms
{
    using Box.Backstage.Utils;

    public partial class V2AuthenticationForm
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

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.authorizationPage = new System.Windows.Forms.WebBrowser();
            this.ctlAuthorizationPageMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctlBackMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ctlAuthorizationPageMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // authorizationPage
            // 
            this.authorizationPage.ContextMenuStrip = this.ctlAuthorizationPageMenu;
            this.authorizationPage.IsWebBrowserContextMenuEnabled = false;
            this.authorizationPage.MinimumSize = new System.Drawing.Size(20, 20);
            this.authorizationPage.Size = new System.Drawing.Size(1000, 800);
            this.authorizationPage.Name = "authorizationPage";
            this.authorizationPage.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.authorizationPage_Navigated);
            this.authorizationPage.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.authorizationPage_PreviewKeyDown);
            // 
            // ctlAuthorizationPageMenu
            // 
            this.ctlAuthorizationPageMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.ctlBackMenuItem });
            this.ctlAuthorizationPageMenu.Name = "ctlAuthorizationPageMenu";
            // 
            // ctlBackMenuItem
            // 
            this.ctlBackMenuItem.Name = "ctlBackMenuItem";
            this.ctlBackMenuItem.Text = CommonFunctions.GetString("ContextBack");
            this.ctlBackMenuItem.Click += new System.EventHandler(this.ctlBackMenuItem_Click);
            // 
            // V2AuthenticationForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.authorizationPage);
            this.Name = "V2AuthenticationForm";
            this.Text = CommonFunctions.GetString("LoginWindowTitle");
            this.HScroll = false;
            this.VScroll = false;
            this.Size = new System.Drawing.Size(1000, 800);
            this.Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.V2AuthenticationForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.V2AuthenticationForm_FormClosed);
            this.Load += new System.EventHandler(this.V2AuthenticationForm_Load);
            this.ctlAuthorizationPageMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.WebBrowser authorizationPage;
        private System.Windows.Forms.ContextMenuStrip ctlAuthorizationPageMenu;
        private System.Windows.Forms.ToolStripMenuItem ctlBackMenuItem;
    }
}
