/*
 * Fetches the latest version info from the Box client service on a thread-pool thread, once at
 * construction and again after each login. The result is written as JSON to upgrade.json in a
 * Box\Box for Office folder under the common application data folder. Nothing is fetched while the
 * user is not authenticated.
 */
using System;
using System.IO;
using System.Threading;
using Box.Backstage.Services;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using Newtonsoft.Json;

namespace Box.Backstage.Managers
{
    internal class UpgradeManager
    {
        public UpgradeManager()
        {
            UpgradeIfNeeded();

            // Each later login repeats the fetch for as long as this handler stays attached.
            LoginViewManager.UserLoggedIn += (s, e) => UpgradeIfNeeded();
        }

        private static void UpgradeIfNeeded()
        {
            if (LoginViewManager.UserIsAuthenticated())
            {
                // Runs off the calling thread; any failure in the request, serialization or file
                // writing is logged and swallowed.
                ThreadPool.QueueUserWorkItem(state =>
                                    {
                                        try
                                        {
                                            var response = ClientService.GetLatestVersion();

                                            var upgrade = response.ResponseObject;
                                            var upgradeJson = JsonConvert.SerializeObject(upgrade);

                                            Logging.LogInfo("Got upgrade info. Write it in a file");

                                            var dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Box\\Box for Office");
                                            var dirInfo = new DirectoryInfo(dirPath);
                                            // Creates the folder on first use so the write below
                                            // does not fail on a missing directory.
                                            if (!dirInfo.Exists)
                                                dirInfo.Create();
                                            
                                            var upgradeFilePath = Path.Combine(dirPath, "upgrade.json");

                                            // Overwrites the previous file on each run.
                                            File.WriteAllText(upgradeFilePath, upgradeJson);
                                        }
                                        catch (Exception e)
                                        {
                                            Logging.LogException(e, Logging.GetModuleAndMethodName());
                                        }
                                    });
            }
        }


        /// <summary>
        /// Both services are resolved from the service locator on every access.
        /// </summary>
        private static LoginViewManager LoginViewManager { get { return ServiceLocator.Instance.GetService<LoginViewManager>(); } }

        private static BoxClientService ClientService { get { return ServiceLocator.Instance.GetService<BoxClientService>(); } }
    }
}
