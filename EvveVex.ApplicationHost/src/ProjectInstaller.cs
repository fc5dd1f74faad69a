/*
 * Installs and uninstalls the host as a Windows service running as LocalSystem with delayed
 * automatic start. Install reads the servicename, asc and dependencies installer parameters to
 * give the service a prefixed, length-capped name, a display name, extra switches on the
 * executable path and a dependency list. It then registers the service through the base installer
 * and afterwards sets failure-restart options with the Windows sc command. Uninstall rebuilds the
 * same name from servicename so the base installer removes the matching service.
 */
using System;
using System.Linq;

namespace EvveVex.ApplicationHost
{
    /// <summary>
    /// Defines the setup project that installs the service.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Prepended to the servicename parameter; for example servicename "Prod" gives the service
        /// name "IPDC$Prod".
        /// </summary>
        internal const string ServiceNamePrefix = "IPDC$";

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        /// <summary>
        /// Creates a new <see cref="ProjectInstaller"/>.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <inheritdoc />
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The path is quoted and given /service before any name switch is appended, giving
            // e.g. "<path>" /service /name:"Prod".
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" /service";

            var serviceName = Context.Parameters["servicename"];
            // Convert.ToBoolean treats a missing (null) parameter as false but throws
            // FormatException for text other than true or false, which aborts the install.
            var isAppStoreConnect = Convert.ToBoolean(Context.Parameters["asc"]);
            // Without a servicename the designer defaults are kept and no /name switch is added.
            if (!String.IsNullOrWhiteSpace(serviceName))
            {
                serviceInstaller.ServiceName = ServiceNamePrefix + serviceName;
                // Names over 256 characters are truncated to their first 256.
                if (serviceInstaller.ServiceName.Length > 256)
                {
                    serviceInstaller.ServiceName = serviceInstaller.ServiceName.Substring(0, 256);
                }
                serviceInstaller.DisplayName = "Fabrikam EvveVex (" + serviceName + ")";
                // With asc set, /AppStore follows the name switch.
                Context.Parameters["assemblypath"] = isAppStoreConnect
                    ? Context.Parameters["assemblypath"] + " /name:\"" + serviceName + "\" /AppStore"
                    : Context.Parameters["assemblypath"] + " /name:\"" + serviceName + "\"";
            }
            var dependsOnServicesArg = Context.Parameters["dependencies"];
            if (!String.IsNullOrWhiteSpace(dependsOnServicesArg))
            {
                // Blank entries are dropped before trimming, so "a, ,b" yields ["a","b"]; the
                // result replaces the dependency list.
                var dependsOnServices = dependsOnServicesArg
                    .Split(',')
                    .Where(x => !String.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .ToArray();
                serviceInstaller.ServicesDependedOn = dependsOnServices;
            }

            base.Install(stateSaver);

            // Runs only after base.Install has created the service, because sc configures an
            // existing service by name.
            SetServiceRecoveryOptions(serviceInstaller.ServiceName);
        }

        /// <inheritdoc />
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            var serviceName = Context.Parameters["servicename"];
            if (!String.IsNullOrWhiteSpace(serviceName))
            {
                // This must build the same name as Install, or base.Uninstall would target the
                // default "IPEvveVexHostService" instead.
                serviceInstaller.ServiceName = ServiceNamePrefix + serviceName;
                if (serviceInstaller.ServiceName.Length > 256)
                {
                    serviceInstaller.ServiceName = serviceInstaller.ServiceName.Substring(0, 256);
                }
                serviceInstaller.DisplayName = "Fabrikam EvveVex (" + serviceName + ")";
            }
            // The service name, possibly rebuilt above, tells the base installer which service to
            // remove.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Sets the recovery options for the specified service.
        /// </summary>
        /// <param name="serviceName"></param>
        internal static void SetServiceRecoveryOptions(string serviceName)
        {
            // Blank names and names containing a double quote are skipped silently, because the
            // name is wrapped in quotes on the sc command line.
            if (String.IsNullOrWhiteSpace(serviceName) || serviceName.IndexOf('"') >= 0)
            {
                return;
            }

            Console.WriteLine("Configuring service recovery settings.");
            int exitCode;
            using (var process = new System.Diagnostics.Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // tell Windows that the service should restart if it fails, with a delay of 30 seconds ;
                // set the reset period to zero so that the failure count is reset immediately
                startInfo.Arguments = "failure \"" +
                                      serviceName + "\" " +
                                      "reset= 0 " +
                                      "actions= restart/30000";

                process.Start();
                // Waits with no timeout; the exit code is read inside the using block, before the
                // process object is disposed.
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            // A non-zero exit leaves the service installed; only a console warning is shown and no
            // exception propagates.
            if (exitCode != 0)
            {
                // just display a warning...  this step is not essential
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"WARNING: Unable to configure recovery options for service {serviceName} (Windows error code {exitCode}).");
                Console.ResetColor();
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            // 
            // serviceInstaller
            // 
            this.serviceInstaller.DelayedAutoStart = true;
            this.serviceInstaller.Description = "Runs hosted EvveVex applications";
            this.serviceInstaller.DisplayName = "Fabrikam EvveVex Service";
            this.serviceInstaller.ServiceName = "IPEvveVexHostService";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

        #endregion
    }
}
