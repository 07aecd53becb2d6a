/*
 * Static helpers for a PowerPoint add-in, working on the active presentation through
 * Globals.ThisAddIn.Application: reading its name, path and extension, opening, saving, merging
 * and marking it saved or unsaved. String lookups set the thread UI culture from PowerPoint's UI
 * language first, so localized resources match the host. Extension handling chains together:
 * GetFileExtension feeds DocumentExtension, which GetValidExtension uses when the presentation has
 * a folder and replaces with GetDefaultExtension when it does not. Other helpers cover file
 * hashing and deletion, control placement, registry flags, ribbon refresh and a lazily built,
 * cached icon list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using Box.GlobalLibrary;
using Box.PowerPoint.AddIn.Localization;
using Box.PowerPoint.AddIn;
using System.Threading;
using System.Security.Cryptography;
using System.Drawing;

namespace Box.Backstage.Utils
{
    public class CommonFunctions
    {
        /// <summary>
        /// Built on the first GetImageList call and reused for the rest of the process.
        /// </summary>
        private static ImageList _imageListSmall;

        /// <summary>
        /// Reads non-string resources such as icons from the add-in's Properties resources. Unlike
        /// GetString, it does not set the thread culture first. Any exception is logged with the
        /// key, and null is returned.
        /// </summary>
        public static Object GetObject(string key)
        {
            Object returnValue = null;
            try
            {
                returnValue = Box.PowerPoint.AddIn.Properties.Resources.ResourceManager.GetObject(key);
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
                return returnValue;
            }
            return returnValue;
        }

        public static string GetString(string key)
        {
            // The culture must be set before the lookup so that ResourceManager resolves the
            // PowerPoint UI language rather than the thread's previous culture.
            SetThreadCulture();
            string returnValue = string.Empty;
            try
            {
                // A key that is missing without throwing yields null from ResourceManager, not the
                // empty default.
                returnValue = Resources.ResourceManager.GetString(key);
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
                return returnValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Lets exceptions through; IsADocumentOpen depends on that to detect when no presentation
        /// is open.
        /// </summary>
        private static string GetFullDocumentName()
        {
            string documentFullPath = string.Empty;

            documentFullPath = Globals.ThisAddIn.Application.ActivePresentation.FullName;
            return documentFullPath;
        }

        public static string FullDocumentName()
        {
            string documentFullPath = string.Empty;

            try
            {
                // Any failure, for example no active presentation, is swallowed without logging,
                // and the empty string is returned.
                documentFullPath = GetFullDocumentName();
            } 
            catch (Exception)
            {
                return documentFullPath;
            }
            Logging.LogDebug("FullDocumentName returning: {0}", documentFullPath);
            return documentFullPath;
        }

        public static string DocumentName()
        {
            string documentName = string.Empty;

            try
            {
                documentName = Globals.ThisAddIn.Application.ActivePresentation.Name;
            } 
            catch (Exception exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
                return documentName;
            }
            return documentName;
        }

        /// <summary>
        /// Inserts the slides of the file at fullPath into the active presentation.
        /// </summary>
        public static void Merge(string fullPath)
        {
            Globals.ThisAddIn.Application.ActivePresentation.Merge(fullPath);
        }

        public static string DocumentExtension()
        {
            // The extension comes from the bare name: "Deck.pptx" gives "pptx", while an unsaved
            // "Presentation1" gives an empty string.
            return GetFileExtension(DocumentName());
        }

        /// <summary>
        /// Used to determine if the document has never been saved or if the actual document extension is required
        /// </summary>
        /// <returns></returns>
        public static bool DocumentHasNeverBeenSaved()
        {
            // An unsaved presentation reports only a name such as "Presentation1", so the
            // directory part comes back empty.
            string path = FullDocumentName();
            return (string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(path)));
        }

         
        /// <summary>
        /// Suppresses PowerPoint dialogs. Pair it with TurnOnAlerts, which sets ppAlertsAll rather
        /// than restoring whatever level was set before.
        /// </summary>
        public static void TurnOffAlerts()
        {
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = PpAlertLevel.ppAlertsNone;
            }
            catch
            { 
                // prevent errors form being thrown for latebinding issues
            }
        }

        public static void TurnOnAlerts()
        {
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = PpAlertLevel.ppAlertsAll;
            }
            catch 
            { 
                // prevent errors form being thrown for latebinding issues
            }
        }

        public static void Save()
        {
            Globals.ThisAddIn.Application.ActivePresentation.Save();
        }

        public static string GetValidExtension()
        {
            // Unsaved presentations have no real extension, so the default is used instead.
            string result = DocumentHasNeverBeenSaved() ? GetDefaultExtension() : DocumentExtension();
            Logging.LogDebug("extension={0}", result);
            return result;
        }

        public static HashSet<string> GetValidExtensions()
        {
            HashSet<string> allExtensions = new HashSet<string>();
            // Because this is a set, an extension that is already allowed is not added twice.
            foreach (string key in Constants.AllowedExtensions.Keys)
            {
                allExtensions.Add(key);
            }
            if (!allExtensions.Contains(GetValidExtension()))
            {
                allExtensions.Add(GetValidExtension());
            }
            return allExtensions;
        }

        public static void SaveAs(string savePath)
        {
            // Uses the default file format; the third argument is the TrueType font embedding
            // setting.
            Globals.ThisAddIn.Application.ActivePresentation.SaveAs(savePath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
        }

        public static string GetFileNameWithExtension(string name)
        {
            // "Deck" becomes "Deck.pptx", and "Deck.txt" becomes "Deck.txt.pptx" unless "txt" is
            // in the supported set.
            if (!IsSupportedDocumentType(name))
            {
                name = string.Format("{0}.{1}", name, GetDefaultExtension());
            }
            return name;
        }

        public static bool IsSupportedDocumentType(string name)
        {
            string extension = GetFileExtension(name).ToLowerInvariant();
            // Only the exact version string "14.0" selects the Ppt2010Extenstions set; every other
            // version uses Ppt2013Extenstions.
            bool is2010 = AppVersion().Equals("14.0");
            HashSet<string> supportedExtensions = is2010 ? Constants.Ppt2010Extenstions : Constants.Ppt2013Extenstions;
            return (supportedExtensions.Contains(extension));
        }

        public static string GetFileExtension(string name)
        {
            // Only the text after the last dot counts: "report.final.PPTX" splits into three parts
            // and returns "pptx", while "notes" has one part and returns an empty string.
            string[] parts = name.Split('.');
            if (parts.Length <= 1)
            {
                return string.Empty;
            }
            return parts[parts.Length - 1].ToLower();
        }

        public static void OpenFile(string fullName)
        {
            // Opens the file editable, not as untitled, and in a window.
            Globals.ThisAddIn.Application.Presentations.Open(fullName, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
        }

        public static bool IsDocumentSaved()
        {
            return (Globals.ThisAddIn.Application.ActivePresentation.Saved == MsoTriState.msoTrue);
        }

        public static void SetDocumentAsUnsaved()
        {
            // Clearing the Saved flag makes PowerPoint treat the presentation as changed.
            // SetDocumentAsSaved does the opposite, so closing does not prompt.
            Globals.ThisAddIn.Application.ActivePresentation.Saved = MsoTriState.msoFalse;
        }

        public static void SetDocumentAsSaved()
        {
            Globals.ThisAddIn.Application.ActivePresentation.Saved = MsoTriState.msoTrue;
        }

        public static void FireEvent(object obj, EventHandler eventHandler)
        {
            // Copying to a local means the null check and the call see the same delegate. Handlers
            // receive null EventArgs and must tolerate it.
            EventHandler d = eventHandler;
            if (d != null)
            {
                d(obj, null);
            }
        }

        public static string AppVersion()
        {
            string returnValue = Globals.ThisAddIn.Application.Version;
            return returnValue;
        }

        public static string AppName()
        {
            string returnValue = "PowerPoint";
            return returnValue;
        }

        public static bool IsADocumentOpen()
        {
            // doesn't have a intrinsic way of knowing if a document id open
            try
            {
                // Reading ActivePresentation throws when nothing is open, and that exception is
                // the signal.
                GetFullDocumentName();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static string GetDefaultExtension()
        {
            // Because extension starts empty, the whitespace check always passes and "pptx" is
            // returned.
            string extension = string.Empty;
            Logging.LogDebug("extension={0}", extension);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = "pptx";
            }
            Logging.LogDebug("returning extension = {0}", extension);
            return extension;
        }

        /// <summary>
        /// Converts a "display friendly" document name into something that has a better chance of being "legal"
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveInvalidCharacters(string text)
        {
            // Each invalid file name character becomes an underscore, then outer whitespace is
            // trimmed: "a:b " gives "a_b". A null text throws.
            char[] invalids = Path.GetInvalidFileNameChars();

            foreach (char c in invalids)
            { 
                text = text.Replace(c, '_');
            }

            return text.Trim();
        }

        /// <summary>
        /// Generates and returns the SHA1 for the file at the indicated path. The path needs to be existing at the this point.
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>SHA1 of the file</returns>
        public static string GetSha1(string path)
        {
            // FileShare.ReadWrite allows hashing a file that another process still has open for
            // writing.
            using (var stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (var sha1 = new System.Security.Cryptography.SHA1Managed())
                {
                    var hash = sha1.ComputeHash(stream);

                    // The 20 hash bytes become 40 uppercase hex characters once the dashes are
                    // removed.
                    return System.BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
        }

        public static bool DoNotAddFooter()
        {
            // Only the presence of the value under this local machine key matters, not its
            // content. A missing key or value means false.
            using (RegistryKey boxKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office"))
            {
                if (boxKey != null && boxKey.GetValue("EmailFooterDisabled") != null)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool OutlookPromptDisabled()
        {
            // Same presence-only check as DoNotAddFooter, using a different value name.
            using (RegistryKey boxKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office"))
            {
                if (boxKey != null && boxKey.GetValue("OutlookPromptDisabled") != null)
                {
                    return true;
                }
            }
            return false;
        }

        public static void InvalidateRibbon(Microsoft.Office.Core.IRibbonUI ribbon)
        {
            if (ribbon != null)
            {
                try
                {
                    // Makes Office re-query every ribbon callback. A null ribbon is ignored, and
                    // failures are logged, not rethrown.
                    ribbon.Invalidate();
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, "exception during invalidating the backstage", Logging.GetModuleAndMethodName());
                }
            }
        }

        public static void SetThreadCulture()
        {
            // PowerPoint reports its UI language as an LCID, which is turned into a CultureInfo
            // for the current thread only.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Globals.ThisAddIn.Application.LanguageSettings[MsoAppLanguageID.msoLanguageIDUI]);
        }

        /// <summary>
        /// Makes sure the ClosingDocumenSemaphore is release where it is intended
        /// </summary>
        public static void ReleaseClosingDocumentSemaphore()
        {
            try
            {
                // Calling this when the semaphore is already at its maximum count is ignored
                // rather than propagated.
                Globals.ThisAddIn.ClosingDocumentSemaphore.Release();
            }
            catch (SemaphoreFullException) { } // previously release would throw an exception, made this adaption to retain compatibility
        }

        public static int Max(params int[] values)
        {
            // Throws InvalidOperationException when called with no values.
            return System.Linq.Enumerable.Max(values);
        }

        public static System.Drawing.Point PointBelow(Control control)
        {
            System.Drawing.Point p = control.Location;
            // A control at (20,30) with height 25 gives (20,65): the same X, 10 pixels below its
            // bottom edge.
            return new System.Drawing.Point(p.X, control.Location.Y + control.Height + 10);
        }

        public static System.Drawing.Point PointRightTo(Control control)
        {
            System.Drawing.Point p = control.Location;
            // A control at (20,30) with width 100 gives (130,30): the same Y, 10 pixels past its
            // right edge.
            return new System.Drawing.Point(p.X + control.Width + 10, control.Location.Y);
        }

        internal static void DeleteFiles(params string[] path)
        {
            foreach (string p in path)
            {
                try
                {
                    // A failure on one path is logged and the loop continues with the next.
                    File.Delete(p);
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, Logging.GetModuleAndMethodName());
                }
            }
        }

        internal static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
            }
        }

        internal static void DeleteFolder(string path)
        {
            try
            {
                // Deletes recursively, including everything inside the folder. Errors are logged
                // instead of thrown.
                Directory.Delete(path, true);
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
            }
        }

        internal static string GetTempFileName()
        {
            // Creates an empty file on disk and returns its path; remove it later with DeleteFile.
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Gets the image list that is intended to mimic the IconManager set
        /// </summary>
        /// <returns>The set of small icons that mirror the default IconManager list</returns>
        public static ImageList GetImageList()
        {
            if (_imageListSmall == null)
            {
                // The keys are lowercase file extensions plus two folder entries, so callers can
                // look up an icon by GetFileExtension output.
                _imageListSmall = new ImageList { ImageSize = new Size(16, 20) };
                _imageListSmall.Images.Add("bmp", GetObject("_16_bmp") as Image);
                _imageListSmall.Images.Add("doc", GetObject("_16_doc") as Image);
                _imageListSmall.Images.Add("docx", GetObject("_16_docx") as Image);
                _imageListSmall.Images.Add("dot", GetObject("_16_dot") as Image);
                _imageListSmall.Images.Add("dotx", GetObject("_16_dotx") as Image);
                _imageListSmall.Images.Add("gif", GetObject("_16_gif") as Image);
                _imageListSmall.Images.Add("htm", GetObject("_16_htm") as Image);
                _imageListSmall.Images.Add("html", GetObject("_16_html") as Image);
                _imageListSmall.Images.Add("jpeg", GetObject("_16_jpeg") as Image);
                _imageListSmall.Images.Add("jpg", GetObject("_16_jpg") as Image);
                _imageListSmall.Images.Add("pdf", GetObject("_16_pdf") as Image);
                _imageListSmall.Images.Add("ps", GetObject("_16_ps") as Image);
                _imageListSmall.Images.Add("ppt", GetObject("_16_ppt") as Image);
                _imageListSmall.Images.Add("pptx", GetObject("_16_pptx") as Image);
                _imageListSmall.Images.Add("rtf", GetObject("_16_rtf") as Image);
                _imageListSmall.Images.Add("tif", GetObject("_16_tif") as Image);
                _imageListSmall.Images.Add("wpd", GetObject("_16_wpd") as Image);
                _imageListSmall.Images.Add("txt", GetObject("_16_txt") as Image);
                _imageListSmall.Images.Add("xls", GetObject("_16_xls") as Image);
                _imageListSmall.Images.Add("xlsx", GetObject("_16_xlsx") as Image);
                _imageListSmall.Images.Add("xlt", GetObject("_16_xlt") as Image);
                _imageListSmall.Images.Add("xltx", GetObject("_16_xltx") as Image);
                _imageListSmall.Images.Add("xml", GetObject("_16_xml") as Image);
                _imageListSmall.Images.Add("xhtml", GetObject("_16_xhtml") as Image);
                // Markdown files reuse the docx icon.
                _imageListSmall.Images.Add("md", GetObject("_16_docx") as Image);
                _imageListSmall.Images.Add("folderPrivate", GetObject("_16_folder_private") as Image);
                _imageListSmall.Images.Add("folderCollab", GetObject("_16_folder_collab") as Image);
            }
            return _imageListSmall;
        }
    }
}
