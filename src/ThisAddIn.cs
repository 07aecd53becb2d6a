/*
 * Sets up the add-in at start-up. It registers the data store, the Box provider, the services and
 * the view managers in ServiceLocator, fetches the user when a session exists, deletes stale files
 * and routes PowerPoint's presentation events to FileViewManager.OnDocumentChanged. The private
 * manager properties look the instance up on every access, so they work only after those
 * registrations. Before a presentation closes, FileLockUnlockManager is asked to handle it. If it
 * takes the close, the handler waits, pumping messages, until ClosingDocumentSemaphore is
 * released, then may cancel the close.
 */
using System;
using System.Threading;
using Box.Backstage;
using Box.Backstage.Managers;
using Box.Backstage.Ribbon;
using Box.Backstage.Services;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using PowerPointInterop = Microsoft.Office.Interop.PowerPoint;

namespace Box.PowerPoint.AddIn
{
    /// <summary>
    /// The add-in: creates the services and managers and follows PowerPoint's presentations
    /// </summary>
    public partial class ThisAddIn
    {
        #region Properties

        /// <summary>
        /// Held while a closing document is being unlocked
        /// </summary>
        public Semaphore ClosingDocumentSemaphore { get; private set; }

        private static FileViewManager FileViewManager { get { return ServiceLocator.Instance.GetService<FileViewManager>(); } }

        private static FileLockUnlockManager FileLockUnlockManager { get { return ServiceLocator.Instance.GetService<FileLockUnlockManager>(); } }

        private static LoginViewManager LoginViewManager { get { return ServiceLocator.Instance.GetService<LoginViewManager>(); } }

        #endregion

        #region Start-up

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            try
            {
                // Initial count 0 and maximum 1: WaitOne blocks until one Release, and a second
                // Release before a wait throws SemaphoreFullException.
                ClosingDocumentSemaphore = new Semaphore(0, 1);

                var dataStoreService = new DataStoreService();
                var locator = ServiceLocator.Instance;
                // Each later instance is constructed after the earlier ones are registered, so a
                // constructor that looks up an earlier service finds it.
                locator.RegisterInstance<IDataStoreService>(dataStoreService);
                locator.RegisterInstance<IFileSharingProvider>(new BoxV2(new OfficeClientInfo(Constants.ClientId, Constants.ClientSecret)));
                locator.RegisterInstance(new BoxClientService());
                locator.RegisterInstance<IAuthenticationService>(new AuthenticationService());
                locator.RegisterInstance(new LoginViewManager());
                locator.RegisterInstance(new FileViewManager());
                locator.RegisterInstance(new FilePickerViewManager());
                locator.RegisterInstance(new ShareViewManager());
                locator.RegisterInstance(new RecentsViewManager());
                locator.RegisterInstance(new EventsManager());
                locator.RegisterInstance(new FileLockUnlockManager());
                new UpgradeManager();

                // Reads LoginViewManager from the locator, so this has to come after the
                // registrations above.
                if (LoginViewManager.UserIsAuthenticated())
                {
                    LoginViewManager.FetchUser();
                }

                dataStoreService.DeleteStaleFiles();

                // The lambdas discard the presentation and window arguments; OnDocumentChanged
                // takes none.
                Application.PresentationOpen += pres => FileViewManager.OnDocumentChanged();
                Application.AfterNewPresentation += pres => FileViewManager.OnDocumentChanged();
                Application.WindowActivate += (pres, window) => FileViewManager.OnDocumentChanged();
                Application.PresentationClose += pres => FileViewManager.OnDocumentChanged();
                Application.PresentationBeforeClose += Application_PresentationBeforeClose;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                // throw; keeps the original stack trace and lets the start-up failure reach the
                // host after it is logged.
                throw;
            }
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Unlocks a Box file that was locked automatically, and keeps it open when the user cancels that
        /// </summary>
        private void Application_PresentationBeforeClose(PowerPointInterop.Presentation pres, ref bool cancel)
        {
            ClosingDocumentSemaphore?.Dispose();
            // A new semaphore at count 0 for each close, so a Release meant for an earlier close
            // cannot end this wait.
            ClosingDocumentSemaphore = new Semaphore(0, 1);
            if (FileLockUnlockManager.OnDocumentBeingClosed())
            {
                // the unlock's messages are shown on this thread meanwhile
                while (!ClosingDocumentSemaphore.WaitOne(50))
                {
                    // Each 50 ms timeout pumps the message queue; a blocking WaitOne would stall
                    // the UI thread, and anything the unlock needs from that thread could not run
                    // to release the semaphore.
                    System.Windows.Forms.Application.DoEvents();
                }
                // cancel is passed by ref; setting it to true keeps the presentation open.
                cancel = FileLockUnlockManager.UserCancelledClose;
            }
        }

        /// <summary>
        /// Hands PowerPoint the ribbon
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            var ribbon = new BoxRibbon();
            ribbon.Initialize();
            return ribbon;
        }

        #endregion

        #region VSTO generated code

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
