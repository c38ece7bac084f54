/*
 * Installer picked up by installer tools through RunInstaller(true); it registers the service to
 * start automatically under the LocalSystem account, and its after-install handlers do nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Integrate.SharedSchemas.ServiceManagement;

namespace CallingServices
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void ServiceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.AfterInstall += ServiceProcessInstaller1_AfterInstall;

            serviceInstaller.Description = "Mivabex Calling Services Integration tool";
            serviceInstaller.DisplayName = "Mivabex Integrate :: Calling Services";
            serviceInstaller.ServiceName = "IntegrateCallingService";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.AfterInstall += ServiceInstaller_AfterInstall;

            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller });
        }
    }
}
