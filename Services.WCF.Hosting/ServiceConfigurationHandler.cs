/*
 * Reads the services configuration section: three string attributes, each empty when absent, and a
 * default collection of service elements added under the name service. The collection builds each
 * element through CreateNewElement and keys it by Name, so the string indexer finds an element by
 * that name.
 */
using System.Configuration;

namespace Services.WCF.Hosting
{
	/// <summary>
	/// The services section: the endpoint format ({0} machine name, {1} service name), optional
	/// subscriber and host controller types, and one service element per hosted service.
	/// </summary>
	public class ServiceConfigurationHandler : ConfigurationSection
	{
		[ConfigurationProperty("endpoint", DefaultValue = "")]
		public string EndPoint
		{
			get { return (string)base["endpoint"]; }
		}

		[ConfigurationProperty("subscriber", DefaultValue = "")]
		public string Subscriber
		{
			get { return (string)base["subscriber"]; }
		}

		[ConfigurationProperty("hostcontroler", DefaultValue = "")]
		public string HostControler
		{
			get { return (string)base["hostcontroler"]; }
		}

		[ConfigurationProperty("", IsDefaultCollection = true)]
		public ServiceConfigurationElementCollection Services
		{
			get { return (ServiceConfigurationElementCollection)base[""]; }
		}
	}

	[ConfigurationCollection(typeof(ServiceConfigurationElement), AddItemName = "service")]
	public class ServiceConfigurationElementCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Hides the base indexer; BaseGet returns null for a name with no element, so the cast
		/// then yields null.
		/// </summary>
		public new ServiceConfigurationElement this[string name]
		{
			get { return (ServiceConfigurationElement)BaseGet(name); }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new ServiceConfigurationElement();
		}

		/// <summary>
		/// The key is the element's Name, which is what the name indexer above looks up.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((ServiceConfigurationElement)element).Name;
		}
	}
}
