/*
 * Hosts a WCF service in its own application domain under a chosen name. Start builds a
 * shadow-copying domain, optionally with a configuration file, and creates a Host inside it;
 * because Host is a MarshalByRefObject, Start talks to it through a proxy. That instance opens a
 * ServiceHost for the requested type. The domain is recorded in the static table only if its host
 * opened; otherwise it is unloaded. Stop unloads a named domain, which fires the handler StartHost
 * registered and closes the ServiceHost inside it. The subscriber receives progress messages and
 * exceptions, and is also added as a behavior on each endpoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using Services.WCF;

namespace Services.WCF.Hosting {
    public class Host : MarshalByRefObject {
        /// <summary>
        /// Statics are per application domain, so only the creating domain's copy of this table is
        /// ever filled. It maps a domain name to that domain and its Host proxy.
        /// </summary>
        private static Dictionary<string, HostValue> children = new Dictionary<string, HostValue>();

        /// <summary>
        /// Keeps the domain beside its proxy so that Stop can unload it by name.
        /// </summary>
        private class HostValue {
            private Host value;
            private AppDomain domain;

            public HostValue(AppDomain domain, Host value) {
                this.value = value;
                this.domain = domain;
            }

            public Host Value {
                get { return value; }
            }

            public AppDomain Domain {
                get { return domain; }
            }
        }

        /// <summary>
        /// Copies the keys while holding the lock, so callers get a snapshot they can use while
        /// domains are added or removed.
        /// </summary>
        public static string[] Domains {
            get {
                string[] domains;

                lock (Host.children) {
                    domains = new string[Host.children.Keys.Count];
                    Host.children.Keys.CopyTo(domains, 0);
                }
                return domains;
            }
        }

        public static bool IsValidDomain(string domainName) {
            return children.ContainsKey(domainName);
        }

        /// <summary>
        /// Failures are reported to the subscriber rather than thrown, and a failed start leaves no
        /// table entry. An existing name is stopped first, so reusing a name replaces that domain,
        /// since Dictionary.Add would throw on a duplicate key.
        /// </summary>
        public static void Start(string domainName, ISubscriber subscriber, string assemblyQualifiedName, object[] arguments, string configFile, params Uri[] baseAddresses) {
            AppDomain domain = null;
            try {
                if (IsValidDomain(domainName)) {
                    Stop(domainName);
                }

                subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format("Creating Domain {0}...", domainName)));

                AppDomainSetup domainSetup = new AppDomainSetup();
                domainSetup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                // The property takes a string; "true" makes the domain load copies of its
                // assemblies.
                domainSetup.ShadowCopyFiles = "true";
                if (string.IsNullOrEmpty(configFile)) {
                    subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs("No config file specified"));
                }
                else {
                    // A relative name resolves under the base directory: "sub\\a.config" with base
                    // "C:\\app\\" gives "C:\\app\\sub\\a.config". An absolute configFile is
                    // returned unchanged.
                    string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);

                    if (File.Exists(fileName)) {
                        // The full path is kept, so a file in a subdirectory of the base is found.
                        domainSetup.ConfigurationFile = fileName;
                        subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format("Using configuration file '{0}'...", fileName)));
                    }
                    else {
                        // No domain exists yet, so the catch below only reports this.
                        throw new FileNotFoundException(fileName);
                    }
                }

                domain = AppDomain.CreateDomain(domainName, null, domainSetup);
                domain.AssemblyLoad += new AssemblyLoadEventHandler(subscriber.AssemblyLoad);
                domain.DomainUnload += new EventHandler(subscriber.DomainUnload);

                // StartHost runs inside the new domain, so the service type is resolved and
                // configured from that domain's settings and configuration file.
                Host host = (Host)domain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(Host).FullName);
                host.StartHost(subscriber, assemblyQualifiedName, arguments, baseAddresses);

                // Read through the proxy; it is false when StartHost caught an error.
                if (!host.hasServices) {
                    AppDomain.Unload(domain);
                }
                else {
                    lock (children) {
                        children.Add(domainName, new HostValue(domain, host));
                    }
                }
            }
            catch (Exception e) {
                subscriber.HostException(AppDomain.CurrentDomain, e);

                // Skips a domain whose unload is already under way.
                if (domain != null && !domain.IsFinalizingForUnload()) {
                    AppDomain.Unload(domain);
                }
            }
        }

        public static void Stop(string domainName) {
            if (IsValidDomain(domainName)) {
                // Unloading raises DomainUnload inside that domain, which runs _StopHost there
                // before the entry is removed.
                AppDomain.Unload(children[domainName].Domain);

                lock (children) {
                    children.Remove(domainName);
                }
            }
        }

        private ServiceHost host;
        private ISubscriber subscriber;
        private bool _hasServices = false;

        public bool hasServices { get { return _hasServices; } }

        /// <summary>
        /// If the type name does not resolve, type is null and the next line throws before the try,
        /// so the exception reaches the catch in Start.
        /// </summary>
        private void StartHost(ISubscriber subscriber, string assemblyQualifiedName, object[] arguments, params Uri[] baseAddresses) {
            Type type = Type.GetType(assemblyQualifiedName);
            this.subscriber = subscriber;

            subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(string.Format("Initializing {0}...", type.FullName)));

            try {
                ServiceBehaviorAttribute serviceBehavior = new ServiceBehaviorAttribute();
                // PerCall is the fallback used when the type carries no ServiceBehaviorAttribute.
                serviceBehavior.InstanceContextMode = InstanceContextMode.PerCall;

                object[] attributes = type.GetCustomAttributes(typeof(ServiceBehaviorAttribute), true);
                if (attributes.Length > 0) {
                    serviceBehavior = (ServiceBehaviorAttribute)attributes[0];
                }

                // Only Single mode builds an instance, passing arguments to its constructor; other
                // modes ignore arguments.
                if (serviceBehavior.InstanceContextMode == InstanceContextMode.Single) {
                    object obj = Activator.CreateInstance(type, arguments);

                    if (baseAddresses.Length == 0)
                        host = new ServiceHost(obj);
                    else
                        host = new ServiceHost(obj, baseAddresses);
                }
                else {
                    if (baseAddresses.Length == 0)
                        host = new ServiceHost(type);
                    else
                        host = new ServiceHost(type, baseAddresses);
                }

                //add the subscriber as behavior for all endpoints
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints) {
                    subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(String.Format("Adding Endpoint {0}...", endpoint.Address)));
                    // The cast throws if the subscriber does not implement IEndpointBehavior; the
                    // catch reports it and hasServices stays false.
                    endpoint.Behaviors.Add((IEndpointBehavior)subscriber);
                }

                host.Open();
                // Set only after Open succeeds.
                _hasServices = true;
            }
            catch (Exception e) {
                subscriber.HostException(AppDomain.CurrentDomain, e);
            }
            finally {
                // Registered even when opening failed, because _StopHost copes with a null host.
                AppDomain.CurrentDomain.DomainUnload += delegate { _StopHost(); };
            }
        }

        private void _StopHost() {
            try {
                if (host != null) {
                    // Closing is skipped when it is already under way or done; any exception from
                    // Close is reported below.
                    if (host.State != CommunicationState.Closed && host.State != CommunicationState.Closing) {
                        foreach (ServiceEndpoint endpoint in host.Description.Endpoints) {
                            subscriber.HostInformation(AppDomain.CurrentDomain, new HostEventArgs(String.Format("Removing Endpoint {0}...", endpoint.Address)));
                            // Removes the subscriber and all other behaviors from each endpoint
                            // before the host closes.
                            endpoint.Behaviors.Clear();
                        }
                        host.Close();
                    }
                }

                _hasServices = false;
            }
            catch (Exception e) {
                subscriber.HostException(AppDomain.CurrentDomain, e);
            }
        }
    }
}
