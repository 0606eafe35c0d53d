/*
 * End-to-end xUnit tests that run the dispatcher executable under Mono, in console mode through
 * script or as a service through mono-service, and reach it over unsecured net.tcp at fixed
 * addresses. A test that starts a process keeps it in the dispatcher field, and Dispose kills it
 * if it is still running. Tests that create a service read the address template from the
 * dispatcher's own config. They check that the returned address is that template with a GUID in
 * place of {0}, call the started host, and then kill it with pkill.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Stitching.ServiceClient;
using Rendario.TileAcquisition.ServiceClient;
using Xunit;

namespace Rendario.Applications.Perseus.DispatcherService.Tests
{
    // The ports are fixed by App.config, so these tests share one class and run one at a time.
    public class DispatcherServiceTests : IDisposable
    {
        const string ServiceAddress = "net.tcp://localhost:8741/DispatcherService";
        const string DebugAddress = "net.tcp://localhost:8740/DispatcherServiceDebug";
        /// <summary>
        /// StartConsole runs this path, Setting reads its config, and the mono-service test also
        /// starts it, so the dispatcher build must sit next to the test assembly.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rendario.Applications.Perseus.DispatcherService.exe");

        /// <summary>
        /// Stays null in tests that start no process, which is why Dispose checks it.
        /// </summary>
        Process dispatcher;

        public void Dispose()
        {
            // A process that a test has already stopped is skipped, so Kill is only called on a
            // live process.
            if (dispatcher != null && !dispatcher.HasExited)
            {
                dispatcher.Kill();
            }
        }

        static T Connect<T>(string address) =>
            new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address)).CreateChannel();

        // Only one process can listen on a template's port, so a test stops the host it caused to start.
        static void StopHost(string address) => Process.Start("pkill", "-f " + address).WaitForExit();

        static void AssertMadeFromTemplate(string template, string address)
        {
            string prefix = template.Replace("{0}", "");
            Assert.StartsWith(prefix, address);
            Guid.Parse(address.Substring(prefix.Length));
        }

        /// <summary>
        /// Reads the dispatcher's exe config, not the test's own. A missing key yields null, so
        /// .Value throws.
        /// </summary>
        static string Setting(string key) =>
            ConfigurationManager.OpenExeConfiguration(Exe).AppSettings.Settings[key].Value;

        // Mono's Console.ReadKey waits for a key only on a terminal, so script gives the dispatcher one.
        void StartConsole()
        {
            // script's -c runs the command on a pseudo-terminal, -q drops its banners, -f flushes
            // output as it comes and -e passes on the dispatcher's exit code, which the console
            // test checks.
            dispatcher = Process.Start(new ProcessStartInfo("script", "-qfec \"mono '" + Exe + "' -console\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Blocks until the dispatcher prints its prompt; only then do the tests connect.
            ReadUntil("press any key");
        }

        string ReadUntil(string text)
        {
            string line;
            // Lines before the match are consumed and lost, so each later call sees only newer
            // output.
            while ((line = dispatcher.StandardOutput.ReadLine()) != null)
            {
                if (line.Contains(text))
                {
                    return line;
                }
            }
            // ReadLine returns null once the dispatcher's output has closed.
            throw new Exception("The dispatcher ended before printing: " + text);
        }

        [Fact]
        public void ConsoleModeServesUntilAKeyIsPressed()
        {
            StartConsole();
            IDispatcherServiceDebug debug = Connect<IDispatcherServiceDebug>(DebugAddress);
            debug.SetDebugPyramids(true);
            Assert.True(debug.GetDebugPyramids());

            // Flush is needed because redirected input is buffered; without it the key never
            // arrives.
            dispatcher.StandardInput.Write('q');
            dispatcher.StandardInput.Flush();
            ReadUntil("Service stopped");
            Assert.True(dispatcher.WaitForExit(10000));
            Assert.Equal(0, dispatcher.ExitCode);
        }

        [Fact]
        public void ServiceModeServesUntilTheServiceIsStopped()
        {
            // A fresh lock file per run keeps mono-service from being stopped by a lock left by an
            // earlier run.
            dispatcher = Process.Start("mono-service", "--debug -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") + " \"" + Exe + "\"");
            bool answered = false;
            // Polls every 500 ms, up to 20 times (about 10 s). Any exception counts as not yet
            // listening.
            for (int tries = 0; !answered && tries < 20; tries++)
            {
                Thread.Sleep(500);
                try
                {
                    Connect<IDispatcherServiceDebug>(DebugAddress).GetDebugStitching();
                    answered = true;
                }
                catch (Exception)
                {
                }
            }
            Assert.True(answered);

            // kill sends SIGTERM, which mono-service handles by stopping the service.
            Process.Start("kill", dispatcher.Id.ToString()).WaitForExit();
            Assert.True(dispatcher.WaitForExit(10000));
            Assert.Equal(0, dispatcher.ExitCode);
        }

        [Fact]
        public void InstallerRegistersTheServiceUnderItsConfiguredName()
        {
            // Single throws unless exactly one type in the dispatcher assembly is marked
            // RunInstaller(true).
            Type type = typeof(WindowsServiceInstaller).Assembly.GetTypes().Single(t =>
                t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            ServiceInstaller service = ((Installer)Activator.CreateInstance(type)).Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(Setting("ServiceName"), service.ServiceName);
        }

        [Fact]
        public void StitchingServiceGetsTheDebugSwitchesThatAreOn()
        {
            StartConsole();
            IDispatcherServiceDebug debug = Connect<IDispatcherServiceDebug>(DebugAddress);
            // Stitching and pyramids are left unset, and the expected arguments carry only these
            // two flags, registration first.
            debug.SetDebugRegistration(true);
            debug.SetDebugOptimization(true);

            string address = Connect<IDispatcherService>(ServiceAddress).CreateRendarioService(RendarioService.StitchingService, " -x");
            try
            {
                AssertMadeFromTemplate(Setting("StitchingServiceAddressTemplate"), address);
                new StitchingServiceProxy(address).Outbound.Ping();
                // The host prints its arguments starting with its address. The suffix shows the
                // dispatcher passes the address, then the debug flags, then the caller's
                // arguments.
                Assert.EndsWith(address + " -debugregistration -debugoptimization -x", ReadUntil("Serving"));
            }
            finally
            {
                // Runs even when an assertion fails, so the host does not keep its port for the
                // next test.
                StopHost(address);
            }
        }

        [Fact]
        public void TileAcquisitionServiceAnswersAtTheReturnedAddress()
        {
            StartConsole();

            string template = Setting("TileAcquisitionAddressTemplate");

            // A program that holds the host's port keeps the host from starting, and answers no call.
            TcpListener taken = new TcpListener(IPAddress.Loopback, new Uri(template.Replace("{0}", "")).Port);
            taken.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            taken.Start();
            // Accepts and drops each connection. The loop ends when Stop makes AcceptTcpClient
            // throw.
            Task.Run(() => { while (true) taken.AcceptTcpClient().Close(); });
            try
            {
                // Assert.Throws matches the exact type, so the dispatcher must report the failed
                // start as a plain FaultException.
                Assert.Throws<FaultException>(() => Connect<IDispatcherService>(ServiceAddress).CreateRendarioService(RendarioService.TileAcquisitionService, " -y"));
            }
            finally
            {
                taken.Stop();
            }

            // With the port released, the same request now succeeds.
            string address = Connect<IDispatcherService>(ServiceAddress).CreateRendarioService(RendarioService.TileAcquisitionService, " -y");
            try
            {
                AssertMadeFromTemplate(template, address);
                // Nothing stands between the address and " -y" in the host's arguments.
                Assert.EndsWith(address + " -y", new TileAcquisitionServiceProxy(address).Outbound.GetCurrentActivityDescription());
            }
            finally
            {
                StopHost(address);
            }
        }
    }
}
