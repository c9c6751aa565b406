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
        private ServiceProcessInstaller AzureMonitorProcessInstaller1;
        private ServiceInstaller AzureMonitor;

        private IContainer components;


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AzureMonitorProcessInstaller1 = new ServiceProcessInstaller();
            this.AzureMonitor = new ServiceInstaller();
            // 
            // AzureMonitorProcessInstaller1
            // 
            this.AzureMonitorProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.AzureMonitorProcessInstaller1.Password = null;
            this.AzureMonitorProcessInstaller1.Username = null;
            // 
            // AzureMonitor
            // 
            this.AzureMonitor.DisplayName = "Azure Monitor service";
            this.AzureMonitor.ServiceName = "AzureMonitor";
            this.AzureMonitor.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.AzureMonitorProcessInstaller1,
            this.AzureMonitor});

        }
    }
}
