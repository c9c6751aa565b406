/*
 * Lets the installation tools, which find this class through RunInstaller(true), register the
 * service as "AzureMonitor" with automatic start. The service runs under the LocalSystem account.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace AzureMonitor
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        /// <summary>
        /// Username and Password stay null because LocalSystem needs no credentials.
        /// </summary>
        private ServiceProcessInstaller AzureMonitorProcessInstaller;
        private ServiceInstaller AzureMonitorServiceInstaller;

        private IContainer components;


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AzureMonitorProcessInstaller = new ServiceProcessInstaller();
            this.AzureMonitorServiceInstaller = new ServiceInstaller();
            // 
            // AzureMonitorProcessInstaller
            // 
            this.AzureMonitorProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.AzureMonitorProcessInstaller.Password = null;
            this.AzureMonitorProcessInstaller.Username = null;
            // 
            // AzureMonitorServiceInstaller
            // 
            this.AzureMonitorServiceInstaller.DisplayName = "Azure Monitor service";
            this.AzureMonitorServiceInstaller.ServiceName = "AzureMonitor";
            this.AzureMonitorServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.AzureMonitorProcessInstaller,
            this.AzureMonitorServiceInstaller});

        }
    }
}
