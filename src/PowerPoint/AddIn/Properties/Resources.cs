/*
 * Serves localized display text for the add-in from an embedded resource table named
 * Box.PowerPoint.AddIn.Localization.Resources in this same assembly. Every string property passes
 * its own key to one shared ResourceManager, which is built on first use and kept in a static
 * field, together with the static culture override. Because both the manager and the culture are
 * static, one Culture assignment changes the language of every later lookup in the process, while
 * strings already fetched keep their text. Nothing is cached at this level, so each property read
 * goes back to the manager.
 */
namespace Box.PowerPoint.AddIn.Localization {
    /// <summary>
    /// Holder of the lookup machinery whose members are all static; DebuggerNonUserCode lets a
    /// debugger with Just My Code enabled step over these getters, so stepping into a text lookup
    /// returns straight to the caller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        /// <summary>
        /// Holds the single manager once the ResourceManager property has built it; it is null
        /// until the first access, and nothing in this class resets it, so the base name and
        /// assembly fixed at that moment stay in use from then on.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture override passed to every GetString call below; while it stays null,
        /// ResourceManager resolves text for the calling thread's CurrentUICulture, so two threads
        /// with different UI cultures can get different text for the same property.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The constructor does nothing: every member is static, so an instance would carry no
        /// state, and callers read the properties through the type name.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        /// The Advanced editor-browsable state only changes what code completion offers; it does
        /// not limit which code in the assembly may call the property.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            // Builds the manager lazily: the first read creates it from the embedded base name and
            // this type's assembly, and later reads return that same object.
            get {
                // ReferenceEquals compares references directly, so the null test cannot be
                // redirected by any equality overload.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the manifest name of the embedded neutral
                    // .resources exactly, namespace included; if it does not, the first GetString
                    // throws MissingManifestResourceException instead of returning null. Satellite
                    // assemblies for other cultures are looked up relative to this same assembly.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Box.PowerPoint.AddIn.Localization.Resources", typeof(Resources).Assembly);
                    // Storing the manager here means every later property read reuses it instead
                    // of constructing another one and locating the resources again.
                    resourceMan = temp;
                }
                // Not null here, because the field was either already set or has just been
                // assigned in the branch above.
                return resourceMan;
            }
        }
        
        /// <summary>
        /// Reads and writes the shared static override directly with no validation, so null is
        /// accepted and brings back the thread-culture default.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // A new value affects only lookups made afterwards; a string read earlier keeps its
            // old language until its property is read again.
            set {
                // Fallback follows the culture's parent chain: with this set to fr-CA, a key
                // missing from the fr-CA set is looked up in fr and then in the neutral set, and
                // the first match wins.
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// AccountExpand and every property below follow one shape: a getter passes a literal key
        /// equal to the property name, plus the shared culture, to GetString. Renaming a property
        /// leaves its key untouched, but editing the literal breaks the link to the resource entry.
        /// </summary>
        internal static string AccountExpand {
            get {
                // GetString returns null rather than throwing when no set in the fallback chain
                // holds the key, so a misspelled key shows up as a null string where the text is
                // used.
                return ResourceManager.GetString("AccountExpand", resourceCulture);
            }
        }
        
        /// <summary>
        /// Looked up separately from AccountExpand; a culture that lacks only one of the two keys
        /// falls back to neutral text for that one key and still uses its own text for the other.
        /// </summary>
        internal static string AccountHide {
            get {
                return ResourceManager.GetString("AccountHide", resourceCulture);
            }
        }
        
        internal static string AllFiles {
            get {
                // Key matching is case-sensitive because the manager's IgnoreCase is left at its
                // default of false, so "AllFiles" and "allfiles" would be separate entries.
                return ResourceManager.GetString("AllFiles", resourceCulture);
            }
        }
        
        internal static string ApplicationName {
            get {
                // If the entry under this key held a non-string object, GetString would throw
                // InvalidOperationException instead of converting it.
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }
        
        internal static string CanDownloadLabel {
            get {
                // No formatting is applied here; the getter returns the stored text unchanged, so
                // any filling in of values is left to the code that uses it.
                return ResourceManager.GetString("CanDownloadLabel", resourceCulture);
            }
        }
        
        internal static string CanPreviewLabel {
            get {
                return ResourceManager.GetString("CanPreviewLabel", resourceCulture);
            }
        }
        
        internal static string Close {
            get {
                // A short key such as "Close" is still a full literal match against the resource
                // table; it shares nothing with other keys that contain the same word.
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        internal static string CollaboratorsAccessLabel {
            get {
                return ResourceManager.GetString("CollaboratorsAccessLabel", resourceCulture);
            }
        }
        
        internal static string CompanyAccessLabel {
            get {
                return ResourceManager.GetString("CompanyAccessLabel", resourceCulture);
            }
        }
        
        internal static string ContextBack {
            get {
                // Culture is read at the moment of the call, not when the manager was built, so
                // two reads of this property on either side of a Culture change can return
                // different text.
                return ResourceManager.GetString("ContextBack", resourceCulture);
            }
        }
        
        internal static string CopiedToClipboardLabel {
            get {
                return ResourceManager.GetString("CopiedToClipboardLabel", resourceCulture);
            }
        }
        
        internal static string Delete {
            get {
                // Each read repeats the culture resolution and table lookup; code that needs the
                // same text many times in a loop can read it once and keep the string.
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        internal static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        internal static string EditExpiryLabel {
            get {
                return ResourceManager.GetString("EditExpiryLabel", resourceCulture);
            }
        }
        
        internal static string EmailLinkEmailBody {
            get {
                // The returned string is whatever the resource entry holds, line breaks included;
                // this getter neither trims nor escapes it.
                return ResourceManager.GetString("EmailLinkEmailBody", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                // Like every getter here, this one has no fallback text of its own: when the key
                // is absent everywhere, the result is null, not an empty string.
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string ErrorCannotGenerateSharedLink {
            get {
                // The Error-prefixed properties from here on are separate keys, one per message;
                // this class does not choose among them, it only returns the text for the key
                // asked for.
                return ResourceManager.GetString("ErrorCannotGenerateSharedLink", resourceCulture);
            }
        }
        
        internal static string ErrorConnection {
            get {
                return ResourceManager.GetString("ErrorConnection", resourceCulture);
            }
        }
        
        internal static string ErrorCreatingFolder {
            get {
                return ResourceManager.GetString("ErrorCreatingFolder", resourceCulture);
            }
        }
        
        internal static string ErrorCreatingFolderConflict {
            get {
                // Differs from ErrorCreatingFolder only in its key, so the two texts can be
                // translated independently and one can exist in a culture without the other.
                return ResourceManager.GetString("ErrorCreatingFolderConflict", resourceCulture);
            }
        }
        
        internal static string ErrorCreatingFolderLogin {
            get {
                return ResourceManager.GetString("ErrorCreatingFolderLogin", resourceCulture);
            }
        }
        
        internal static string ErrorDeleting {
            get {
                return ResourceManager.GetString("ErrorDeleting", resourceCulture);
            }
        }
        
        internal static string ErrorDeletingLogin {
            get {
                // Within a family such as ErrorDeleting, ErrorDeletingLogin and
                // ErrorDeletingPermissions, the suffix is simply part of the literal key; no
                // lookup combines a base key with a suffix.
                return ResourceManager.GetString("ErrorDeletingLogin", resourceCulture);
            }
        }
        
        internal static string ErrorDeletingPermissions {
            get {
                return ResourceManager.GetString("ErrorDeletingPermissions", resourceCulture);
            }
        }
        
        internal static string ErrorFetchingFiles {
            get {
                return ResourceManager.GetString("ErrorFetchingFiles", resourceCulture);
            }
        }
        
        internal static string ErrorFetchingFilesLogin {
            get {
                return ResourceManager.GetString("ErrorFetchingFilesLogin", resourceCulture);
            }
        }
        
        internal static string ErrorGenericLogin {
            get {
                return ResourceManager.GetString("ErrorGenericLogin", resourceCulture);
            }
        }
        
        internal static string ErrorLockUnlockDefault {
            get {
                return ResourceManager.GetString("ErrorLockUnlockDefault", resourceCulture);
            }
        }
        
        internal static string ErrorLockUnlockForbidden {
            get {
                // An added message in this family needs both a new resource entry and a new getter
                // with a matching literal; the table has no enumeration that would pick up entries
                // automatically.
                return ResourceManager.GetString("ErrorLockUnlockForbidden", resourceCulture);
            }
        }
        
        internal static string ErrorLockUnlockNotFound {
            get {
                return ResourceManager.GetString("ErrorLockUnlockNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorLockUnlockSignIn {
            get {
                return ResourceManager.GetString("ErrorLockUnlockSignIn", resourceCulture);
            }
        }
        
        internal static string ErrorMergeFailed {
            get {
                // The manager resolves the resource set for the effective culture on this call, so
                // the first read for a new culture can cost more than later reads.
                return ResourceManager.GetString("ErrorMergeFailed", resourceCulture);
            }
        }
        
        internal static string ErrorOpeningFileGeneric {
            get {
                return ResourceManager.GetString("ErrorOpeningFileGeneric", resourceCulture);
            }
        }
        
        internal static string ErrorOpeningFileLogin {
            get {
                return ResourceManager.GetString("ErrorOpeningFileLogin", resourceCulture);
            }
        }
        
        internal static string ErrorOpeningFileNotFound {
            get {
                // Returns the entry for "ErrorOpeningFileNotFound" only; a culture missing this
                // key falls back along its parent chain independently of the other
                // ErrorOpeningFile keys.
                return ResourceManager.GetString("ErrorOpeningFileNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorOpeningFilePermission {
            get {
                return ResourceManager.GetString("ErrorOpeningFilePermission", resourceCulture);
            }
        }
        
        internal static string ErrorRemovingSharedLink {
            get {
                return ResourceManager.GetString("ErrorRemovingSharedLink", resourceCulture);
            }
        }
        
        internal static string ErrorRenaming {
            get {
                return ResourceManager.GetString("ErrorRenaming", resourceCulture);
            }
        }
        
        internal static string ErrorRenamingConflict {
            get {
                return ResourceManager.GetString("ErrorRenamingConflict", resourceCulture);
            }
        }
        
        internal static string ErrorRenamingLogin {
            get {
                return ResourceManager.GetString("ErrorRenamingLogin", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLocked {
            get {
                // ErrorSavingFileLocked, its title, its two buttons and their tooltips are six
                // independent keys; translating one does not affect the others.
                return ResourceManager.GetString("ErrorSavingFileLocked", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLockedSaveAsButton {
            get {
                return ResourceManager.GetString("ErrorSavingFileLockedSaveAsButton", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLockedSaveAsButtonTooltip {
            get {
                // A tooltip entry is looked up the same way as its button text; the pairing exists
                // only in the key names, not in any link between the getters.
                return ResourceManager.GetString("ErrorSavingFileLockedSaveAsButtonTooltip", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLockedTitle {
            get {
                return ResourceManager.GetString("ErrorSavingFileLockedTitle", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLockedUnlockButton {
            get {
                return ResourceManager.GetString("ErrorSavingFileLockedUnlockButton", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLockedUnlockButtonTooltip {
            get {
                return ResourceManager.GetString("ErrorSavingFileLockedUnlockButtonTooltip", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFileLogin {
            get {
                // Read-only: there is no setter, so text is changed only by editing the resource
                // entries, never at run time through this class.
                return ResourceManager.GetString("ErrorSavingFileLogin", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFilePermission {
            get {
                return ResourceManager.GetString("ErrorSavingFilePermission", resourceCulture);
            }
        }
        
        internal static string ErrorSavingFolderNotFound {
            get {
                return ResourceManager.GetString("ErrorSavingFolderNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorSavingGeneral {
            get {
                return ResourceManager.GetString("ErrorSavingGeneral", resourceCulture);
            }
        }
        
        internal static string ErrorSavingNotFound {
            get {
                // Resolved with the same shared culture as every other property, so message text
                // and surrounding labels read at the same moment come from the same culture chain.
                return ResourceManager.GetString("ErrorSavingNotFound", resourceCulture);
            }
        }
        
        internal static string FileAlreadyOpen {
            get {
                // The key literal and the property name must be kept identical by hand; nothing
                // checks them against each other when building.
                return ResourceManager.GetString("FileAlreadyOpen", resourceCulture);
            }
        }
        
        internal static string FileHasBeenSharedWithYou {
            get {
                return ResourceManager.GetString("FileHasBeenSharedWithYou", resourceCulture);
            }
        }
        
        internal static string FilePickerCancel {
            get {
                // The FilePicker-prefixed keys starting here are looked up one at a time; reading
                // several of them repeats the culture resolution for each one.
                return ResourceManager.GetString("FilePickerCancel", resourceCulture);
            }
        }
        
        internal static string FilePickerConfirmDelete {
            get {
                return ResourceManager.GetString("FilePickerConfirmDelete", resourceCulture);
            }
        }
        
        internal static string FilePickerDeleteTitle {
            get {
                return ResourceManager.GetString("FilePickerDeleteTitle", resourceCulture);
            }
        }
        
        internal static string FilePickerModifiedDate {
            get {
                // When a culture's set lacks this key, the neutral set supplies it, so a partly
                // translated culture can show a mix of translated and neutral labels.
                return ResourceManager.GetString("FilePickerModifiedDate", resourceCulture);
            }
        }
        
        internal static string FilePickerName {
            get {
                return ResourceManager.GetString("FilePickerName", resourceCulture);
            }
        }
        
        internal static string FilePickerOpen {
            get {
                return ResourceManager.GetString("FilePickerOpen", resourceCulture);
            }
        }
        
        internal static string FilePickerOwner {
            get {
                return ResourceManager.GetString("FilePickerOwner", resourceCulture);
            }
        }
        
        internal static string FilePickerSize {
            get {
                return ResourceManager.GetString("FilePickerSize", resourceCulture);
            }
        }
        
        internal static string FilePickerSupportedTypes {
            get {
                // The value is returned exactly as stored; if it holds a pattern of any kind, this
                // getter does not parse or check it.
                return ResourceManager.GetString("FilePickerSupportedTypes", resourceCulture);
            }
        }
        
        internal static string Footer {
            get {
                // Static and shared: every caller in the process gets text for the same key from
                // the same manager.
                return ResourceManager.GetString("Footer", resourceCulture);
            }
        }
        
        internal static string GigaByte {
            get {
                // KiloByte, MegaByte and GigaByte are three unrelated lookups here; any arithmetic
                // on sizes is done outside this class.
                return ResourceManager.GetString("GigaByte", resourceCulture);
            }
        }
        
        internal static string KiloByte {
            get {
                return ResourceManager.GetString("KiloByte", resourceCulture);
            }
        }
        
        internal static string LinkAccessAnyone {
            get {
                // The LinkAccess keys are separate from the similarly named AccessLabel keys, so
                // each pair can carry different text.
                return ResourceManager.GetString("LinkAccessAnyone", resourceCulture);
            }
        }
        
        internal static string LinkAccessCollaborators {
            get {
                return ResourceManager.GetString("LinkAccessCollaborators", resourceCulture);
            }
        }
        
        internal static string LinkAccessCompany {
            get {
                return ResourceManager.GetString("LinkAccessCompany", resourceCulture);
            }
        }
        
        internal static string LockActionName {
            get {
                return ResourceManager.GetString("LockActionName", resourceCulture);
            }
        }
        
        internal static string LoginWindowTitle {
            get {
                // Text for window titles is fetched like any other string; when the culture
                // changes, a title already assigned keeps its earlier value until this property is
                // read again.
                return ResourceManager.GetString("LoginWindowTitle", resourceCulture);
            }
        }
        
        internal static string MegaByte {
            get {
                return ResourceManager.GetString("MegaByte", resourceCulture);
            }
        }
        
        internal static string MergeButton {
            get {
                return ResourceManager.GetString("MergeButton", resourceCulture);
            }
        }
        
        internal static string MergeButtonTooltip {
            get {
                return ResourceManager.GetString("MergeButtonTooltip", resourceCulture);
            }
        }
        
        internal static string MessageBoxNo {
            get {
                // MessageBoxNo and MessageBoxYes are read independently, so a culture that
                // translates only one still gets neutral text for the other.
                return ResourceManager.GetString("MessageBoxNo", resourceCulture);
            }
        }
        
        internal static string MessageBoxYes {
            get {
                return ResourceManager.GetString("MessageBoxYes", resourceCulture);
            }
        }
        
        internal static string NewFolder {
            get {
                return ResourceManager.GetString("NewFolder", resourceCulture);
            }
        }
        
        internal static string Office2010OpenTabLabel {
            get {
                // The digits in this key are part of the literal and must appear exactly the same
                // in the resource entry.
                return ResourceManager.GetString("Office2010OpenTabLabel", resourceCulture);
            }
        }
        
        internal static string Office2010SaveAsTabLabel {
            get {
                return ResourceManager.GetString("Office2010SaveAsTabLabel", resourceCulture);
            }
        }
        
        internal static string Office2010ShareTabLabel {
            get {
                return ResourceManager.GetString("Office2010ShareTabLabel", resourceCulture);
            }
        }
        
        internal static string OkButton {
            get {
                // Returns null, not a fallback word, if the key is missing from every set in the
                // chain.
                return ResourceManager.GetString("OkButton", resourceCulture);
            }
        }
        
        internal static string OpenAccessLabel {
            get {
                return ResourceManager.GetString("OpenAccessLabel", resourceCulture);
            }
        }
        
        internal static string OpenFilePickerTitle {
            get {
                return ResourceManager.GetString("OpenFilePickerTitle", resourceCulture);
            }
        }
        
        internal static string OverwriteButton {
            get {
                return ResourceManager.GetString("OverwriteButton", resourceCulture);
            }
        }
        
        internal static string OverwriteButtonTooltip {
            get {
                return ResourceManager.GetString("OverwriteButtonTooltip", resourceCulture);
            }
        }
        
        internal static string ProgressWindowTitle {
            get {
                // Each access goes through the lazily built ResourceManager property, so the first
                // read of any property, this one included, triggers creation of the manager.
                return ResourceManager.GetString("ProgressWindowTitle", resourceCulture);
            }
        }
        
        internal static string PromptUnsavedFile {
            get {
                return ResourceManager.GetString("PromptUnsavedFile", resourceCulture);
            }
        }
        
        internal static string RemoveExpiryLabel {
            get {
                return ResourceManager.GetString("RemoveExpiryLabel", resourceCulture);
            }
        }
        
        internal static string RemoveLinkLabel {
            get {
                // RemoveLinkLabel and RibbonRemoveLink are distinct keys even though both name
                // link removal, so changing one entry leaves the other unchanged.
                return ResourceManager.GetString("RemoveLinkLabel", resourceCulture);
            }
        }
        
        internal static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }
        
        internal static string RibbonAccessLevel {
            get {
                // The Ribbon-prefixed keys starting here follow the same one-key-per-getter rule;
                // grouping by prefix is only in the names.
                return ResourceManager.GetString("RibbonAccessLevel", resourceCulture);
            }
        }
        
        internal static string RibbonBrowseBox {
            get {
                return ResourceManager.GetString("RibbonBrowseBox", resourceCulture);
            }
        }
        
        internal static string RibbonCopyLink {
            get {
                return ResourceManager.GetString("RibbonCopyLink", resourceCulture);
            }
        }
        
        internal static string RibbonEmailLink {
            get {
                return ResourceManager.GetString("RibbonEmailLink", resourceCulture);
            }
        }
        
        internal static string RibbonEnableSharing {
            get {
                return ResourceManager.GetString("RibbonEnableSharing", resourceCulture);
            }
        }
        
        internal static string RibbonInfoLabel {
            get {
                return ResourceManager.GetString("RibbonInfoLabel", resourceCulture);
            }
        }
        
        internal static string RibbonLearnMore {
            get {
                return ResourceManager.GetString("RibbonLearnMore", resourceCulture);
            }
        }
        
        internal static string RibbonLinkUrl {
            get {
                // The result is only what the resource holds; this getter does not check that the
                // text has any particular form.
                return ResourceManager.GetString("RibbonLinkUrl", resourceCulture);
            }
        }
        
        internal static string RibbonLockedAutoLockedTooltip {
            get {
                // Label and tooltip keys for the locked and unlocked states are all separate, so
                // each state's text can be localized on its own.
                return ResourceManager.GetString("RibbonLockedAutoLockedTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonLockedLabel {
            get {
                return ResourceManager.GetString("RibbonLockedLabel", resourceCulture);
            }
        }
        
        internal static string RibbonLockedTooltip {
            get {
                return ResourceManager.GetString("RibbonLockedTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonLockLabel {
            get {
                return ResourceManager.GetString("RibbonLockLabel", resourceCulture);
            }
        }
        
        internal static string RibbonLockTooltip {
            get {
                return ResourceManager.GetString("RibbonLockTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonOpenFromBox {
            get {
                return ResourceManager.GetString("RibbonOpenFromBox", resourceCulture);
            }
        }
        
        internal static string RibbonRecentFiles {
            get {
                return ResourceManager.GetString("RibbonRecentFiles", resourceCulture);
            }
        }
        
        internal static string RibbonRecentFolders {
            get {
                return ResourceManager.GetString("RibbonRecentFolders", resourceCulture);
            }
        }
        
        internal static string RibbonRemoveLink {
            get {
                return ResourceManager.GetString("RibbonRemoveLink", resourceCulture);
            }
        }
        
        internal static string RibbonSaveToBox {
            get {
                return ResourceManager.GetString("RibbonSaveToBox", resourceCulture);
            }
        }
        
        internal static string RibbonSettings {
            get {
                return ResourceManager.GetString("RibbonSettings", resourceCulture);
            }
        }
        
        internal static string RibbonShareALink {
            get {
                return ResourceManager.GetString("RibbonShareALink", resourceCulture);
            }
        }
        
        internal static string RibbonSharedLinkDescription {
            get {
                // Descriptive entries such as this one come back as a single string; splitting or
                // wrapping it is not done here.
                return ResourceManager.GetString("RibbonSharedLinkDescription", resourceCulture);
            }
        }
        
        internal static string RibbonSharedLinkSignUpInfo {
            get {
                return ResourceManager.GetString("RibbonSharedLinkSignUpInfo", resourceCulture);
            }
        }
        
        internal static string RibbonShareFromBox {
            get {
                return ResourceManager.GetString("RibbonShareFromBox", resourceCulture);
            }
        }
        
        internal static string RibbonShareTooltip {
            get {
                return ResourceManager.GetString("RibbonShareTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonSignIn {
            get {
                // RibbonSignIn and RibbonSignUp differ by one word in their keys; a typo between
                // them in the literal would silently return the other entry's text.
                return ResourceManager.GetString("RibbonSignIn", resourceCulture);
            }
        }
        
        internal static string RibbonSignUp {
            get {
                return ResourceManager.GetString("RibbonSignUp", resourceCulture);
            }
        }
        
        internal static string RibbonUnlockedLabel {
            get {
                return ResourceManager.GetString("RibbonUnlockedLabel", resourceCulture);
            }
        }
        
        internal static string RibbonUnlockedTooltip {
            get {
                return ResourceManager.GetString("RibbonUnlockedTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonUnlockLabel {
            get {
                return ResourceManager.GetString("RibbonUnlockLabel", resourceCulture);
            }
        }
        
        internal static string RibbonUnlockTooltip {
            get {
                return ResourceManager.GetString("RibbonUnlockTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonUploadTooltip {
            get {
                // Tooltip text follows the same culture fallback as labels, so a missing
                // translated tooltip shows the neutral text rather than nothing.
                return ResourceManager.GetString("RibbonUploadTooltip", resourceCulture);
            }
        }
        
        internal static string RibbonUseBoxToShare {
            get {
                return ResourceManager.GetString("RibbonUseBoxToShare", resourceCulture);
            }
        }
        
        internal static string RibbonVersionLabel {
            get {
                return ResourceManager.GetString("RibbonVersionLabel", resourceCulture);
            }
        }
        
        internal static string RibbonViewTooltip {
            get {
                return ResourceManager.GetString("RibbonViewTooltip", resourceCulture);
            }
        }
        
        internal static string Save {
            get {
                // "Save" and "SettingsSave" are separate keys, so the same word can carry
                // different text in different places.
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        internal static string SaveFileNewVersionExistsGroupBox {
            get {
                return ResourceManager.GetString("SaveFileNewVersionExistsGroupBox", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerExtensionMismatch {
            get {
                return ResourceManager.GetString("SaveFilePickerExtensionMismatch", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerFileExists {
            get {
                return ResourceManager.GetString("SaveFilePickerFileExists", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerFileName {
            get {
                return ResourceManager.GetString("SaveFilePickerFileName", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerNewVersionExists {
            get {
                // The SaveFilePicker keys are looked up one at a time in the same way as the
                // FilePicker keys but are stored as separate entries.
                return ResourceManager.GetString("SaveFilePickerNewVersionExists", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerSave {
            get {
                return ResourceManager.GetString("SaveFilePickerSave", resourceCulture);
            }
        }
        
        internal static string SaveFilePickerTitle {
            get {
                return ResourceManager.GetString("SaveFilePickerTitle", resourceCulture);
            }
        }
        
        internal static string SaveFileStorageExceeded {
            get {
                return ResourceManager.GetString("SaveFileStorageExceeded", resourceCulture);
            }
        }
        
        internal static string SearchResults {
            get {
                return ResourceManager.GetString("SearchResults", resourceCulture);
            }
        }
        
        internal static string SetLinkExpirationLabel {
            get {
                return ResourceManager.GetString("SetLinkExpirationLabel", resourceCulture);
            }
        }
        
        internal static string SettingsAccountTab {
            get {
                // The Settings-prefixed properties from here on are plain key lookups; a settings
                // window reading many of them repeats the culture resolution for each.
                return ResourceManager.GetString("SettingsAccountTab", resourceCulture);
            }
        }
        
        internal static string SettingsCancel {
            get {
                return ResourceManager.GetString("SettingsCancel", resourceCulture);
            }
        }
        
        internal static string SettingsCheckForUpdates {
            get {
                return ResourceManager.GetString("SettingsCheckForUpdates", resourceCulture);
            }
        }
        
        internal static string SettingsCheckForUpdatesLink {
            get {
                return ResourceManager.GetString("SettingsCheckForUpdatesLink", resourceCulture);
            }
        }
        
        internal static string SettingsHelpTab {
            get {
                return ResourceManager.GetString("SettingsHelpTab", resourceCulture);
            }
        }
        
        internal static string SettingsLogout {
            get {
                return ResourceManager.GetString("SettingsLogout", resourceCulture);
            }
        }
        
        internal static string SettingsOnlineStorage {
            get {
                return ResourceManager.GetString("SettingsOnlineStorage", resourceCulture);
            }
        }
        
        internal static string SettingsSave {
            get {
                return ResourceManager.GetString("SettingsSave", resourceCulture);
            }
        }
        
        internal static string SettingsTitle {
            get {
                return ResourceManager.GetString("SettingsTitle", resourceCulture);
            }
        }
        
        internal static string SettingsUsageGB {
            get {
                // SettingsUsageGB and SettingsUsageMB are two keys with no shared logic here;
                // which one applies to a given amount is decided outside this class.
                return ResourceManager.GetString("SettingsUsageGB", resourceCulture);
            }
        }
        
        internal static string SettingsUsageMB {
            get {
                return ResourceManager.GetString("SettingsUsageMB", resourceCulture);
            }
        }
        
        internal static string SettingsUserDetails {
            get {
                return ResourceManager.GetString("SettingsUserDetails", resourceCulture);
            }
        }
        
        internal static string SettingsVersions {
            get {
                return ResourceManager.GetString("SettingsVersions", resourceCulture);
            }
        }
        
        internal static string Share {
            get {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }
        
        internal static string SharedLinkExpiryError {
            get {
                // Like every getter here, this one is stateless apart from the shared manager and
                // culture fields.
                return ResourceManager.GetString("SharedLinkExpiryError", resourceCulture);
            }
        }
        
        internal static string SharedLinkForbidden {
            get {
                return ResourceManager.GetString("SharedLinkForbidden", resourceCulture);
            }
        }
        
        internal static string ShareLinkRemovalWarning {
            get {
                return ResourceManager.GetString("ShareLinkRemovalWarning", resourceCulture);
            }
        }
        
        internal static string SharingLinkError {
            get {
                return ResourceManager.GetString("SharingLinkError", resourceCulture);
            }
        }
        
        internal static string ShowAdvancedFeaturesLabel {
            get {
                return ResourceManager.GetString("ShowAdvancedFeaturesLabel", resourceCulture);
            }
        }
        
        internal static string SignedInAs {
            get {
                // Any values that belong inside this text are not supplied here; the getter
                // returns the stored entry as it is.
                return ResourceManager.GetString("SignedInAs", resourceCulture);
            }
        }
        
        internal static string ToolTipBack {
            get {
                return ResourceManager.GetString("ToolTipBack", resourceCulture);
            }
        }
        
        internal static string ToolTipNewFolder {
            get {
                return ResourceManager.GetString("ToolTipNewFolder", resourceCulture);
            }
        }
        
        internal static string ToolTipRefresh {
            get {
                return ResourceManager.GetString("ToolTipRefresh", resourceCulture);
            }
        }
        
        internal static string Unavailable {
            get {
                // If the manifest base name above were wrong, this read, like any other, would
                // throw MissingManifestResourceException instead of returning null.
                return ResourceManager.GetString("Unavailable", resourceCulture);
            }
        }
        
        internal static string UnlockActionName {
            get {
                return ResourceManager.GetString("UnlockActionName", resourceCulture);
            }
        }
        
        internal static string Unlocking {
            get {
                return ResourceManager.GetString("Unlocking", resourceCulture);
            }
        }
        
        internal static string UnlockingExitWithoutUnlockingButton {
            get {
                return ResourceManager.GetString("UnlockingExitWithoutUnlockingButton", resourceCulture);
            }
        }
        
        internal static string UploadAsNewVersionPrompt {
            get {
                // The text follows Culture at the moment of the read, so reading it once before a
                // Culture change keeps the earlier language in that copy.
                return ResourceManager.GetString("UploadAsNewVersionPrompt", resourceCulture);
            }
        }
        
        internal static string UploadBeforeView {
            get {
                return ResourceManager.GetString("UploadBeforeView", resourceCulture);
            }
        }
        
        internal static string Uploading {
            get {
                return ResourceManager.GetString("Uploading", resourceCulture);
            }
        }
        
        internal static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }

        /// <summary>
        /// The brace on its own line changes nothing: this property looks up its key exactly as the
        /// others do.
        /// </summary>
        internal static string YourLinkExpiresLabel
        {
            get {
                // The last key in the table; a new entry needs a matching getter and literal added
                // alongside these.
                return ResourceManager.GetString("YourLinkExpiresLabel", resourceCulture);
            }
        }
    }
}
