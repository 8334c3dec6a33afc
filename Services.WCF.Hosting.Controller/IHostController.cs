/*
 * WCF contract for controlling hosted services by name and listing them remotely.
 */
using System.ServiceModel;
namespace Services.WCF.Hosting
{
    [ServiceContract]
    public interface IHostController
    {
        [OperationContract]
        void Start(string Name);
        [OperationContract]
        void Stop(string Name);
        [OperationContract]
        void ReStart(string Name);
        /// <summary>
        /// Each entry pairs a service name with its Status flags.
        /// </summary>
        [OperationContract]
        HostControllerEntry[] EnumerateServices();

    }
}
