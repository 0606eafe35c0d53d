// Stands in for the Rendario client library: a WCF client of a tile acquisition service at an address.
using System.ServiceModel;
using Rendario.TileAcquisition.ServiceInterfaces;

namespace Rendario.TileAcquisition.ServiceClient
{
    public class TileAcquisitionServiceProxy
    {
        public TileAcquisitionServiceProxy(string address)
        {
            Outbound = new Client(address);
        }

        public ITileAcquisitionService Outbound { get; }

        class Client : ClientBase<ITileAcquisitionService>, ITileAcquisitionService
        {
            public Client(string address)
                : base(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address))
            {
            }

            public string GetCurrentActivityDescription() => Channel.GetCurrentActivityDescription();
        }
    }
}
