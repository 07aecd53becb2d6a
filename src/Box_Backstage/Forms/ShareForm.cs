/*
 * Shows a dialog for creating and managing a shared link for whatever the ShareViewManager service
 * holds. Whether that service has a link decides which controls are shown, and every user action
 * is passed to the service instead of changing the link here. The form learns of results only
 * through the service's SharedLinkModified event, which resets visibility, refills texts and the
 * access combo, and then lays out and resizes the window in OnResize. Logging out closes the form,
 * and both service subscriptions are removed on FormClosed so the services stop calling into a
 * closed form.
 */
using System;
using System.Windows.Forms;
using Box.Backstage.Managers;

namespace Box.Backstage.Forms
{
	public partial class ShareForm : Form
	{
		/// <summary>
		/// Flipped by AdvancedLink and read by ResetVisibility to show the download checkbox and
		/// expiry controls; it starts false, so that section is hidden at first.
		/// </summary>
		private bool ShowAdvancedOptions { get; set; }

		public ShareForm()
		{
			InitializeComponent();
			// Must follow InitializeComponent because it writes to the controls that call creates,
			// and must precede UpdateUi so layout measures the localized texts.
			InitializeResources();
			UpdateUi();

			// Subscribed after the first UpdateUi, so filling the combo during construction does
			// not send a permission change to the service.
			AccessLevelComboBox.SelectedIndexChanged += AccessLevelComboBox_SelectedIndexChanged;
			// Kept in locals so the same delegate instances can be removed in FormClosed; a fresh
			// lambda there would not match and would leave the handler attached.
			EventHandler sharedLinkModified = (s, e) => OnShareLinkModified();
			EventHandler userLoggedOut = (s, e) => Close();
			ShareViewManager.SharedLinkModified += sharedLinkModified;
			LoginViewManager.UserLoggedOut += userLoggedOut;
			FormClosed += (s, e) =>
			{
				ShareViewManager.SharedLinkModified -= sharedLinkModified;
				LoginViewManager.UserLoggedOut -= userLoggedOut;
			};
			Load += (s, e) => UpdateUi();
		}

		void AccessLevelComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The index is passed unchanged, so combo order must match
			// ShareViewManager.AllowedAccessLevels, which is the order RefreshUiElements adds
			// items in.
			ShareViewManager.HandlePermissionChange(AccessLevelComboBox.SelectedIndex);
		}

		private void InitializeResources()
		{
			Icon = Utils.CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
			Text = Utils.CommonFunctions.GetString("RibbonShareFromBox");

			Header.Text = Utils.CommonFunctions.GetString("RibbonSharedLinkDescription");

			ShareLinkHeader.Text = Utils.CommonFunctions.GetString("RibbonShareALink");

			EnableSharingLink.Text = Utils.CommonFunctions.GetString("RibbonEnableSharing");

			LinkUrlLabel.Text = Utils.CommonFunctions.GetString("RibbonLinkUrl");
			AccessLevelLabel.Text = Utils.CommonFunctions.GetString("RibbonAccessLevel");
			CopyLinkButton.Text = Utils.CommonFunctions.GetString("RibbonCopyLink");
			EmailLinkButton.Text = Utils.CommonFunctions.GetString("RibbonEmailLink"); 

			AdvancedLink.Text = Utils.CommonFunctions.GetString("ShowAdvancedFeaturesLabel");
			AllowDownloadingCheckBox.Text = Utils.CommonFunctions.GetString("CanDownloadLabel");
			SetExpirationLink.Text = Utils.CommonFunctions.GetString("SetLinkExpirationLabel");

			EditExpiryLink.Text = Utils.CommonFunctions.GetString("EditExpiryLabel");
			RemoveExpiryLink.Text = Utils.CommonFunctions.GetString("RemoveExpiryLabel");

			CloseButton.Text = Utils.CommonFunctions.GetString("Close");

			UpdateSharingDependentText();
		}

		private void UpdateSharingDependentText()
		{
			// Both texts become empty when there is no link; the expiry text also needs
			// UnsharedAt, shown as a short date inside the localized template.
			LinkUrl.Text = IsShareLinkAvailable() ? ShareViewManager.SharedLink.Url : string.Empty;
			ExpiryLabel.Text = IsShareLinkAvailable() && ShareViewManager.SharedLink.UnsharedAt.HasValue ? string.Format(Utils.CommonFunctions.GetString("YourLinkExpiresLabel"), ShareViewManager.SharedLink.UnsharedAt.Value.ToShortDateString()) : string.Empty;
		}

