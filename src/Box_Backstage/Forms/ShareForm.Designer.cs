namespace Box.Backstage.Forms
{
	partial class ShareForm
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
			this.Header = new System.Windows.Forms.Label();
			this.EnableSharingLink = new System.Windows.Forms.LinkLabel();
			this.LinkUrlLabel = new System.Windows.Forms.Label();
			this.LinkUrl = new System.Windows.Forms.LinkLabel();
			this.ShareLinkHeader = new System.Windows.Forms.Label();
			this.AccessLevelLabel = new System.Windows.Forms.Label();
			this.AccessLevelComboBox = new System.Windows.Forms.ComboBox();
			this.CopyLinkButton = new System.Windows.Forms.Button();
			this.EmailLinkButton = new System.Windows.Forms.Button();
			this.AdvancedLink = new System.Windows.Forms.LinkLabel();
			this.AllowDownloadingCheckBox = new System.Windows.Forms.CheckBox();
			this.SetExpirationLink = new System.Windows.Forms.LinkLabel();
			this.CloseButton = new System.Windows.Forms.Button();
			this.ExpiryLabel = new System.Windows.Forms.Label();
			this.EditExpiryLink = new System.Windows.Forms.LinkLabel();
			this.RemoveExpiryLink = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// Header
			// 
			this.Header.AutoSize = true;
			this.Header.Location = new System.Drawing.Point(12, 38);
			this.Header.MaximumSize = new System.Drawing.Size(400, 0);
			this.Header.Name = "Header";
			this.Header.Size = new System.Drawing.Size(35, 13);
			this.Header.TabIndex = 0;
			this.Header.Text = "label1";
			// 
			// EnableSharingLink
			// 
			this.EnableSharingLink.AutoSize = true;
			this.EnableSharingLink.Location = new System.Drawing.Point(12, 65);
			this.EnableSharingLink.Name = "EnableSharingLink";
			this.EnableSharingLink.Size = new System.Drawing.Size(55, 13);
			this.EnableSharingLink.TabIndex = 1;
			this.EnableSharingLink.TabStop = true;
			this.EnableSharingLink.Text = "linkLabel1";
			this.EnableSharingLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.EnableSharingLink_LinkClicked);
			// 
			// LinkUrlLabel
			// 
			this.LinkUrlLabel.AutoSize = true;
			this.LinkUrlLabel.Location = new System.Drawing.Point(12, 65);
			this.LinkUrlLabel.Name = "LinkUrlLabel";
			this.LinkUrlLabel.Size = new System.Drawing.Size(35, 13);
			this.LinkUrlLabel.TabIndex = 2;
			this.LinkUrlLabel.Text = "label1";
			// 
			// LinkUrl
			// 
			this.LinkUrl.AutoSize = true;
			this.LinkUrl.Location = new System.Drawing.Point(125, 65);
			this.LinkUrl.Name = "LinkUrl";
			this.LinkUrl.Size = new System.Drawing.Size(55, 13);
			this.LinkUrl.TabIndex = 3;
			this.LinkUrl.TabStop = true;
			this.LinkUrl.Text = "linkLabel1";
			this.LinkUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkUrl_LinkClicked);
			// 
			// ShareLinkHeader
			// 
			this.ShareLinkHeader.AutoSize = true;
			this.ShareLinkHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ShareLinkHeader.Location = new System.Drawing.Point(11, 9);
			this.ShareLinkHeader.Name = "ShareLinkHeader";
			this.ShareLinkHeader.Size = new System.Drawing.Size(60, 24);
			this.ShareLinkHeader.TabIndex = 4;
			this.ShareLinkHeader.Text = "label1";
			// 
			// AccessLevelLabel
			// 
			this.AccessLevelLabel.AutoSize = true;
			this.AccessLevelLabel.Location = new System.Drawing.Point(12, 95);
			this.AccessLevelLabel.Name = "AccessLevelLabel";
			this.AccessLevelLabel.Size = new System.Drawing.Size(35, 13);
			this.AccessLevelLabel.TabIndex = 5;
			this.AccessLevelLabel.Text = "label1";
			// 
			// AccessLevelComboBox
			// 
			this.AccessLevelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.AccessLevelComboBox.FormattingEnabled = true;
			this.AccessLevelComboBox.Location = new System.Drawing.Point(125, 93);
			this.AccessLevelComboBox.Name = "AccessLevelComboBox";
			this.AccessLevelComboBox.Size = new System.Drawing.Size(171, 21);
			this.AccessLevelComboBox.TabIndex = 6;
			// 
			// CopyLinkButton
			// 
			this.CopyLinkButton.AutoSize = true;
			this.CopyLinkButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.CopyLinkButton.Location = new System.Drawing.Point(13, 131);
			this.CopyLinkButton.Name = "CopyLinkButton";
			this.CopyLinkButton.Size = new System.Drawing.Size(64, 23);
			this.CopyLinkButton.TabIndex = 7;
			this.CopyLinkButton.Text = "Copy Link";
			this.CopyLinkButton.UseVisualStyleBackColor = true;
			this.CopyLinkButton.Click += new System.EventHandler(this.CopyLinkButton_Click);
			// 
			// EmailLinkButton
			// 
			this.EmailLinkButton.AutoSize = true;
			this.EmailLinkButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.EmailLinkButton.Location = new System.Drawing.Point(125, 130);
			this.EmailLinkButton.Name = "EmailLinkButton";
			this.EmailLinkButton.Size = new System.Drawing.Size(65, 23);
			this.EmailLinkButton.TabIndex = 8;
			this.EmailLinkButton.Text = "Email Link";
			this.EmailLinkButton.UseVisualStyleBackColor = true;
			this.EmailLinkButton.Click += new System.EventHandler(this.EmailLinkButton_Click);
			// 
			// AdvancedLink
			// 
			this.AdvancedLink.AutoSize = true;
			this.AdvancedLink.Location = new System.Drawing.Point(13, 172);
			this.AdvancedLink.Name = "AdvancedLink";
			this.AdvancedLink.Size = new System.Drawing.Size(55, 13);
			this.AdvancedLink.TabIndex = 9;
			this.AdvancedLink.TabStop = true;
			this.AdvancedLink.Text = "linkLabel1";
			this.AdvancedLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.AdvancedLink_LinkClicked);
			// 
			// AllowDownloadingCheckBox
			// 
			this.AllowDownloadingCheckBox.AutoSize = true;
			this.AllowDownloadingCheckBox.Location = new System.Drawing.Point(13, 206);
			this.AllowDownloadingCheckBox.Name = "AllowDownloadingCheckBox";
			this.AllowDownloadingCheckBox.Size = new System.Drawing.Size(80, 17);
			this.AllowDownloadingCheckBox.TabIndex = 10;
			this.AllowDownloadingCheckBox.Text = "checkBox1";
			this.AllowDownloadingCheckBox.UseVisualStyleBackColor = true;
			this.AllowDownloadingCheckBox.CheckedChanged += new System.EventHandler(this.AllowDownloadingCheckBox_CheckedChanged);
			// 
			// SetExpirationLink
			// 
			this.SetExpirationLink.AutoSize = true;
			this.SetExpirationLink.Location = new System.Drawing.Point(13, 230);
			this.SetExpirationLink.Name = "SetExpirationLink";
			this.SetExpirationLink.Size = new System.Drawing.Size(55, 13);
			this.SetExpirationLink.TabIndex = 11;
			this.SetExpirationLink.TabStop = true;
			this.SetExpirationLink.Text = "linkLabel1";
			this.SetExpirationLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SetExpirationLink_LinkClicked);
			// 
			// CloseButton
			// 
			this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CloseButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.CloseButton.Location = new System.Drawing.Point(397, 252);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(75, 23);
			this.CloseButton.TabIndex = 12;
			this.CloseButton.Text = "button1";
			this.CloseButton.UseVisualStyleBackColor = true;
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// ExpiryLabel
			// 
			this.ExpiryLabel.AutoSize = true;
			this.ExpiryLabel.Location = new System.Drawing.Point(13, 230);
			this.ExpiryLabel.Name = "ExpiryLabel";
			this.ExpiryLabel.Size = new System.Drawing.Size(35, 13);
			this.ExpiryLabel.TabIndex = 13;
			this.ExpiryLabel.Text = "label1";
			// 
			// EditExpiryLink
			// 
			this.EditExpiryLink.AutoSize = true;
			this.EditExpiryLink.Location = new System.Drawing.Point(179, 230);
			this.EditExpiryLink.Name = "EditExpiryLink";
			this.EditExpiryLink.Size = new System.Drawing.Size(55, 13);
			this.EditExpiryLink.TabIndex = 14;
			this.EditExpiryLink.TabStop = true;
			this.EditExpiryLink.Text = "linkLabel1";
			this.EditExpiryLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.EditExpiryLink_LinkClicked);
			// 
			// RemoveExpiryLink
			// 
			this.RemoveExpiryLink.AutoSize = true;
			this.RemoveExpiryLink.Location = new System.Drawing.Point(240, 230);
			this.RemoveExpiryLink.Name = "RemoveExpiryLink";
			this.RemoveExpiryLink.Size = new System.Drawing.Size(55, 13);
			this.RemoveExpiryLink.TabIndex = 15;
			this.RemoveExpiryLink.TabStop = true;
			this.RemoveExpiryLink.Text = "linkLabel1";
			this.RemoveExpiryLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.RemoveExpiryLink_LinkClicked);
			// 
			// ShareForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(484, 287);
			this.Controls.Add(this.RemoveExpiryLink);
			this.Controls.Add(this.EditExpiryLink);
			this.Controls.Add(this.ExpiryLabel);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.SetExpirationLink);
			this.Controls.Add(this.AllowDownloadingCheckBox);
			this.Controls.Add(this.AdvancedLink);
			this.Controls.Add(this.EmailLinkButton);
			this.Controls.Add(this.CopyLinkButton);
			this.Controls.Add(this.AccessLevelComboBox);
			this.Controls.Add(this.AccessLevelLabel);
			this.Controls.Add(this.ShareLinkHeader);
			this.Controls.Add(this.LinkUrl);
			this.Controls.Add(this.LinkUrlLabel);
			this.Controls.Add(this.EnableSharingLink);
			this.Controls.Add(this.Header);
			this.MinimumSize = new System.Drawing.Size(500, 325);
			this.Name = "ShareForm";
			this.Text = "ShareForm";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label Header;
		private System.Windows.Forms.LinkLabel EnableSharingLink;
		private System.Windows.Forms.Label LinkUrlLabel;
		private System.Windows.Forms.LinkLabel LinkUrl;
		private System.Windows.Forms.Label ShareLinkHeader;
		private System.Windows.Forms.Label AccessLevelLabel;
		private System.Windows.Forms.ComboBox AccessLevelComboBox;
		private System.Windows.Forms.Button CopyLinkButton;
		private System.Windows.Forms.Button EmailLinkButton;
		private System.Windows.Forms.LinkLabel AdvancedLink;
		private System.Windows.Forms.CheckBox AllowDownloadingCheckBox;
		private System.Windows.Forms.LinkLabel SetExpirationLink;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.Label ExpiryLabel;
		private System.Windows.Forms.LinkLabel EditExpiryLink;
		private System.Windows.Forms.LinkLabel RemoveExpiryLink;
	}
}
