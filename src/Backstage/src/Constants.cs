/*
 * Gathers the application's fixed values in one static class that has no behaviour: OAuth and web
 * address templates, registry, mutex and local file names, numeric limits, field lists for API
 * queries, and per-version extension sets. The authentication form fills AuthorizationUrlString's
 * {0} with the URL-encoded ClientId and {1} with its random state string. It treats a navigation
 * whose scheme, host and path equal RedirectUrlString, ignoring case, as the end of sign-in. The
 * lists, sets and dictionary are plain static fields holding one shared instance each, so any
 * change made through them is seen by every reader. PreFlightLimit works out as 2^10 × 100 =
 * 102400.
 */
namespace Box.Backstage
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///     Contains all of the application's constants
    /// </summary>
    internal static class Constants
    {
        #region Constants

        // Client Id 
        public const string ClientId = "[CLIENT ID]";

        // Client Secret
        public const string ClientSecret = "[CLIENT SECRET]";

        /// <summary>
        ///     OAuth flow URL
        /// </summary>
        public const string AuthorizationUrlString
            = "https://account.box.com/api/oauth2/authorize?response_type=code&client_id={0}&state={1}";

        /// <summary>
        ///     Redirect URL used to determine authentication flow is complete for V2 Auth UI form
        /// </summary>
        public const string RedirectUrlString = "https://www.box.com/";

        /// <summary>
        /// Pricing URL
        /// </summary>
        public const string SignUpUrl = "https://www.box.com/pricing/";

        /// <summary>
        ///     Represents the support request URL
        /// </summary>
        internal static readonly string BOX_SUBMIT_A_REQUEST_URL
            = "https://support.box.com/anonymous_requests/new";

        /// <summary>
        ///     String returned from Box upload task when item is locked
        /// </summary>
        public const string ItemLockedString = "access_denied_item_locked";

        /// <summary>
        ///     String returned from Box upload task when user storage quota is exceeded
        /// </summary>
        public const string StorageExceededString = "storage_limit_exceeded";

        /// <summary>
        ///     Represents the Box support domain
        /// </summary>
        internal static readonly string BOX_SUPPORT_URL = "https://support.box.com/";

        /// <summary>
        ///     Scheme for the Box web app
        /// </summary>
        public const string WebAppUrlScheme = "https://account.box.com/files/0/f/{0}/1/f_{1}";

        /// <summary>
        ///     Box for Office help center url
        /// </summary>
        public const string BoxLinkHelp = "https://support.box.com/hc/en-us/articles/203053636#bfo_slf";
        
        /// <summary>
        /// A const string, so the compiler copies the literal into each place it is used. Editing
        /// it therefore reaches callers only once they are recompiled. Being const, it can also
        /// appear where a constant expression is required, such as an attribute argument or a
        /// switch case label.
        /// </summary>
        public const string BoxForOfficeDownloadPage = "http://content.box.com/box-for-office-365";
        /// <summary>
        /// Static readonly rather than const. The value is stored in the field once, when the type
        /// initializer runs, and is read from there at each use. It cannot be reassigned
        /// afterwards, and it cannot appear where a compile-time constant is required.
        /// </summary>
        internal static readonly string BOX_WEB_URL = "https://support.box.com/hc/en-us/categories/200052158-Box-Extensions-Apps-and-Add-ons";

        /// <summary>
        ///     The id of the root folder
        /// </summary>
        public const string RootFolderId = "0";

        /// <summary>
        ///     The application data directory relative to home directory
        /// </summary>
        public const string AppDataDirectory = @"Box\Box for Office";

        /// <summary>
        ///     User Settings reg key
        /// </summary>
        public const string UserSettingsSubKeyName
            = @"Software\Microsoft\Office\12.0\User Settings\Box.OutLook_AddIn";

        /// <summary>
        ///     Settings mutex
        /// </summary>
        public const string SettingsMutex = "BoxOfficeSettingsMutex";

        /// <summary>
        /// Refresh mutex
        /// </summary>
        public const string RefreshMutex = "BoxOfficeRefreshMutex";

        /// <summary>
        ///     The name of the settings file
        /// </summary>
        public const string SettingsFileName = "settings.xml";

        /// <summary>
        ///     The name of the session file
        /// </summary>
        public const string SessionFileName = "session.xml";

        /// <summary>
        ///     The name of the user properties file for PowerPoint
        /// </summary>
        public const string RecentsFileName = "pptRecents.xml";

        /// <summary>
        ///     The symbolic name for the files directory
        /// </summary>
        public const string FilesDirectory = "FilesFolder";

        /// <summary>
        ///     The sub-directory of the RootFolder
        /// </summary>
        public const string TempDirectory = "Temp";

        /// <summary>
        ///     The max recent count.
        /// </summary>
        public const int MaxLocalRecentCount = 20;

        /// <summary>
        /// The max search result
        /// </summary>
        public const int MaxSearchResult = 300;

        /// <summary>
        /// The time to start search
        /// </summary>
        public const int TimeToStartSearch = 500;

        /// <summary>
        /// The default extension
        /// </summary>
        public const string DefaultExtension = "pptx";

        /// <summary>
        /// The default max recents to fetch from Box
        /// </summary>
        public const int MaxRecentsToFetch = 300;

        /// <summary>
        ///     The pre-flight limit.
        /// </summary>
        public static double PreFlightLimit = Math.Pow(2, 10) * 100;

        /// <summary>
        ///     Standard fields used in search queries.
        /// </summary>
        public static List<string> SearchFields = new List<string>
                                                      {
                                                          "name",
                                                          "id",
                                                          "modified_at",
                                                          "has_collaborations",
                                                          "owned_by",
                                                          "parent",
                                                          "size"
                                                      };

        /// <summary>
        ///     Standard fields used in search queries.
        /// </summary>
        public static List<string> SearchFieldsWithSharedLink = new List<string>
                                                                    {
                                                                        "name",
                                                                        "id",
                                                                        "modified_at",
                                                                        "has_collaborations",
                                                                        "owned_by",
                                                                        "parent",
                                                                        "size",
                                                                        "shared_link",
                                                                        "allowed_shared_link_access_levels"
                                                                    };

        /// <summary>
        /// Search fields expanded.
        /// </summary>
        public static List<string> SearchFieldsExpanded = new List<string>
                                                              {
                                                                 "name",
                                                                 "id",
                                                                 "sha1",
                                                                 "shared_link"
                                                              };

        /// <summary>
        /// Share fields.
        /// </summary>
        public static List<string> ShareFields = new List<string>
                                                     {
                                                         "name",
                                                         "id",
                                                         "shared_link",
                                                         "allowed_shared_link_access_levels"
                                                     };

        /// <summary>
        ///     Standard fields used in folder queries.
        /// </summary>
        public static List<string> FolderFields = new List<string>
                                                      {
                                                          "name",
                                                          "id",
                                                          "size",
                                                          "modified_at",
                                                          "has_collaborations",
                                                          "owned_by"
                                                     };

        /// <summary>
        ///     Standard fields used in folder queries.
        /// </summary>
        public static List<string> FolderFieldsWithSharedLink = new List<string>
                                                                    {
                                                                        "name",
                                                                        "id",
                                                                        "size",
                                                                        "modified_at",
                                                                        "has_collaborations",
                                                                        "owned_by",
                                                                        "shared_link",
                                                                        "allowed_shared_link_access_levels"
                                                                    };

        /// <summary>
        ///     List of file types that Box for Office supports.
        /// </summary>
        public static IDictionary<string, object> AllowedExtensions = new Dictionary<string, object>
            {
                { "pptx", null },
            };

        /// <summary>
        /// Valid event type filters.
        /// </summary>
        public static List<string> ValidEventTypes = new List<string>
                                                         {
                                                             "ITEM_CREATE",
                                                             "ITEM_UPLOAD",
                                                             "ITEM_DOWNLOAD",
                                                             "ITEM_PREVIEW"
                                                         };

        /// <summary>
        /// These extension sets hold names in lower case with no leading dot and use the default
        /// string comparer, which is ordinal and case-sensitive. Callers must normalise before
        /// calling Contains: "docx" matches, while "DOCX" and ".docx" do not. This set has fifteen
        /// entries and matches Word2010Extenstions in all but the last, "wpd" here against "wps"
        /// there.
        /// </summary>
        public static HashSet<string> Word2013Extenstions = new HashSet<string>
                                                                { "doc",
                                                                  "docx",
                                                                  "docm",
                                                                  "xml",
                                                                  "htm",
                                                                  "html",
                                                                  "mht",
                                                                  "mhtml",
                                                                  "dotx",
                                                                  "dotm",
                                                                  "dot",
                                                                  "rtf",
                                                                  "txt",
                                                                  "odt",
                                                                  "wpd" };

        /// <summary>
        /// Same list as the set above save one entry, so "wpd" tests true there and false here,
        /// while "wps" does the reverse. The field is not readonly, so besides Add and Remove on
        /// the shared set, the reference itself can be replaced for every reader.
        /// </summary>
        public static HashSet<string> Word2010Extenstions = new HashSet<string>
                                                                { "doc",
                                                                  "docx",
                                                                  "docm",
                                                                  "xml",
                                                                  "htm",
                                                                  "html",
                                                                  "mht",
                                                                  "mhtml",
                                                                  "dotx",
                                                                  "dotm",
                                                                  "dot",
                                                                  "rtf",
                                                                  "txt",
                                                                  "odt",
                                                                  "wps" };
        /// <summary>
        /// A collection initializer calls Add for each element, and HashSet.Add returns false on a
        /// repeat rather than throwing. The repeated "xlsm", "iqy", "dqy", "rqy" and "oqy" literals
        /// therefore collapse, and the 46 names listed yield 41 members. Count on this set will not
        /// equal the number of literals in the initializer.
        /// </summary>
        public static HashSet<string> Excel2013Extenstions = new HashSet<string>
                                            { "xlsx",
                                              "xlsm",
                                              "xlsm",
                                              "xlsb",
                                              "xlam",
                                              "xltx",
                                              "xltm",
                                              "xls",
                                              "xla",
                                              "xlt",
                                              "xlm",
                                              "xlw",
                                              "xml",
                                              "htm",
                                              "html",
                                              "mht",
                                              "mhtml",
                                              "prn",
                                              "txt",
                                              "csv",
                                              "odc",
                                              "udl",
                                              "mdb",
                                              "mde",
                                              "accdb",
                                              "accde",
                                              "dbc",
                                              "iqy",
                                              "dqy",
                                              "rqy",
                                              "oqy",
                                              "cub",
                                              "atom",
                                              "atomsvc",
                                              "iqy",
                                              "dqy",
                                              "oqy",
                                              "rqy",
                                              "dbf",
                                              "xll",
                                              "xlb",
                                              "slk",
                                              "dif",
                                              "xlk",
                                              "back",
                                              "ods" };

        /// <summary>
        /// Written in descending order, which has no effect because a HashSet keeps no order. Its
        /// 23 entries all appear in Excel2013Extenstions except "xps", so this set is not a subset
        /// of that one: "xps" is accepted here and rejected there.
        /// </summary>
        public static HashSet<string> Excel2010Extenstions = new HashSet<string>
                                               { "xps",
                                                 "xml",
                                                 "xlw",
                                                 "xltx",
                                                 "xltm",
                                                 "xlt",
                                                 "xlsx",
                                                 "xlsm",
                                                 "xlsb",
                                                 "xls",
                                                 "xlam",
                                                 "xla",
                                                 "txt",
                                                 "slk",
                                                 "prn",
                                                 "ods",
                                                 "mht",
                                                 "mhtml",
                                                 "htm",
                                                 "html",
                                                 "dif",
                                                 "dbf",
                                                 "csv" };

        /// <summary>
        /// Holds the same 24 entries as Ppt2010Extenstions, in the same order. These include
        /// word-processing names such as "doc", "docx" and "rtf" that also sit in the Word sets. An
        /// extension can therefore belong to several of these sets at once, and membership in one
        /// says nothing about the others. "pptx" here is also DefaultExtension and the only key of
        /// AllowedExtensions.
        /// </summary>
        public static HashSet<string> Ppt2013Extenstions = new HashSet<string>
                                               { "pptx",
                                                 "ppt",
                                                 "pptm",
                                                 "ppsx",
                                                 "pps",
                                                 "ppsm",
                                                 "potx",
                                                 "pot",
                                                 "potm",
                                                 "odp",
                                                 "xml",
                                                 "htm",
                                                 "html",
                                                 "mht",
                                                 "mhtml",
                                                 "thmx",
                                                 "txt",
                                                 "rtf",
                                                 "doc",
                                                 "wpd",
                                                 "docx",
                                                 "docm",
                                                 "ppam",
                                                 "ppa" };

        /// <summary>
        /// A separate instance with contents equal to the set above. A change made to either set
        /// through Add or Remove is not reflected in the other, so editing one version's list
        /// leaves the other as it is.
        /// </summary>
        public static HashSet<string> Ppt2010Extenstions = new HashSet<string>
                                              { "pptx",
                                                "ppt",
                                                "pptm",
                                                "ppsx",
                                                "pps",
                                                "ppsm",
                                                "potx",
                                                "pot",
                                                "potm",
                                                "odp",
                                                "xml",
                                                "htm",
                                                "html",
                                                "mht",
                                                "mhtml",
                                                "thmx",
                                                "txt",
                                                "rtf",
                                                "doc",
                                                "wpd",
                                                "docx",
                                                "docm",
                                                "ppam",
                                                "ppa" };
        #endregion
    }
}
