// Stands in for the Rendario client library: the stitching service contract, with the members this project calls.
using System.ServiceModel;

namespace Rendario.Stitching.ServiceInterfaces
{
    [ServiceContract]
    public interface IStitchingService
    {
        [OperationContract]
        void Ping();
    }
}
