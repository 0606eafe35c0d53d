/*
 * WCF contract through which a client asks the dispatcher to start a RendarioService and gets back
 * its address.
 */
using System.ServiceModel;

namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    [ServiceContract]
    public interface IDispatcherService
    {
        [OperationContract]
        string CreateRendarioService(RendarioService service, string cmdArguments);
    }
}