		private void RefreshUiElements()
		{
			if (IsShareLinkAvailable())
			{
				UpdateSharingDependentText();

				// Items are rebuilt on each refresh from the service's current list; without a
				// link nothing here runs, and ResetVisibility has already hidden these controls.
				AccessLevelComboBox.Items.Clear();
				foreach (AccessTypeWithLabel item in ShareViewManager.AllowedAccessLevels)
				{
					AccessLevelComboBox.Items.Add(item.AccessLabel);
				}
				AccessLevelComboBox.SelectedIndex = GetSelectedIndex();

				AllowDownloadingCheckBox.Checked = ShareViewManager.SharedLink.Permissions.CanDownload;
			}
		}

		/// <summary>
		/// Used by OnShareLinkModified to marshal UpdateUi onto the UI thread.
		/// </summary>
		private delegate void UpdateUiDelegate();

		private void UpdateUi()
		{
			// Visibility is set first because OnResize counts optional rows only when they are
			// visible; OnResize(null) forces that layout without a real resize.
			ResetVisibility();
			RefreshUiElements();
			OnResize(null);
		}

		private void OnShareLinkModified()
		{
			// The service event can arrive after the form has closed; touching disposed controls
			// would throw ObjectDisposedException.
			if (Disposing || IsDisposed)
				return;

			// When the event is raised off the UI thread, Invoke runs UpdateUi on the UI thread
			// and blocks until it finishes.
			if (InvokeRequired)
			{
				UpdateUiDelegate d = new UpdateUiDelegate(UpdateUi);
				Invoke(d);
			}
			else
			{
				UpdateUi();
			}
		}

		private void ResetVisibility()
		{
			EnableSharingLink.Visible = !IsShareLinkAvailable();
			LinkUrlLabel.Visible = IsShareLinkAvailable();
			LinkUrl.Visible = IsShareLinkAvailable();
			AccessLevelLabel.Visible = IsShareLinkAvailable();
			AccessLevelComboBox.Visible = IsShareLinkAvailable();
			CopyLinkButton.Visible = IsShareLinkAvailable();
			EmailLinkButton.Visible = IsShareLinkAvailable();
			AdvancedLink.Visible = IsShareLinkAvailable();
			AllowDownloadingCheckBox.Visible = IsShareLinkAvailable() && ShowAdvancedOptions;
			// With a link and advanced options on, either SetExpirationLink shows (no UnsharedAt)
			// or the expiry label and its edit and remove links show (UnsharedAt set), never both.
			SetExpirationLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && !ShareViewManager.SharedLink.UnsharedAt.HasValue;

			ExpiryLabel.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
			EditExpiryLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
			RemoveExpiryLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			int width;
			int height;
			if (IsShareLinkAvailable())
			{
				// Controls on one row are summed, hidden optional rows count 0, and 100 is added
				// as padding; for example, if the expiry row 150+55+55=260 is widest, width is
				// 360.
				width = Utils.CommonFunctions.Max(ShareLinkHeader.Width, Header.Width, LinkUrlLabel.Width + LinkUrl.Width, AccessLevelLabel.Width + AccessLevelComboBox.Width, CopyLinkButton.Width + EmailLinkButton.Width, AdvancedLink.Width, AllowDownloadingCheckBox.Visible ? AllowDownloadingCheckBox.Width : 0, SetExpirationLink.Visible ? SetExpirationLink.Width : 0, ExpiryLabel.Visible ? ExpiryLabel.Width + EditExpiryLink.Width + RemoveExpiryLink.Width : 0, CloseButton.Width) + 100;

				Header.Location = Utils.CommonFunctions.PointBelow(ShareLinkHeader);

				LinkUrlLabel.Location = Utils.CommonFunctions.PointBelow(Header);
				LinkUrl.Location = Utils.CommonFunctions.PointRightTo(LinkUrlLabel);

				// Matching the combo height makes PointBelow(AccessLevelLabel) clear the taller
				// combo box.
				AccessLevelLabel.Height = AccessLevelComboBox.Height;
				AccessLevelLabel.Location = Utils.CommonFunctions.PointBelow(LinkUrlLabel);
				AccessLevelComboBox.Location = Utils.CommonFunctions.PointRightTo(AccessLevelLabel);

				CopyLinkButton.Location = Utils.CommonFunctions.PointBelow(AccessLevelLabel);
				EmailLinkButton.Location = Utils.CommonFunctions.PointRightTo(CopyLinkButton);

				AdvancedLink.Location = Utils.CommonFunctions.PointBelow(CopyLinkButton);

				AllowDownloadingCheckBox.Location = Utils.CommonFunctions.PointBelow(AdvancedLink);

				SetExpirationLink.Location = Utils.CommonFunctions.PointBelow(AllowDownloadingCheckBox);

				// Placed at the same point as SetExpirationLink, since ResetVisibility shows only
				// one of the two.
				ExpiryLabel.Location = Utils.CommonFunctions.PointBelow(AllowDownloadingCheckBox);
				EditExpiryLink.Location = Utils.CommonFunctions.PointRightTo(ExpiryLabel);
				RemoveExpiryLink.Location = Utils.CommonFunctions.PointRightTo(EditExpiryLink);

				// Height is the top of the lowest visible row plus 100; setting Size, MinimumSize
				// and MaximumSize to the same value stops the user from resizing.
				height = Utils.CommonFunctions.Max(ExpiryLabel.Visible ? ExpiryLabel.Location.Y : 0, SetExpirationLink.Visible ? SetExpirationLink.Location.Y : 0, AllowDownloadingCheckBox.Visible ? AllowDownloadingCheckBox.Location.Y : 0, AdvancedLink.Location.Y) + 100;
				Size = new System.Drawing.Size(width, height);
				MaximumSize = new System.Drawing.Size(width, height);
				MinimumSize = new System.Drawing.Size(width, height);

				// Pinned 10 px from the bottom-right corner; this must follow the Size change so
				// ClientSize is already updated.
				CloseButton.Location = new System.Drawing.Point(ClientSize.Width - CloseButton.Width - 10, ClientSize.Height - CloseButton.Height - 10);
			}
			else
			{
				// Without a link only the headers, the enable link and Close are laid out, with 50
				// px of padding.
				width = Utils.CommonFunctions.Max(ShareLinkHeader.Width, Header.Width, EnableSharingLink.Width, CloseButton.Width) + 50;

				Header.Location = Utils.CommonFunctions.PointBelow(ShareLinkHeader);

				EnableSharingLink.Location = Utils.CommonFunctions.PointBelow(Header);

				height = EnableSharingLink.Location.Y + 100;

				Size = new System.Drawing.Size(width, height);
				MaximumSize = new System.Drawing.Size(width, height);
				MinimumSize = new System.Drawing.Size(width, height);

				CloseButton.Location = new System.Drawing.Point(ClientSize.Width - CloseButton.Width - 10, ClientSize.Height - CloseButton.Height - 10);
			}
		}

