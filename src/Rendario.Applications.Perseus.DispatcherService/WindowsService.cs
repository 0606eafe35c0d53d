/*
 * Runs a Windows service that hosts a WCF dispatcher. On request, the dispatcher launches a
 * separate host process for a stitching or tile acquisition service at a fresh address, and
 * returns that address once the new process answers a call. Main parses switches to uninstall,
 * install, run in a console, or hand the process to the service controller. OnStart and OnStop own
 * the single ServiceHost. Debug flags set through the service are kept in static fields and turned
 * into command-line switches for each stitching process launched afterwards.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.IO.Pipes;
using System.ServiceModel;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO.Compression;
using System.Threading;
using System.Runtime.InteropServices;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Stitching.ServiceClient;
using Rendario.TileAcquisition.ServiceClient;
using Rendario.TileAcquisition.ServiceInterfaces;

namespace Rendario.Applications.Perseus.DispatcherService
{
    class WindowsService : ServiceBase
    {
        public ServiceHost serviceHost = null;

        static int Main(string[] args)
        {
            // Switches may be combined; unknown ones are reported on standard error and otherwise
            // ignored, so they do not stop the run.
            bool install = false, uninstall = false, console = false;

            bool serviceMode = false;

            try
            {
                foreach (string arg in args)
                {
                    switch (arg)
                    {
                        case "-i":
                        case "-install":
                            install = true;
                            break;
                        case "-u":
                        case "-uninstall":
                            uninstall = true;
                            break;
                        case "-c":
                        case "-console":
                            console = true;
                            break;
                        default:
                            Console.Error.WriteLine(
                                "Argument not expected: " + arg);
                            break;                        
                    }
                }

                // Uninstall runs before install, so passing both switches reinstalls the service;
                // the full argument list, switches included, is also handed to the installer.
                if (uninstall)
                {
                    Install(true, args);
                }
                if (install)
                {
                    Install(false, args);
                }
                // Console mode calls the same OnStart and OnStop the service controller would, and
                // may follow an install in the same run.
                if (console)
                {
                    Console.WriteLine("Starting...");
                    WindowsService svc = new WindowsService();
                    svc.OnStart(args);
                    Console.WriteLine("Service running; press any key to stop");
                    Console.ReadKey(true);
                    svc.OnStop();
                    Console.WriteLine("Service stopped");
                }
                else
                {
                    // With neither install nor uninstall, and no console switch, the process is
                    // handed to the service controller.
                    if (!(install || uninstall))
                    {
                        // ServiceBase.Run does not return until the service exits, so the
                        // serviceMode flag is set around the call.
                        serviceMode = true;
                        ServiceBase[] servicesToRun = new ServiceBase[] { new WindowsService() };
                        ServiceBase.Run(servicesToRun);
                        serviceMode = false;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (serviceMode)
                {
                    // If we are running in service mode, then rethrowing the exception
                    // will force the service controller to receive the exception.  This is 
                    // 1) a more graceful way to die, and 2) the only way to really report that we died.
                    throw;
                }
                else
                {
                    // Outside service mode, a failure becomes a message on standard error and exit
                    // code -1 instead of an unhandled exception.
                    Console.Error.WriteLine(ex.Message);
                    return -1;
                }
            }
        }
        /// <summary>
        /// Runs the assembly's installers, which include WindowsServiceInstaller through its
        /// RunInstaller attribute; the state dictionary carries data between the install, commit
        /// and rollback steps.
        /// </summary>
        private static void Install(bool undo, string[] args)
        {
            Console.WriteLine(undo ? "uninstalling" : "installing");
            using (AssemblyInstaller inst = new AssemblyInstaller(
                typeof(WindowsService).Assembly, args))
            {
                IDictionary state = new Hashtable();
                inst.UseNewContext = true;
                try
                {
                    if (undo)
                        inst.Uninstall(state);
                    else
                    {
                        inst.Install(state);
                        // Commit runs only after Install returned without throwing.
                        inst.Commit(state);
                    }
                }
                catch
                {
                    // Any failure triggers a rollback; an error from the rollback itself is
                    // discarded, so the original exception is the one rethrown.
                    try
                    {
                        inst.Rollback(state);
                    }
                    catch { }
                    throw;
                }
            }
        }
        public WindowsService()
        {
        }

        protected override void OnStart(string[] args)
        {
            // Closing any earlier host first keeps at most one ServiceHost open if OnStart runs
            // twice without OnStop.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            // No base addresses are passed here, so the endpoints for DispatcherService must come
            // from configuration.
            serviceHost = new ServiceHost(typeof(DispatcherService));
            serviceHost.Open();
        }

        protected override void OnStop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }

    class DispatcherService: IDispatcherServiceDebug, IDispatcherService
    {
        /// <summary>
        /// Static rather than per instance, so a value set through one service instance is seen by
        /// every instance in the process and by each stitching host started later; changing a flag
        /// does not affect hosts already running.
        /// </summary>
        static bool debugRegistration = false;
        static bool debugStitching = false;
        static bool debugOptimization = false;
        static bool debugPyramids = false;

        /// <summary>
        /// Starts the requested host process and returns the address a client should connect to;
        /// any other enum value throws.
        /// </summary>
        string IDispatcherService.CreateRendarioService(RendarioService service, string cmdArguments)
        {
            switch(service)
            {
                case RendarioService.StitchingService:
                    return CreateStitchingService(cmdArguments);
                case RendarioService.TileAcquisitionService:
                    return CreateTileAcquisitionService(cmdArguments);
                default:
                    throw new Exception("Unsupported service.");
            }
        }

        public void SetDebugRegistration(bool value)
        {
            debugRegistration = value;
        }

        public bool GetDebugRegistration()
        {
            return debugRegistration;
        }

        public void SetDebugStitching(bool value)
        {
            debugStitching = value;
        }

        public bool GetDebugStitching()
        {
            return debugStitching;
        }

        public void SetDebugOptimization(bool value)
        {
            debugOptimization = value;
        }

        public bool GetDebugOptimization()
        {
            return debugOptimization;
        }

        public void SetDebugPyramids(bool value)
        {
            debugPyramids = value;
        }

        public bool GetDebugPyramids()
        {
            return debugPyramids;
        }

        /// <summary>
        /// Launches the stitching host executable named in configuration, resolved against this
        /// assembly's folder, and blocks until it answers Ping, then returns its address.
        /// </summary>
        private string CreateStitchingService(string cmdArguments)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string stitchingServiceHost = Path.Combine(assemblyFolder, ConfigurationManager.AppSettings["StitchingServiceHost"]);
            // The template's {0} receives a new GUID, so each launched process listens on its own
            // address.
            string stitchingServiceAddress = String.Format(ConfigurationManager.AppSettings["StitchingServiceAddressTemplate"], Guid.NewGuid());

            // The address is the first argument, followed by one switch per enabled debug flag;
            // cmdArguments is appended with no separator, so it must bring its own leading space.
            // E.g. with only debugStitching set and cmdArguments " -x", the line becomes the
            // address, then " -debugstitching", then " -x".
            string arguments = stitchingServiceAddress;
            if (debugRegistration)
            {
                arguments += " -debugregistration";
            }
            if (debugStitching)
            {
                arguments += " -debugstitching";
            }
            if (debugOptimization)
            {
                arguments += " -debugoptimization";
            }
            if (debugPyramids)
            {
                arguments += " -debugpyramids";
            }
            arguments += cmdArguments;

            Process.Start(stitchingServiceHost, arguments);
            // The fixed 3 second pause gives the new process time to open its endpoint before the
            // first probe.
            Thread.Sleep(3000);

            // wait till service has started
            int retries = 10;
            bool done = false;

            // Up to 10 probes are made, 2 seconds apart: each failure decrements retries, and the
            // tenth failure rethrows the last error to the caller, so the wait is at most about 3
            // + 9 × 2 = 21 seconds plus call timeouts.
            do
            {
                StitchingServiceProxy proxy = new StitchingServiceProxy(stitchingServiceAddress);

                try
                {
                    // call a method on the StitchingService
                    // just to make sure that it has started
                    proxy.Outbound.Ping();
                    done = true;
                    // The probe channel serves only to check startup, so it is closed at once; on
                    // failure it is aborted instead of closed.
                    proxy.Channel.Close();
                }
                catch
                {
                    proxy.Channel.Abort();
                    retries--;
                    if (retries <= 0)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(2000);
                    }
                }
            }
            while (!done && (retries > 0));

            return stitchingServiceAddress;
        }

        /// <summary>
        /// Same launch-and-probe pattern as for stitching, but no debug switches are added, and the
        /// process starts hidden through the shell with this assembly's folder as its working
        /// directory.
        /// </summary>
        private string CreateTileAcquisitionService(string cmdArguments)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string tileAcquisitionServiceHost = Path.Combine(assemblyFolder, ConfigurationManager.AppSettings["TileAcquisitionServiceHost"]);
            string tileAcquisitionAddress = String.Format(ConfigurationManager.AppSettings["TileAcquisitionAddressTemplate"], Guid.NewGuid());

            string arguments = tileAcquisitionAddress;
            arguments += cmdArguments;

            ProcessStartInfo psi = new ProcessStartInfo(tileAcquisitionServiceHost, arguments)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            };

            psi.WorkingDirectory = assemblyFolder;

            Process.Start(psi);

            Thread.Sleep(3000);

            // wait till service has started
            int retry = 0;
            bool done = false;

            do
            {
                TileAcquisitionServiceProxy proxy = new TileAcquisitionServiceProxy(tileAcquisitionAddress);

                try
                {
                    // retry counts attempts before the call, so the failed probe that makes retry
                    // reach 10 rethrows; as above, the wait is at most about 21 seconds plus call
                    // timeouts.
                    retry++;
                    // Any successful call shows the host is up; the returned description is not
                    // used.
                    proxy.Outbound.GetCurrentActivityDescription();
                    done = true;
                    ((ClientBase<ITileAcquisitionService>)proxy.Outbound).Close();
                }
                catch
                {
                    ((ClientBase<ITileAcquisitionService>)proxy.Outbound).Abort();
                    if (retry >= 10)
                    {
                        throw;
                    }

                    Thread.Sleep(2000);
                }
            }
            while (!done && (retry < 10));

            return tileAcquisitionAddress;
        }
    }
}
