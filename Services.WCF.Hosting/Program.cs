/*
 * Entry point: hands one HostServiceBase to ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;

namespace Services.WCF.Hosting
{
	static class Program
	{
		static void Main()
		{
			ServiceBase.Run(new HostServiceBase());
		}
	}
}
