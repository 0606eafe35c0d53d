// Stands in for the Rendario client library: the tile acquisition service contract, with the members this project calls.
using System.ServiceModel;

namespace Rendario.TileAcquisition.ServiceInterfaces
{
    [ServiceContract]
    public interface ITileAcquisitionService
    {
        [OperationContract]
        string GetCurrentActivityDescription();
    }
}
