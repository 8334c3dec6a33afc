using System;

namespace Services.WCF.Hosting
{
	/// <summary>
	/// Receives what the host and its protected domains report.
	/// </summary>
	public interface ISubscriber
	{
		void HostInformation(object sender, HostEventArgs args);
		void HostException(object sender, Exception ex);
		void AssemblyLoad(object sender, AssemblyLoadEventArgs args);
		void DomainUnload(object sender, EventArgs args);
	}
}
