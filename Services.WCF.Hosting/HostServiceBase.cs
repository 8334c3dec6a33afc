/*
 * Runs a Windows service that loads each enabled entry of the "services" configuration section
 * through Host, and opens a WCF control endpoint whose HostController can start, stop, recycle and
 * list those entries. OnStart hands the work to a new thread, which first builds the subscriber
 * and opens the control ServiceHost, then calls Create for every enabled element. The subscriber
 * receives host messages and is also attached to each control endpoint as a behavior; with the
 * default Monitor, every request and reply is logged. OnStop calls Remove for each name
 * Host.Domains reports, then Close. ServiceConfigurationElement describes one configured entry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;

using Services.WCF;

namespace Services.WCF.Hosting
{
	/// <summary>
	/// The constructor takes DisplayName from this attribute as the service name, while
	/// InitializeHostController formats Name into the control endpoint address.
	/// </summary>
	[HostService("Host")]
	public class HostServiceBase : ServiceBase
	{
		#region Fields

		private System.ComponentModel.IContainer components = null;

		#endregion Fields

		#region Methods

		[System.Diagnostics.DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		#endregion Methods

		#region Constructors

		public HostServiceBase()
			: base()
		{
			// Only the first attribute returned is used.
			object[] att = this.GetType().GetCustomAttributes(typeof(HostServiceAttribute), true);
			HostServiceAttribute srv = (HostServiceAttribute)att[0];
			this.ServiceName = srv.DisplayName;

			// Cached for ThreadMain, the enumeration delegate, InitializeMonitor and
			// InitializeController; Create reads the section again on its own.
			configuration = (ServiceConfigurationHandler)System.Configuration.ConfigurationManager.GetSection("services");

			InitializeComponent();
		}

		#endregion Constructors

		#region Properties

		protected ISubscriber Subscriber
		{
			get { return subscriber; }
		}

		protected ServiceConfigurationHandler Configuration
		{
			get { return configuration; }
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Démarrage du service
		/// </summary>
		/// <param name="args">Arguments passés</param>
		protected override void OnStart(string[] args)
		{
			// OnStart returns once this thread has started, so the control host and the domains
			// come up afterwards; args is passed through but ThreadMain does not read it.
			Thread thread = new Thread(ThreadMain);
			thread.Start(args);
		}

		/// <summary>
		/// Routine principale
		/// </summary>
		/// <param name="args">Arguments</param>
		protected virtual void ThreadMain(object args)
		{
			// Runs before any Create so the subscriber field exists when InitializeController and
			// Close report through it.
			InitializeHostController();
			foreach (ServiceConfigurationElement element in configuration.Services)
			{
				if (element.Enabled)
				{
					this.Create(element.Name);
				}
			}
		}

		protected override void OnStop()
		{
			// Each name is logged before its domain is removed, and the control host is closed
			// only after the loop.
			String[] names = Host.Domains;
			foreach (String name in names)
			{
				LogEntry log = new LogEntry();
				log.EventId = 1;
				log.Priority = -1;
				log.Title = "Service Information";
				log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Stop");
				log.Message = string.Format(@"Shut down protected domain {0}.", name);
				log.Severity = TraceEventType.Information;
				Logger.Write(log);
				this.Remove(name);
			}
			this.Close();
		}

		/// <summary>
		/// Called from ThreadMain and from the controller's OnStart and OnRecycle events. Success
		/// is logged only when Host.IsValidDomain confirms the domain afterwards; any exception is
		/// logged and swallowed, so one failing entry does not stop the loop in ThreadMain.
		/// </summary>
		protected virtual void Create(string name)
		{
			try
			{
				LogEntry log = new LogEntry();
				log.EventId = 1;
				log.Priority = -1;
				log.Title = "Service Information";
				log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Start");
				log.Message = string.Format(@"Starting {0}", Path.GetFileName(name));
				log.Severity = TraceEventType.Information;
				Logger.Write(log);
				ServiceConfigurationHandler cfg = (ServiceConfigurationHandler)System.Configuration.ConfigurationManager.GetSection("services");
				ServiceConfigurationElement service = cfg.Services[name];
				Uri[] address;
				// When a config file path is set, no base address is passed and Host.Start
				// receives an empty array.
				if (String.IsNullOrEmpty(service.ConfigFilePath))
				{
					string ep = (String.IsNullOrEmpty(service.EndPoint)) ? cfg.EndPoint : service.EndPoint;
					address = new Uri[1] { new Uri(String.Format(ep, Dns.GetHostName(), service.Name)) };
				}
				else
				{
					address = new Uri[0];
				}
				// Each domain gets its own new subscriber, separate from the one held in the
				// field.
				ISubscriber subscriber = InitializeMonitor();
				Host.Start(service.Name, subscriber, service.AssemblyQualifiedName, new object[0], service.ConfigFilePath, address);
				if (Host.IsValidDomain(service.Name))
				{
					log = new LogEntry();
					log.EventId = 1;
					log.Priority = -1;
					log.Title = "Service Information";
					log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Start");
					log.Message = string.Format(@"Protected domain {0} properly loaded", service.Name);
					log.Severity = TraceEventType.Information;
					Logger.Write(log);
				}
			}
			catch (Exception e)
			{
				LogEntry log = new LogEntry();
				log.EventId = 1;
				log.Priority = 10;
				log.Title = "Core Exception";
				log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Start");
				log.Message = e.ToString();
				log.Severity = TraceEventType.Error;
				Logger.Write(log);
			}
		}

		/// <summary>
		/// Names that Host does not report as valid domains are ignored without logging; Stop
		/// failures are logged and swallowed.
		/// </summary>
		protected virtual void Remove(string name)
		{
			if (Host.IsValidDomain(name))
			{
				try
				{
					Host.Stop(name);
					LogEntry log = new LogEntry();
					log.EventId = 1;
					log.Priority = 5;
					log.Title = "Core Information";
					log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Stop");
					log.Message = string.Format(@"Unloading {0}", name);
					log.Severity = TraceEventType.Warning;
					Logger.Write(log);
				}
				catch (Exception e)
				{
					LogEntry log = new LogEntry();
					log.EventId = 1;
					log.Priority = 10;
					log.Title = "Core Exception";
					log.Categories.Add("Services.WCF.Hosting.HostServiceBase.Stop");
					log.Message = e.ToString();
					log.Severity = TraceEventType.Error;
					Logger.Write(log);
				}
			}
		}

		/// <summary>
		/// Recycles by removing then creating; when the entry was not loaded, Remove does nothing
		/// and this simply starts it.
		/// </summary>
		protected virtual void Update(string name)
		{
			Remove(name);
			Create(name);
		}

		/// <summary>
		/// Retourne le nom de domaine depuis le chemin du fichier
		/// </summary>
		/// <param name="assemblyFile">Chemin du fichier</param>
		/// <returns>Nom de domaine</returns>
		protected static string GetDomainNameFromFile(string assemblyFile)
		{
			// Drops directory and extension, then keeps text up to the first dot:
			// "C:\svc\Orders.Service.dll" becomes "Orders.Service", then "Orders".
			return Path.GetFileNameWithoutExtension(assemblyFile).Split(new char[] { '.' })[0];
		}

		/// <summary>
		/// Initialise le controleur d'hote
		/// </summary>
		protected virtual void InitializeHostController()
		{
			// Assigned before the try block so that the catch, InitializeController and Close can
			// report through it.
			subscriber = InitializeMonitor();
			try
			{
				HostController hostController = InitializeController();

				// The three events route control requests to Create, Remove and Update;
				// OnEnumServices is assigned, not added, so it replaces any earlier delegate.
				hostController.OnStart += new ResumeHosting(this.Create);
				hostController.OnStop += new StopHosting(this.Remove);
				hostController.OnRecycle += new RecycleHosting(this.Update);
				hostController.OnEnumServices = delegate
				{
					// One entry per configured element, enabled or not, built from the cached
					// section.
					List<HostControllerEntry> collection = new List<HostControllerEntry>();
					foreach (ServiceConfigurationElement entry in this.configuration.Services)
					{
						HostControllerEntry elem = new HostControllerEntry();
						// Enabled only sets the starting value. A domain that is not loaded
						// replaces it with NONE outright. A loaded one adds ACTIVE to it, so
						// a disabled entry that is running reports DISABLED | ACTIVE.
						Status state = Status.NONE;

						if (!entry.Enabled)
						{
							state = Status.DISABLED;
						}
						else
						{
							state = Status.ENABLED;
						}

						if (!Host.IsValidDomain(entry.Name))
						{
							state = Status.NONE;
						}
						else
						{
							state |= Status.ACTIVE;
						}

						elem.Name = entry.Name;
						elem.State = state;
						collection.Add(elem);
					}
					return collection.ToArray();
				};

				// Name, not DisplayName, goes into the address; for this class it is "Host".
				HostServiceAttribute serviceHost = (HostServiceAttribute)this.GetType().GetCustomAttributes(typeof(HostServiceAttribute), true)[0];

				Uri[] address = new Uri[1] { new Uri(String.Format(configuration.EndPoint, Dns.GetHostName(), serviceHost.Name)) };
				// Passing the controller object makes ServiceHost serve that single instance for
				// all calls.
				hservice = new ServiceHost(hostController, address);
				foreach (ServiceEndpoint endpoint in hservice.Description.Endpoints)
				{
					subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format(@"Installing behavior on endpoint {0}", endpoint.Address)));
					// The cast requires the subscriber to implement IEndpointBehavior; a
					// configured type that does not throws here and is reported by the catch
					// below.
					endpoint.Behaviors.Add((IEndpointBehavior)subscriber);
				}
				hservice.Open();
			}
			catch (Exception e)
			{
				subscriber.HostException(AppDomain.CurrentDomain, e);
			}
			finally
			{
				// Registered whether or not opening succeeded, so unloading the AppDomain always
				// runs Close, which tolerates a null hservice.
				AppDomain.CurrentDomain.DomainUnload += delegate(object sender, EventArgs e)
				{
					this.Close();
				};
			}
		}

		/// <summary>
		/// Initialise le moniteur
		/// </summary>
		/// <returns>Moniteur</returns>
		protected virtual ISubscriber InitializeMonitor()
		{
			// An empty Subscriber setting selects Monitor; otherwise the type name is resolved
			// with Type.GetType and built through its parameterless constructor.
			ISubscriber result = null;

			if (String.IsNullOrEmpty(configuration.Subscriber))
			{
				result = new Monitor();
			}
			else
			{
				Type type = Type.GetType(configuration.Subscriber);
				result = (ISubscriber)Activator.CreateInstance(type);
			}
			return result;
		}

		/// <summary>
		/// Initialise le contrôle de l'hôte
		/// </summary>
		/// <returns>Contrôleur d'hôte</returns>
		protected virtual HostController InitializeController()
		{
			// Same selection rule as InitializeMonitor; the log call needs the subscriber field,
			// so this must run after it is assigned.
			Type type = null;
			HostController result = null;

			if (String.IsNullOrEmpty(configuration.HostControler))
			{
				result = new HostController();
				type = result.GetType();
			}
			else
			{
				type = Type.GetType(this.configuration.HostControler);
				result = (HostController)Activator.CreateInstance(type);
			}
			subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format(@"Hosting controller initialized with {0}", type.Name)));
			return result;
		}

		/// <summary>
		/// Ferme le service
		/// </summary>
		protected virtual void Close()
		{
			// Closing is skipped when the host is already Closed or Closing, so a second call from
			// OnStop and DomainUnload does nothing; failures are reported through the subscriber.
			try
			{
				if (hservice != null)
				{
					// remove behavior
					if (hservice.State != CommunicationState.Closed && hservice.State != CommunicationState.Closing)
					{
						foreach (ServiceEndpoint endpoint in hservice.Description.Endpoints)
						{
							subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format("Uninstalling behavior from endpoint {0}", endpoint.Address)));
							// Clear removes every behavior on the endpoint, not only the
							// subscriber added in InitializeHostController.
							endpoint.Behaviors.Clear();
						}
						hservice.Close();
					}
				}
			}
			catch (Exception e)
			{
				subscriber.HostException(AppDomain.CurrentDomain, e);
			}
		}

		#endregion Methods

		#region Fields

		/// <summary>
		/// Null until InitializeHostController creates it; Close checks for that.
		/// </summary>
		private System.ServiceModel.ServiceHost hservice = null;
		/// <summary>
		/// Set by InitializeHostController and used for host logging; domains created by Create get
		/// their own subscribers.
		/// </summary>
		private ISubscriber subscriber = null;
		private ServiceConfigurationHandler configuration = null;

		#endregion Fields

	}

	/// <summary>
	/// One entry of the services collection; each property reads and writes the base property bag
	/// under its configuration attribute name.
	/// </summary>
	public class ServiceConfigurationElement : System.Configuration.ConfigurationElement
	{
		#region Constructors

		public ServiceConfigurationElement()
		{
		}

		/// <summary>
		/// EndPoint is left empty so Create falls back to the section's EndPoint.
		/// </summary>
		public ServiceConfigurationElement(string Name, string AssemblyQualifiedName, bool Enabled)
		{
			this.Name = Name;
			this.Enabled = Enabled;	
			this.EndPoint = string.Empty;	
			this.ConfigFilePath = string.Empty; 
			this.AssemblyQualifiedName = AssemblyQualifiedName;
		}

		public ServiceConfigurationElement(string Name, string AssemblyQualifiedName, string ConfigFilePath, bool Enabled)
		{
			this.Name = Name;
			this.Enabled = Enabled;
			this.EndPoint = string.Empty;
			this.ConfigFilePath = ConfigFilePath;
			this.AssemblyQualifiedName = AssemblyQualifiedName;
		}

		public ServiceConfigurationElement(string Name, string AssemblyQualifiedName, string EndPoint, string ConfigFilePath, bool Enabled)
		{
			this.Name = Name;
			this.Enabled = Enabled;
			this.EndPoint = EndPoint;
			this.ConfigFilePath = ConfigFilePath;
			this.AssemblyQualifiedName = AssemblyQualifiedName;
		}

		#endregion Constructors

		#region Properties

		[ConfigurationPropertyAttribute("enabled",
		  DefaultValue = false,
		  IsRequired = true)]
		public bool Enabled
		{
			get
			{
				return ((bool)(base["enabled"]));
			}
			set
			{
				base["enabled"] = value;
			}
		}

		[ConfigurationPropertyAttribute("name",
		  DefaultValue = "",
		  IsRequired = true)]
		public string Name
        {
            get
            {
                return ((string)(base["name"]));
            }
            set
            {
                base["name"] = value;
            }
        }

		[ConfigurationPropertyAttribute("assemblyqualifiedname",
		  DefaultValue = "",
		  IsRequired = true)]
		public string AssemblyQualifiedName
        {
            get
            {
                return ((string)(base["assemblyqualifiedname"]));
            }
            set
            {
                base["assemblyqualifiedname"] = value;
            }
        }

		[ConfigurationPropertyAttribute("endpoint",
		  IsRequired = false)]
		public string EndPoint
        {
            get
            {
				// A null value reads as an empty string, which Create treats as "use the section's
				// endpoint".
				if (this["endpoint"] != null)
					return ((string)(this["endpoint"]));
				return string.Empty;
            }
            set
            {
                this["endpoint"] = value;
            }
        }

		[ConfigurationPropertyAttribute("filepath",
		  DefaultValue = "",
		  IsRequired = false)]
		public string ConfigFilePath
        {
            get
            {
				// An empty result makes Create build an address from the endpoint pattern instead.
				if (this["filepath"] != null)
					return ((string)(this["filepath"]));
				return string.Empty;
            }
            set
            {
                this["filepath"] = value;
            }
        }

		#endregion Properties
	}

	/// <summary>
	/// Default subscriber: writes host events through the Enterprise Library Logger and, as an
	/// endpoint behavior, adds a message inspector to each endpoint it is applied to.
	/// </summary>
	[Serializable()]
	public class Monitor : ISubscriber, IEndpointBehavior
	{
		#region Methods

		public virtual void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

		public virtual void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

		public virtual void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// WCF calls this when the host opens, once per endpoint carrying the behavior.
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new MessageInspector());
		}

		public virtual void Validate(ServiceEndpoint endpoint) { }

		public virtual void AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			LogEntry log = new LogEntry();
			log.EventId = 1;
			log.Priority = -1;
			log.Title = "Monitor Information";
			log.Categories.Add("Services.WCF.Hosting.Monitor");
			log.Message = string.Format(@"Assembly module `{0}' loaded in requested protected domain.", args.LoadedAssembly.ManifestModule.Name);
			log.Severity = TraceEventType.Information;
			Logger.Write(log);
		}

		public virtual void DomainUnload(object sender, EventArgs args)
		{
			LogEntry log = new LogEntry();
			log.EventId = 1;
			log.Priority = 5;
			log.Title = "Monitor Warning";
			log.Categories.Add("Services.WCF.Hosting.Monitor");
			// The sender must be an AppDomain, as with the AppDomain.DomainUnload event signature.
			log.Message = string.Format(@"The protected domain {0} is unloading.", ((AppDomain)sender).FriendlyName);
			log.Severity = TraceEventType.Warning;
			Logger.Write(log);
		}

		public virtual void HostInformation(object sender, HostEventArgs args)
		{
			LogEntry log = new LogEntry();
			log.EventId = 1;
			log.Priority = -1;
			log.Title = "Host Service Information";
			log.Categories.Add("Services.WCF.Hosting.Monitor.AppDomain");
			log.Message = args.Message;
			log.Severity = TraceEventType.Information;
			Logger.Write(log);
		}

		public virtual void HostException(object sender, Exception ex)
		{
			LogEntry log = new LogEntry();
			log.EventId = 1;
			log.Priority = 10;
			log.Title = "Host Service Core Exception";
			log.Categories.Add("Services.WCF.Hosting.Monitor.Core");
			log.Message = ex.ToString();
			log.Severity = TraceEventType.Error;
			Logger.Write(log);
		}

		#endregion Methods

		/// <summary>
		/// Logs the full text of every incoming request and outgoing reply at Verbose severity.
		/// </summary>
		private class MessageInspector : IDispatchMessageInspector
		{
			#region Methods

			public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
			{
				LogEntry log = new LogEntry();
				log.EventId = 1;
				log.Priority = -1;
				log.Title = "Host Service Request";
				log.Categories.Add("Services.WCF.Hosting.Monitor.AppDomain");
				log.Message = request.ToString();
				log.Severity = TraceEventType.Verbose;
				Logger.Write(log);
				// The null return becomes the correlation state passed to BeforeSendReply, which
				// does not read it.
				return null;
			}

			public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
			{
				LogEntry log = new LogEntry();
				log.EventId = 1;
				log.Priority = -1;
				log.Title = "Host Service Response";
				log.Categories.Add("Services.WCF.Hosting.Monitor.AppDomain");
				log.Message = reply.ToString();
				log.Severity = TraceEventType.Verbose;
				Logger.Write(log);
			}

			#endregion Methods
		}
	}
}
