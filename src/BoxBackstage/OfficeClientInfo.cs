/*
 * Builds the client settings used for API calls: it passes the credentials to the base class,
 * installs an AutoProxy and composes a user-agent from the add-in assembly version, the host
 * application's name and version, the OS version and the processor architecture, then logs that
 * user-agent at debug level.
 */
using System;
using System.Reflection;
using Box.Backstage.Net;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;

namespace Box.Backstage
{
    internal class OfficeClientInfo : V2ClientInfo
    {
        private static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public OfficeClientInfo(string clientId, string clientSecret)
            : base(clientId, clientSecret)
        {
            var applicationVersionString = PowerPoint.AddIn.Globals.ThisAddIn.Application.Version;
            var applicationName = "PowerPoint";

            Proxy = new AutoProxy();

            // The processor architecture is read from the machine-level environment, not the
            // process's own environment block.
            UserAgent = string.Format("Filebin for Office/{0} ({1} {2});Windows/{3};{4}", AssemblyVersion,
                applicationName, applicationVersionString, Environment.OSVersion.Version,
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine));


            Logging.LogDebug("UserAgent: {0}", UserAgent);
        }
    }
}
