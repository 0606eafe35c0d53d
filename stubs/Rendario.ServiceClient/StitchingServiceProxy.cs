// Stands in for the Rendario client library: a WCF channel to a stitching service at an address.
using System.ServiceModel;
using Rendario.Stitching.ServiceInterfaces;

namespace Rendario.Stitching.ServiceClient
{
    public class StitchingServiceProxy
    {
        public StitchingServiceProxy(string address)
        {
            Outbound = new ChannelFactory<IStitchingService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address)).CreateChannel();
        }

        public IStitchingService Outbound { get; }

        public IClientChannel Channel => (IClientChannel)Outbound;
    }
}
