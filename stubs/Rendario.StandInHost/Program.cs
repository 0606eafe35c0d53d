// Stands in for the Rendario stitching and tile acquisition service hosts, which can't be had here.
// Serves both stub contracts at the address given as its first argument until it is stopped.
using System;
using System.ServiceModel;
using System.Threading;
using Rendario.Stitching.ServiceInterfaces;
using Rendario.TileAcquisition.ServiceInterfaces;

namespace Rendario.StandInHost
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class StandInService : IStitchingService, ITileAcquisitionService
    {
        readonly string arguments;

        public StandInService(string arguments)
        {
            this.arguments = arguments;
        }

        public void Ping()
        {
        }

        public string GetCurrentActivityDescription() => "Idle, started with: " + arguments;
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string arguments = string.Join(" ", args);
            ServiceHost host = new ServiceHost(new StandInService(arguments));
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            host.AddServiceEndpoint(typeof(IStitchingService), binding, args[0]);
            host.AddServiceEndpoint(typeof(ITileAcquisitionService), binding, args[0]);
            host.Open();
            Console.WriteLine("Serving stitching and tile acquisition at " + args[0] + "; arguments: " + arguments);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
