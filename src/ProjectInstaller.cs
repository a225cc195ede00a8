/*
 * Installer run by the .NET installation tools. It registers the service to run as LocalSystem
 * with automatic start, then starts it as soon as installation finishes.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ZalveRix
{
    /// <summary>
    /// RunInstaller(true) lets InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the new service by its name so it runs without waiting for a reboot.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(serviceInstaller1.ServiceName))
            {
                sc.Start();
            }
        }

        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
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
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "Service to read non MIDI message from Neova";
            serviceInstaller1.DisplayName = "ZalveRix Reader";
            serviceInstaller1.ServiceName = "ZalveRix Reader";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);

            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
