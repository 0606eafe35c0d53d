/*
 * Kinds of service a client can ask the dispatcher to create.
 */
namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    public enum RendarioService
    {
        StitchingService,
        TileAcquisitionService
    }
}
