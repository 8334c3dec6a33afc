/*
 * Exposes start, stop, restart and list operations as a WCF service by forwarding each call to a
 * delegate field that the hosting code assigns. The behavior uses one instance for all calls with
 * single concurrency, so calls run one at a time against the same handlers. An operation whose
 * handler is still null throws NotImplementedException, so handlers must be set before the service
 * takes calls.
 */
using System;
using System.ServiceModel;
namespace Services.WCF.Hosting
{
    [Serializable]
    [ServiceBehavior(AutomaticSessionShutdown = true, ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = false, UseSynchronizationContext = true, ValidateMustUnderstand = true)]
    public class HostController : System.MarshalByRefObject, IHostController
    {

        /// <summary>
        /// These handlers are public fields, so a null one leaves that operation unsupported.
        /// </summary>
        public Services.WCF.Hosting.StopHosting OnStop;
        public Services.WCF.Hosting.ResumeHosting OnStart;
        public Services.WCF.Hosting.RecycleHosting OnRecycle;
        public Services.WCF.Hosting.EnumServices OnEnumServices;

        public virtual void Start(string Name)
        {
            if(OnStart!=null)
            OnStart(Name);
            else
                throw new NotImplementedException();
        }

        public virtual void Stop(string Name)
        {
            if (OnStop != null)
            OnStop(Name);
            else
                throw new NotImplementedException();
        }

        public virtual void ReStart(string Name)
        {
			if (OnRecycle != null)
            OnRecycle(Name);
			else
				throw new NotImplementedException();
        }

        public virtual Services.WCF.Hosting.HostControllerEntry[] EnumerateServices()
        {
            if (OnEnumServices != null)
            return OnEnumServices();
            else
                throw new NotImplementedException();
        }

    }

}
