/*
 * Carries one read-only text message with a host event, set once at construction.
 */
using System;

namespace Services.WCF.Hosting
{
	public class HostEventArgs : EventArgs
	{
		private string message;

		public HostEventArgs(string message)
		{
			this.message = message;
		}

		public string Message
		{
			get { return message; }
		}
	}
}