		private static bool IsShareLinkAvailable()
		{
			// A null SharedLink means no link exists yet; the service is looked up on every call.
			return (ShareViewManager.SharedLink != null);
		}

		private void EnableSharingLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Nothing changes here directly; the form updates when the service raises
			// SharedLinkModified.
			ShareViewManager.GenerateSharedLink();
		}

		private void LinkUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start(ShareViewManager.SharedLink.Url);
		}

		public int GetSelectedIndex()
		{
			var link = ShareViewManager.SharedLink;
			// No link gives index 0, and a link with no EffectiveAccess is treated as open.
			return link == null ? 0 : ShareViewManager.IndexForAccessLevel(link.EffectiveAccess ?? FileSharing.BoxSharedLinkAccessType.open);
		}

		private void CopyLinkButton_Click(object sender, EventArgs e)
		{
			Clipboard.SetText(ShareViewManager.SharedLink.Url);
		}

		private void EmailLinkButton_Click(object sender, EventArgs e)
		{
			ShareViewManager.EmailShareLink();
		}

		private void AdvancedLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ShowAdvancedOptions = !ShowAdvancedOptions;
			UpdateUi();
		}

		private void AllowDownloadingCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			// RefreshUiElements sets Checked from the link, which raises this event; the
			// comparison keeps that refresh from sending a change back, and CanPreview is copied
			// unchanged.
			if (AllowDownloadingCheckBox.Checked != ShareViewManager.SharedLink.Permissions.CanDownload)
			{
				FileSharing.BoxPermission options = new FileSharing.BoxPermission();
				options.CanDownload = AllowDownloadingCheckBox.Checked;
				options.CanPreview = ShareViewManager.SharedLink.Permissions.CanPreview;
				ShareViewManager.ChangePermission(options);
			}
		}
		
		private void SetExpirationLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Setting and editing an expiry open the same date picker.
			ShareViewManager.ShowDatePicker();
		}

		private void EditExpiryLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ShareViewManager.ShowDatePicker();
		}

		private void RemoveExpiryLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Removal goes through the service; the expiry controls swap back after the resulting
			// SharedLinkModified.
			ShareViewManager.RemoveUnShareAt();
		}

		private void CloseButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private static ShareViewManager ShareViewManager
		{
			// Resolved on each access rather than cached, so the form always reads the locator's
			// current instance.
			get {  return Services.ServiceLocator.Instance.GetService<ShareViewManager>(); }
		}

		private static LoginViewManager LoginViewManager
		{
			get { return Services.ServiceLocator.Instance.GetService<LoginViewManager>(); }
		}
	}
}
