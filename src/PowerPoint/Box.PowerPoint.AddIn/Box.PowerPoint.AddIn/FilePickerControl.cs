/*
 * Lets the user browse folders and files through a shared FilePickerViewManager and pick a file or
 * work on the current folder. User actions such as opening a folder, searching, sorting, creating,
 * renaming, deleting, going back or going home forward a request to the manager and usually show
 * the loading spinner; the list itself is not changed at that point. When the manager raises
 * FolderFetchCompleted, the control hides the spinner and rebuilds the list, the path combo box
 * and the button states from the last entry of the manager's back stack. That rebuild runs on the
 * UI thread even when the event arrives from another thread. The subscription to
 * FolderFetchCompleted is made in the constructor and removed only by CleanUp; Dispose does not
 * remove it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Managers;
using System.Linq;
using Box.FileSharing;
using Box.Backstage.Utils;
using Box.Backstage.Services;

namespace Box.Backstage.Controls
{
    public class FilePickerControl : UserControl
    {
        /// <summary>
        /// An instance of a FilePickerViewManager
        /// </summary>
        private static FilePickerViewManager PickerViewManager
        {
            // Resolved through the service locator on every access rather than cached, so each
            // handler talks to whatever instance the locator returns at that moment.
            get
            {
                return ServiceLocator.Instance.GetService<FilePickerViewManager>();
            }
        }
    
        /// <summary>
        /// Used with Control.Invoke so the spinner change and the list rebuild in
        /// PickerViewManager_FolderFetchCompleted run on the thread that owns the controls.
        /// </summary>
        private delegate void UpdateUiDelegate();
        private delegate void UpdateFilePickerDelegate(bool scrollTo);

        /// <summary>
        /// When true, files are shown greyed out
        /// </summary>
        private readonly bool _hideFiles;

        /// <summary>
        /// Raised when the selection in the list changes
        /// </summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Raised when a file is activated
        /// </summary>
        public event EventHandler FileDoubleClicked;
        
        /// <summary>
        /// Holds only the name and kind (file or folder) of the last item created or renamed here.
        /// After a RenameNewFolderEventArgs fetch, PopulateFileFolderListView matches a row by that
        /// name to scroll to it and select it. It is never reset, so each later rename-style fetch
        /// looks for the same name again.
        /// </summary>
        BoxResource _modifiedItem;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView ItemListView;
        private System.Windows.Forms.Button ButtonBack;
        private Box.Backstage.Forms.FolderPathComboBoxControl pathComboBox;
        private System.Windows.Forms.PictureBox loadingImage;
        private System.Windows.Forms.Button RefreshButton;
        private Box.Backstage.Forms.SearchBoxControl SearchBox;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.Button NewFolderButton;
        private System.Windows.Forms.Button HomeButton;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.CheckBox typeCheckBox;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="multiSelectEnabled">If true, the file picker allows selecting several rows</param>
        public FilePickerControl(bool multiSelectEnabled = false, bool showTypeCheckBox = true, bool hideFiles = false)
        {

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Add any initialization after the InitializeComponent() call.
            InitializeResources();
            InitializeImageList();
            // ItemActivate routes to OpenFileFolder_Click, which either loads a folder or raises
            // FileDoubleClicked for a file.
            ItemListView.ItemActivate += OpenFileFolder_Click;
            ItemListView.ColumnClick += ItemListView_ColumnClick;
            ItemListView.AfterLabelEdit += ItemListView_AfterLabelEdit;
            ItemListView.ItemSelectionChanged += ItemListView_ItemSelectionChanged;
            // This subscription is on the shared manager rather than on a child control, and only
            // CleanUp removes it.
            PickerViewManager.FolderFetchCompleted += PickerViewManager_FolderFetchCompleted;
            SearchBox.ExecuteSearchStarted += SearchBox_ExecuteSearchStarted;
            SearchBox.SearchCanceled += SearchBox_SearchCanceled;
            ItemListView.MouseDown += ItemListView_MouseDown;
            NewFolderButton.Click += NewFolderButton_Click;
            pathComboBox.SelectedIndexChanged += pathComboBox_SelectedIndexChanged;
            toolTip.SetToolTip(ButtonBack, CommonFunctions.GetString("ToolTipBack"));
            toolTip.SetToolTip(RefreshButton, CommonFunctions.GetString("ToolTipRefresh"));
            toolTip.SetToolTip(NewFolderButton, CommonFunctions.GetString("ToolTipNewFolder"));
            // Toggling the filter rebuilds the list from the data already held in the back stack;
            // no new fetch is made.
            typeCheckBox.CheckStateChanged += (sender, e) => {PopulateFileFolderListView();};
            typeCheckBox.Visible = showTypeCheckBox;
            // Visibility and the check state are tied together, so a hidden checkbox is also
            // unchecked and the supported-type filter does not apply. Setting Checked to true here
            // changes it from its default, which raises the handler above and fills the list from
            // whatever the manager already holds.
            typeCheckBox.Checked = showTypeCheckBox;
            // Overrides the MultiSelect = false set in InitializeComponent.
            ItemListView.MultiSelect = multiSelectEnabled;

            // Only greys out file rows; those rows are still listed, selectable and can be
            // activated.
            _hideFiles = hideFiles;
        }

        public ListView.SelectedListViewItemCollection SelectedItems()
        {
            // Each item's Tag holds the BoxResource the row was built from.
            return ItemListView.SelectedItems;
        }

        public void ClearAllSelection()
        {
            // Deselects every row without removing any of them.
            ItemListView.SelectedItems.Clear();
        }

        public void CleanUp()
        {
            // Must be called before dropping the control, because Dispose leaves this handler
            // attached to the manager.
            PickerViewManager.FolderFetchCompleted -= PickerViewManager_FolderFetchCompleted;
        }

        public BoxFolder CurrentBoxFolder()
        {
            // Returns null when the selected entry is the search-results text rather than a
            // folder.
            return pathComboBox.SelectedItem as BoxFolder;
        }

        /// <summary>
        /// The last combo entry is the folder currently shown, so selecting it does nothing,
        /// including the programmatic selection made by PopulatePathComboBox. For example, with the
        /// path All Files &gt; A &gt; B there are 3 items: selecting index 1 loads A, while index 2
        /// (B) is ignored.
        /// </summary>
        private void pathComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only trigger path change for items along the backtrack path -- do not process the files listing on the current path
            if (pathComboBox.SelectedIndex < pathComboBox.Items.Count - 1)
            {
                BoxFolder boxFolder = pathComboBox.SelectedItem as BoxFolder;
                // Skips entries that are not folders.
                if (boxFolder != null)
                {
                    loadingImage.Visible = true;
                    PickerViewManager.LoadFolder(boxFolder.Id);
                }
            }
        }

        /// <summary>
        /// Handler for the Folder creation click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NewFolderButton_Click(object sender, EventArgs e)
        {
            // The new row has no Tag, and ItemListView_AfterLabelEdit relies on that to tell
            // folder creation from a rename. Nothing is sent to the manager until the label edit
            // ends.
            ListViewItem newFolder = ItemListView.Items.Add(CommonFunctions.GetString("NewFolder"), ItemListView.SmallImageList.Images.IndexOfKey("folderPrivate"));
            newFolder.BeginEdit();
        }

        /// <summary>
        /// Handler for context menu Delete event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contextMenuStrip_DeleteClicked(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                // Only the first selected row is acted on.
                BoxResource selectedResource = ItemListView.SelectedItems[0].Tag as BoxResource;
                if (selectedResource != null)
                {
                    var messageBox = new BoxMessageBox(MessageBoxButtons.OKCancel);
                    var result = messageBox.ShowDialogWithTitleAndInvoke("FilePickerDeleteTitle", "FilePickerConfirmDelete", selectedResource.Name);  
                    // The delete is requested only when the user confirms. The row stays in the
                    // list until the manager reports completion and the list is rebuilt.
                    if (result == DialogResult.OK)
                    {
                        loadingImage.Visible = true;
                        PickerViewManager.DeleteItem(selectedResource);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for context menu Rename event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contextMenuStrip_RenameClicked(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                var selectedItem = ItemListView.SelectedItems[0];                
                // The new name is applied in ItemListView_AfterLabelEdit when the edit ends.
                selectedItem.BeginEdit();
            }
        }

        /// <summary>
        /// Handler for MouseDown event over list box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemListView_MouseDown(object sender, MouseEventArgs e)
        {
            // On right click
            if (e.Button == MouseButtons.Right && ItemListView.SelectedItems.Count < 2)
            {                
                // The menu is cleared and rebuilt on each qualifying right-click. It is offered
                // only when at most one row is selected.
                ListViewHitTestInfo info = ItemListView.HitTest(e.X, e.Y);
                contextMenuStrip.Items.Clear();

                if (info.Item != null)
                {
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("Delete"), CommonFunctions.GetObject("delete") as Image, new EventHandler (contextMenuStrip_DeleteClicked));
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("Rename"), CommonFunctions.GetObject("rename") as Image, new EventHandler (contextMenuStrip_RenameClicked));                   
                    Point location = e.Location;
                    // e.Location is relative to the list view, so it is shifted by the list's
                    // position to show the menu at the cursor in this control's coordinates.
                    location.Offset(ItemListView.Location);
                    contextMenuStrip.Show(this, location);
                }
                else if (PickerViewManager.LastBackStackItem().Parent !=null)
                {
                    // On an empty area, New Folder is offered only when the current view has a
                    // Parent folder, which is the same condition SetNewFolderButtonEnabled uses;
                    // search-result views have none.
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("ToolTipNewFolder"), CommonFunctions.GetObject("new_folder") as Image, new EventHandler(NewFolderButton_Click));					
                    Point location = e.Location;
                    location.Offset(ItemListView.Location);
                    contextMenuStrip.Show(this, location);
                }
            }           
        }

        /// <summary>
        /// Handler for the SearchCanceled event from the SearchBoxControl.
        /// Responsible for removing the search
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void SearchBox_SearchCanceled(object sender, EventArgs e)
        {
            // No spinner is shown here, unlike most other requests.
            PickerViewManager.RemoveSearch();
        }

        /// <summary>
        /// Handler for the ExecuteSearchStarted event from the SearchBoxControl.
        /// Responsible for executing the search
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>        
        private void SearchBox_ExecuteSearchStarted(object sender, EventArgs e)
        {
            SearchEventArgs searchArgs = e as SearchEventArgs;
            // Blank or whitespace-only keywords are ignored and leave the spinner hidden. The
            // result later returns through FolderFetchCompleted with SearchEventArgs.
            if (searchArgs != null && !string.IsNullOrWhiteSpace(searchArgs.Keyword))
            {
                loadingImage.Visible = true;
                PickerViewManager.Search(searchArgs.Keyword);
            }
        }

        /// <summary>
        /// Handler for AfterLabelEdit event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemListView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Label is null when the edit is cancelled or unchanged, so it is turned into an empty
            // string before trimming.
            string itemName = e.Label ?? string.Empty;
            itemName = itemName.Trim();
            if (ItemListView.Items[e.Item].Tag == null)
            {
                // Create new folder
                itemName = string.IsNullOrWhiteSpace(itemName) ? CommonFunctions.GetString("NewFolder") : itemName;
                loadingImage.Visible = true;
                PickerViewManager.CreateNewFolder(itemName);
                // A placeholder carrying only the name, so the refreshed list can scroll to the
                // new folder.
                _modifiedItem = new BoxFolder { Name = itemName };
            }
            else if (ItemListView.SelectedItems.Count > 0 && !string.IsNullOrWhiteSpace(itemName))
            {
                // Rename a folder or a file
                BoxResource selectedResource = ItemListView.Items[e.Item].Tag as BoxResource;
                // Renames need a non-blank name; a blank name sends nothing to the manager.
                if (selectedResource != null)
                {                    
                    loadingImage.Visible = true;
                    PickerViewManager.RenameItem(selectedResource, itemName);
                    // The placeholder keeps the original kind, so the later lookup in
                    // PopulateFileFolderListView matches on both type and name.
                    _modifiedItem = selectedResource is BoxFile ?  new BoxFile { Name = itemName} : (BoxResource)new BoxFolder { Name = itemName};
                }
            }
        }

        /// <summary>
        /// Handler for ColumnClick event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ItemListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Column indexes follow the order the columns are added in InitializeResources: 0 is
            // name, 1 is modified date, 2 is size and 3 is owner. Any other index does nothing.
            if (e.Column == 0)
                {
                    PickerViewManager.SortByName();
                }
                else if (e.Column == 1)
                {
                    PickerViewManager.SortByDate();
                }
                else if (e.Column == 2)
                {
                    PickerViewManager.SortBySize();
                }
                else if (e.Column == 3)
                {
                    PickerViewManager.SortByOwner();
                }
        }

        /// <summary>
        /// Responsible for open a file(fire an event) or traverse into a folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OpenFileFolder_Click(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                 // Only the first selected row counts. A row without a resource Tag, such as a new
                 // folder still being named, matches neither branch and does nothing.
                 var selectedItem = ItemListView.SelectedItems[0].Tag;

                if (selectedItem is BoxFolder)
                {
                    loadingImage.Visible = true;
                    // Drilling into a folder is requested by its Id; the view changes only when
                    // the fetch completes.
                    PickerViewManager.LoadFolder(((BoxFolder)selectedItem).Id);
                }
                else if (selectedItem is BoxFile)
                {
                    CommonFunctions.FireEvent(this, FileDoubleClicked);
                }
            }
        }

        /// <summary>
        /// May be raised off the UI thread, hence the InvokeRequired check below. A search result
        /// is applied only if its keyword equals the text now in the search box, so a stale result
        /// is dropped. For example, if a result for "a" arrives after the user typed "ab", it is
        /// ignored and the spinner stays until the "ab" result comes. Rename and new-folder results
        /// also scroll to the changed item.
        /// </summary>
        private void PickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            bool updateFlag = false;
            bool scrollTo = false;

            if (e is SearchEventArgs)
            {
                var args = (SearchEventArgs)e;
                updateFlag = !string.IsNullOrEmpty(args.Keyword) && args.Keyword.Equals(SearchBox.SearchKeyword);
            }
            else if (e is RenameNewFolderEventArgs)
            {
                scrollTo = true;
                updateFlag = true;
            }
            else
            {
                updateFlag = true;
            }
            // Disposing is true only while Dispose is running, so no UI update is attempted then.
            if (!Disposing ) {
			    if (loadingImage.InvokeRequired)
                {
                    var uiUpdater = new UpdateUiDelegate(() => { loadingImage.Visible = false; });
				    if (updateFlag) 
					{
					    // Invoke is synchronous: the spinner is hidden first, then the list is
					    // rebuilt with the scroll flag passed as the single argument.
					    Invoke(uiUpdater);
					    var filePickerUpdater = new UpdateFilePickerDelegate(LoadDataToDisplay);
					    Invoke(filePickerUpdater, new object[] {scrollTo});
				    }
			    }
			    else if (updateFlag) {
				    loadingImage.Visible = false;
				    LoadDataToDisplay(scrollTo);
			    }
		    }
	    }

        private void ItemListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // Copying the handler to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call. Subscribers receive null EventArgs and are raised
            // for every row whose selection changes.
            var handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, null);
            }
        }

        /// <summary>
        /// The list is filled before the path combo. Setting the combo's last entry as selected
        /// then reaches pathComboBox_SelectedIndexChanged, which ignores the last entry.
        /// </summary>
        private void LoadDataToDisplay(bool scrollToItem = false)
        {
            PopulateFileFolderListView(scrollToItem);
            PopulatePathComboBox();
            SetBackButtonVisibility();
            SetNewFolderButtonEnabled();
        }

        /// <summary>
        /// Display the FileFolders for the current folder
        /// </summary>
        private void PopulateFileFolderListView(bool scrollToItem = false)
        {
            // The list is cleared even when the back stack is empty, which leaves it blank.
            ItemListView.Items.Clear();
            var itemCount = PickerViewManager.BackStack.Count;

            if (itemCount > 0)
            {
                // Only the children of the top back-stack entry are shown.
                foreach (BoxResource boxResource in PickerViewManager.LastBackStackItem().ChildResources)
                {
                    // Web links are never listed. The supported-type filter applies only to files;
                    // folders always pass.
                    if (boxResource is BoxWebLink) continue;
                    if (boxResource is BoxFile && typeCheckBox.Checked && !CommonFunctions.IsSupportedDocumentType(boxResource.Name))
                        continue;
                    // "md" is the fallback icon for files whose extension has no icon of its own
                    // in the image list.
                    var image = ItemListView.SmallImageList.Images.IndexOfKey("md");

                    if (boxResource is BoxFolder)
                    {
                        var folder = boxResource as BoxFolder;
                        // HasCollaborators is nullable, and null is treated as a private folder.
                        if (folder.HasCollaborators.HasValue && folder.HasCollaborators.Value)
                            image = ItemListView.SmallImageList.Images.IndexOfKey("folderCollab");

                        else
                            image = ItemListView.SmallImageList.Images.IndexOfKey("folderPrivate");
                    }
                    else
                    {
                        // The extension is the text after the last dot: "report.final.pptx" gives
                        // "pptx". "README" splits into one part and keeps the fallback icon.
                        var fileTypeExtensions = boxResource.Name.Split('.');
                        if (fileTypeExtensions.Length > 1 && ItemListView.SmallImageList.Images.ContainsKey(fileTypeExtensions[fileTypeExtensions.Length - 1]))
                        {
                            image = ItemListView.SmallImageList.Images.IndexOfKey(fileTypeExtensions[fileTypeExtensions.Length - 1]);
                        }

                    }

                    var item = new ListViewItem(boxResource.Name, image);
                    // Sub-items follow the column order of InitializeResources: modified date,
                    // size, owner.
                    item.SubItems.Add(boxResource.ModifiedAt.Value.ToString());
                    if (boxResource is BoxFile)
                    {
                        item.SubItems.Add(TranslateFileSize(boxResource.Size.Value));
                        if (_hideFiles)
                        {
                            item.ForeColor = Color.LightGray;
                        }
                    }
                    else
                    {
                        // Folders get an empty size cell so the owner stays in the fourth column.
                        item.SubItems.Add(string.Empty);
                    }
                    item.SubItems.Add(boxResource.OwnedBy.Login); 
                    // The Tag links the row back to its resource and is read by every other
                    // handler here.
                    item.Tag = boxResource;
                    ItemListView.Items.Add(item);
                }

                if (scrollToItem && _modifiedItem!=null)
                {
                    var list = ItemListView.Items.Cast<ListViewItem>();
                    // Matching is case-insensitive, requires the same kind (file or folder) and
                    // takes the first row that fits.
                    var file = _modifiedItem is BoxFile ? list.FirstOrDefault(item => item.Tag is BoxFile && ((BoxFile)item.Tag).Name.Equals(_modifiedItem.Name, StringComparison.InvariantCultureIgnoreCase)) : 
                        list.FirstOrDefault(item => item.Tag is BoxFolder && ((BoxFolder)item.Tag).Name.Equals(_modifiedItem.Name, StringComparison.InvariantCultureIgnoreCase));
                   
                    if (file!=null)
                    {
                        int index = file.Index;
                        // The row is scrolled into view before it is selected. Selecting it raises
                        // ItemSelectionChanged and therefore SelectionChanged.
                        ItemListView.EnsureVisible(index); 
                        ItemListView.Items[index].Selected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Display the PathName and Current View
        /// </summary>
        private void PopulatePathComboBox()
        {
            // With an empty back stack, the old entries are kept and only the selection below is
            // reset. When the combo has no entries, the final index of -1 clears the selection.
            if (PickerViewManager.BackStack.Count > 0)
            {
                pathComboBox.Items.Clear();
                var boxFolder = PickerViewManager.LastBackStackItem().Parent;
                // A null Parent means the view is search results, shown as a single text entry
                // built from the keyword.
                if (boxFolder == null)
                {
                    var keyword = PickerViewManager.LastBackStackItem().SearchKeyword;	
                    pathComboBox.Items.Add(string.Format(CommonFunctions.GetString("SearchResults"), keyword));
                }
                else if(boxFolder.PathCollection == null || boxFolder.PathCollection.total_count == 0)
                {
                    // A folder with no path entries is treated as the root. Its Name is
                    // overwritten with the localized All Files label on the object held by the
                    // manager.
                    boxFolder.Name = CommonFunctions.GetString("AllFiles");
                    pathComboBox.Items.Add(boxFolder);   
                }
                else
                {
                    // Ancestors are added in path order and the current folder goes last. For
                    // example, entries [All Files, A] followed by current folder B give three
                    // combo items, with B selected.
                    foreach (BoxFolder folder in boxFolder.PathCollection.entries)
                        pathComboBox.Items.Add(folder);

                    pathComboBox.Items.Add(boxFolder);
                }
            }
            
            // Set the drop down to the bottom item
            pathComboBox.SelectedIndex = pathComboBox.Items.Count - 1;
        }

        /// <summary>
        /// Back button is enabled when the back stack has at least two items
        /// </summary>
        private void SetBackButtonVisibility()
        {
            // Going back needs a previous entry, so the button is enabled at two or more entries.
            // BackTrack is requested without showing the spinner.
            ButtonBack.Enabled = PickerViewManager.BackStack.Count > 1;
        }

        /// <summary>
        /// New folder button is enabled when all associated conditions are met               
        /// </summary>
        private void SetNewFolderButtonEnabled()
        {
            // Disabled with an empty back stack and for search-result views, which have no Parent.
            NewFolderButton.Enabled = PickerViewManager.BackStack.Count > 0 && PickerViewManager.LastBackStackItem().Parent != null;
        }
      
        /// <summary>
        /// Helper method to add columns to the list view and set up the button images and texts
        /// Column Name, Column Width, Column Text Alignment
        /// </summary>
        private void InitializeResources()
        {
            // Widths are in pixels and must stay in the column order that ItemListView_ColumnClick
            // and PopulateFileFolderListView assume.
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerName"), 230, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerModifiedDate"), 160, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerSize"), 80, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerOwner"), 150, HorizontalAlignment.Left);
            ButtonBack.Image = CommonFunctions.GetObject("back") as Image;
            NewFolderButton.Image = CommonFunctions.GetObject("new_folder") as Image;
            RefreshButton.Image = CommonFunctions.GetObject("refresh") as Image;
	        loadingImage.Image = CommonFunctions.GetObject("loader_t") as Image;
            HomeButton.Image = CommonFunctions.GetObject("filepicker_home") as Image;
            typeCheckBox.Text = CommonFunctions.GetString("FilePickerSupportedTypes");
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            PickerViewManager.BackTrack();
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            loadingImage.Visible = true;
            PickerViewManager.Refresh();
        }

        private void HomeButton_Click(object sender, EventArgs e)
        {
            loadingImage.Visible = true;
            // "0" is the id the Box API uses for a user's root folder.
            PickerViewManager.LoadFolder("0");
        }

        /// <summary>
        /// Initialize the ImageList for the ListView
        /// </summary>
        private void InitializeImageList()
        {
            // Keys looked up in this list include "md", "folderPrivate", "folderCollab" and file
            // extensions.
            ImageList folderFileImageList = CommonFunctions.GetImageList();                
            ItemListView.SmallImageList = folderFileImageList;
        }

        /// <summary>
        /// The top row is laid out right to left, and each position uses the one computed just
        /// before it, so the order of these statements matters. With a width of 670: the search box
        /// X is 670-166-10=494, New Folder is at 494-22-10=462, Refresh at 462-22-10=430, and the
        /// path combo starts at 28+22+10=60 with width 430-10-60=360.
        /// </summary>
        public void ResizeControl (Size parentSize, int bottomMargin)
        {
            ClientSize = new Size(parentSize.Width, parentSize.Height - bottomMargin);

            SearchBox.Location = new Point(ClientSize.Width - SearchBox.Width - 10, SearchBox.Location.Y);
            // New Folder takes its Y from the Refresh button so the two stay on one row.
            NewFolderButton.Location = new Point(SearchBox.Location.X - NewFolderButton.Width - 10, RefreshButton.Location.Y);
            RefreshButton.Location = new Point(NewFolderButton.Location.X - RefreshButton.Width - 10, RefreshButton.Location.Y);
            pathComboBox.Width = RefreshButton.Location.X - 10 - (HomeButton.Location.X + HomeButton.Width + 10);
            pathComboBox.Location = new Point(HomeButton.Location.X + HomeButton.Width + 10, pathComboBox.Location.Y);
            // Move to the bottom left corner
            typeCheckBox.Location = new Point(ButtonBack.Location.X, ClientSize.Height - typeCheckBox.Height - 10);

            ItemListView.Location = new Point(ButtonBack.Location.X, ButtonBack.Location.Y + ButtonBack.Height + 10);
            ItemListView.Width = SearchBox.Location.X + SearchBox.Width - ButtonBack.Location.X;
            // The list fills the space down to 10 pixels above the checkbox, which has just been
            // moved to the bottom-left corner.
            ItemListView.Height = typeCheckBox.Location.Y - ItemListView.Location.Y - 10;
            // This places the spinner's top-left corner, not its center, at the center of the
            // list.
            loadingImage.Location = new Point(ItemListView.Location.X + ItemListView.Width / 2, ItemListView.Location.Y + ItemListView.Height / 2);
        }

        /// <summary>
        /// Convert raw file size in Bytes to User Friendly Size in (KB/MB/GB)
        /// </summary>
        /// <param name="bytes">Raw file size in Bytes</param>
        /// <returns>User friendly representation of the size</returns>
        private static string TranslateFileSize(long bytes)
        {
            // Units step by 1024. Sizes from 1 to 1023 bytes show as 1 KB, and 0 bytes shows as 0
            // KB. Larger sizes are truncated by integer division: 1536 gives 1 KB and 5,242,880
            // gives 5 MB. Anything of 1 GB or more uses the GigaByte string.
            long Factor = (long)Math.Pow(2, 10);  // Each unit is 2^10 of the next smaller one
            long KiloByte = Factor;
            long MegaByte = KiloByte * Factor;
            long GigaByte = MegaByte * Factor;

            if (bytes > 0 && bytes < (KiloByte))
            {
                long count = 1;
                // The localized strings are used as format strings with the count as argument {0}.
                return String.Format(CommonFunctions.GetString("KiloByte"), count);
            }
            if (bytes < MegaByte)
            {
                long count = bytes / KiloByte;
                return String.Format(CommonFunctions.GetString("KiloByte"), count);
            }
            if (bytes < GigaByte)
            {
                long count = bytes / MegaByte;
                return String.Format(CommonFunctions.GetString("MegaByte"), count);
            }
            else
            {
                long count = bytes / GigaByte;
                return String.Format(CommonFunctions.GetString("GigaByte"), count);
            }
        }
        protected override void Dispose(bool disposing)
        {
            // This frees the components container, which holds the context menu and the tooltip.
            // The manager subscription is left to CleanUp.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the child controls with default positions. ResizeControl later moves them, and
        /// the constructor overrides MultiSelect and adds most event handlers, including the New
        /// Folder click.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ItemListView = new System.Windows.Forms.ListView();
            this.ButtonBack = new System.Windows.Forms.Button();
            this.loadingImage = new System.Windows.Forms.PictureBox();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.NewFolderButton = new System.Windows.Forms.Button();
            this.HomeButton = new System.Windows.Forms.Button();
            this.SearchBox = new Box.Backstage.Forms.SearchBoxControl();
            this.pathComboBox = new Box.Backstage.Forms.FolderPathComboBoxControl();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.typeCheckBox = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.loadingImage)).BeginInit();
            this.SuspendLayout();
            // 
            // ItemListView
            // 
            this.ItemListView.FullRowSelect = true;
            this.ItemListView.LabelEdit = true;
            this.ItemListView.LabelWrap = false;
            this.ItemListView.Location = new System.Drawing.Point(3, 30);
            this.ItemListView.MultiSelect = false;
            this.ItemListView.Name = "ItemListView";
            this.ItemListView.Size = new System.Drawing.Size(645, 237);
            this.ItemListView.TabIndex = 0;
            this.ItemListView.UseCompatibleStateImageBehavior = false;
            this.ItemListView.View = System.Windows.Forms.View.Details;
            this.ItemListView.HideSelection = false;
            // 
            // ButtonBack
            // 
            this.ButtonBack.Enabled = false;
            this.ButtonBack.FlatAppearance.BorderSize = 0;
            this.ButtonBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ButtonBack.ForeColor = System.Drawing.SystemColors.Control;
            this.ButtonBack.Location = new System.Drawing.Point(3, 3);
            this.ButtonBack.Name = "ButtonBack";
            this.ButtonBack.Size = new System.Drawing.Size(22, 22);
            this.ButtonBack.TabIndex = 3;
            this.ButtonBack.UseVisualStyleBackColor = true;
            this.ButtonBack.Click += new System.EventHandler(this.ButtonBack_Click);
            // 
            // loadingImage
            // 
            this.loadingImage.BackColor = System.Drawing.SystemColors.Window;
            this.loadingImage.Location = new System.Drawing.Point(298, 142);
            this.loadingImage.Name = "loadingImage";
            this.loadingImage.Size = new System.Drawing.Size(36, 36);
            this.loadingImage.TabIndex = 6;
            this.loadingImage.TabStop = false;
            // 
            // RefreshButton
            // 
            this.RefreshButton.FlatAppearance.BorderSize = 0;
            this.RefreshButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.RefreshButton.ForeColor = System.Drawing.SystemColors.Control;
            this.RefreshButton.Location = new System.Drawing.Point(440, 3);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(22, 22);
            this.RefreshButton.TabIndex = 7;
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(61, 4);
            // 
            // NewFolderButton
            // 
            this.NewFolderButton.FlatAppearance.BorderSize = 0;
            this.NewFolderButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.NewFolderButton.ForeColor = System.Drawing.SystemColors.Control;
            this.NewFolderButton.Location = new System.Drawing.Point(468, 3);
            this.NewFolderButton.Name = "NewFolderButton";
            this.NewFolderButton.Size = new System.Drawing.Size(22, 22);
            this.NewFolderButton.TabIndex = 8;
            this.NewFolderButton.UseVisualStyleBackColor = true;
            // 
            // HomeButton
            // 
            this.HomeButton.FlatAppearance.BorderSize = 1;
            this.HomeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.HomeButton.ForeColor = System.Drawing.SystemColors.Control;
            this.HomeButton.Location = new System.Drawing.Point(28, 3);
            this.HomeButton.Name = "HomeButton";
            this.HomeButton.Size = new System.Drawing.Size(22, 22);
            this.HomeButton.TabIndex = 8;
            this.HomeButton.UseVisualStyleBackColor = true;
            this.HomeButton.Click +=new EventHandler(this.HomeButton_Click);
            // 
            // SearchBox
            // 
            this.SearchBox.Location = new System.Drawing.Point(496, 3);
            this.SearchBox.MaximumSize = new System.Drawing.Size(166, 22);
            this.SearchBox.MinimumSize = new System.Drawing.Size(166, 22);
            this.SearchBox.Name = "SearchBox";
            this.SearchBox.SearchKeyword = "";
            this.SearchBox.Size = new System.Drawing.Size(166, 22);
            this.SearchBox.TabIndex = 5;
            // 
            // pathComboBox
            // 
            this.pathComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.pathComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.pathComboBox.FormattingEnabled = true;
            this.pathComboBox.Location = new System.Drawing.Point(55, 3);
            this.pathComboBox.Name = "pathComboBox";
            this.pathComboBox.Size = new System.Drawing.Size(400, 21);
            this.pathComboBox.TabIndex = 4;
            // 
            // typeCheckBox
            // 
            this.typeCheckBox.AutoSize = true;
            this.typeCheckBox.Location = new System.Drawing.Point(5, 273);
            this.typeCheckBox.Name = "typeCheckBox";
            this.typeCheckBox.Size = new System.Drawing.Size(15, 14);
            this.typeCheckBox.TabIndex = 9;
            this.typeCheckBox.UseVisualStyleBackColor = true;
            // 
            // FilePickerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.typeCheckBox);
            this.Controls.Add(this.NewFolderButton);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.loadingImage);
            this.Controls.Add(this.SearchBox);
            this.Controls.Add(this.pathComboBox);
            this.Controls.Add(this.ButtonBack);
            this.Controls.Add(this.HomeButton);
            this.Controls.Add(this.ItemListView);
            this.Name = "FilePickerControl";
            this.Size = new System.Drawing.Size(670, 341);
            ((System.ComponentModel.ISupportInitialize)(this.loadingImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
