using System;

namespace Services.WCF.Hosting
{
	/// <summary>
	/// Names a host service: DisplayName becomes its ServiceName and Name fills the {1} of the
	/// control endpoint's address. DisplayName is the name given unless set.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class HostServiceAttribute : Attribute
	{
		private string name;
		private string displayName;

		public HostServiceAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}

		public string DisplayName
		{
			get { return displayName ?? name; }
			set { displayName = value; }
		}
	}
}
