/*
 * Defines how the dispatcher is registered with the service controller when WindowsService.Install
 * runs the assembly's installers.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Configuration;

namespace Rendario.Applications.Perseus.DispatcherService
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller: Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;

        public WindowsServiceInstaller()
        {
            this.process = new ServiceProcessInstaller();
            // Runs under LocalSystem and starts automatically.
            this.process.Account = ServiceAccount.LocalSystem;
            this.service = new ServiceInstaller();

            // The name comes from app.config; without it the constructor throws, so the install
            // fails before anything is registered.
            string serviceName = ConfigurationManager.AppSettings["ServiceName"];
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new InvalidOperationException("Cannot install service with no service name.  Please check the app.config entry for \"ServiceName\".");
            }
            this.service.ServiceName = serviceName;
            this.service.StartType = ServiceStartMode.Automatic;
            // The service controller starts Net.Tcp Port Sharing before this service.
            this.service.ServicesDependedOn = new string[] { "NetTcpPortSharing" };
            Installers.Add(process);
            Installers.Add(service);
        }

    }
}
