/*
 * WCF contract of paired setters and getters for four debug switches. In the tests, turning on
 * registration and optimization adds -debugregistration and -debugoptimization to a started
 * stitching service's arguments.
 */
using System.ServiceModel;

namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    [ServiceContract]
    public interface IDispatcherServiceDebug
    {
        [OperationContract]
        void SetDebugRegistration(bool value);

        [OperationContract]
        bool GetDebugRegistration();

        [OperationContract]
        void SetDebugStitching(bool value);

        [OperationContract]
        bool GetDebugStitching();

        [OperationContract]
        void SetDebugOptimization(bool value);

        [OperationContract]
        bool GetDebugOptimization();

        [OperationContract]
        void SetDebugPyramids(bool value);

        [OperationContract]
        bool GetDebugPyramids();
    }
}
