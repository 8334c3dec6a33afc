/*
 * Runs the hosting service as a separate mono-service process and checks it from outside: through
 * its control endpoint, through the endpoints of the services it hosts, and through the text it
 * logs. HostService is a class fixture, so all facts of HostTests share one process and its
 * growing output; they compare message counts before and after a step rather than expect exact
 * totals. HostStopTests start their own process in each fact, because stopping it or changing its
 * folder must not touch the shared one. HostRuleTests derive from HostServiceBase so that
 * GetDomainNameFromFile and Host are used unqualified, inside the test process.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Services.WCF.Hosting;
using WCFServiceLibrary1;
using Xunit;

namespace Tests
{
    /// <summary>Program B under mono-service, with the configuration it ships.</summary>
    public class HostService : RunningProgram
    {
        public const string Service1 = "http://localhost:1811/Service1", Service2 = "http://localhost:1812/Service2";

        public HostService() : this(AppDomain.CurrentDomain.BaseDirectory) { }

        /// <summary>
        /// Each fixture gets its own lock file in the temp folder, named by a new GUID, so the
        /// process id that Dispose reads belongs to this process only.
        /// </summary>
        internal HostService(string folder) : this(folder, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock")) { }

        /// <summary>
        /// --no-daemon keeps mono-service in the foreground so its standard output reaches
        /// RunningProgram; -l names the lock file that Dispose later reads to stop it.
        /// </summary>
        private HostService(string folder, string lockFile)
            : base("mono-service", "--no-daemon -l:" + lockFile + " Services.WCF.Hosting.exe", lockFile, folder)
        {
            // The constructor returns only once Service1 has logged its load; if that wait fails,
            // the process is stopped before rethrowing, since a throwing constructor leaves no
            // object for xUnit to dispose.
            try
            {
                WaitFor("Protected domain Service1 properly loaded");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public IHostController Controller
        {
            // A new channel on each access; the control endpoint uses port 1810, apart from the
            // hosted services on 1811 and 1812.
            get { return Client<IHostController>("http://localhost:1810/Host"); }
        }

        public Status State(string name)
        {
            // Single throws if the name is absent or listed twice, so every call also checks that
            // the list holds the name exactly once.
            return Controller.EnumerateServices().Single(entry => entry.Name == name).State;
        }
    }

    public class HostTests : IClassFixture<HostService>
    {
        private readonly HostService host;

        public HostTests(HostService host)
        {
            this.host = host;
        }

        [Fact]
        public void StartLoadsEnabledServicesOnlyAndListsTheirStates()
        {
            // At start only Service1 is loaded: it reports ENABLED | ACTIVE, while Service2
            // reports NONE and nothing listens at its address.
            Assert.Equal(Status.ENABLED | Status.ACTIVE, host.State("Service1"));
            Assert.Equal(Status.NONE, host.State("Service2"));
            Assert.Equal("Hello: Ann I got an A", RunningProgram.Client<IService1>(HostService.Service1).MyOperation1("Ann", Test.A));
            Assert.Throws<EndpointNotFoundException>(() => RunningProgram.Client<IService1>(HostService.Service2).MyOperation4(new[] { "one" }));
        }

        [Fact]
        public void StartLoadsADisabledServiceFromItsConfigFileAndStopUnloadsIt()
        {
            // Start loads Service2 by name although it is disabled, hence DISABLED | ACTIVE; its
            // configuration-file line may be logged after the call returns, so it is awaited
            // rather than checked with Contains.
            host.Controller.Start("Service2");
            Assert.Equal(Status.DISABLED | Status.ACTIVE, host.State("Service2"));
            Assert.Equal("one", RunningProgram.Client<IService1>(HostService.Service2).MyOperation4(new[] { "one" }));
            host.WaitFor("Using configuration file");

            // After Stop the state falls back to NONE and the endpoint is gone; the unloading
            // message is awaited last.
            host.Controller.Stop("Service2");
            Assert.Equal(Status.NONE, host.State("Service2"));
            Assert.Throws<EndpointNotFoundException>(() => RunningProgram.Client<IService1>(HostService.Service2).MyOperation4(new[] { "one" }));
            host.WaitFor("The protected domain Service2 is unloading.");
        }

        [Fact]
        public void StartRestartsARunningServiceAndReStartReloadsIt()
        {
            // Counts taken first are the baseline for the shared output: Start on a running
            // service and ReStart each unload and reload it once, so both messages must appear two
            // more times.
            int loads = host.Count("Protected domain Service1 properly loaded");
            int unloads = host.Count("The protected domain Service1 is unloading.");
            host.Controller.Start("Service1");
            host.Controller.ReStart("Service1");
            host.WaitFor("Protected domain Service1 properly loaded", loads + 2);
            host.WaitFor("The protected domain Service1 is unloading.", unloads + 2);
            Assert.Equal(Status.ENABLED | Status.ACTIVE, host.State("Service1"));
            Guid id = Guid.NewGuid();
            // MyOperation5 echoes the GUID, showing that the reloaded endpoint answers.
            Assert.Equal(id, RunningProgram.Client<IService1>(HostService.Service1).MyOperation5(id));
        }

        [Fact]
        public void UnknownNamesAreLoggedOnStartAndIgnoredOnStop()
        {
            // Start with an unknown name logs one Core Exception and creates no domain; Stop with
            // it logs nothing, so the count rises by exactly one.
            int errors = host.Count("Core Exception");
            host.Controller.Start("Unknown");
            host.Controller.Stop("Unknown");
            host.WaitFor("Core Exception", errors + 1);
            Assert.DoesNotContain("Creating Domain Unknown", host.Output);
            Assert.Equal(errors + 1, host.Count("Core Exception"));
        }

        [Fact]
        public void EveryStepAndControlRequestIsLogged()
        {
            // The request runs first so that its response is logged; the other lines were logged
            // at start-up.
            host.Controller.EnumerateServices();
            host.WaitFor("EnumerateServicesResponse");
            Assert.Contains("Hosting controller initialized with HostController", host.Output);
            Assert.Contains("Installing behavior on endpoint http://localhost:1810/Host", host.Output);
            Assert.Contains("Assembly module `WCFServiceLibrary1.dll' loaded", host.Output);
            Assert.Contains("Host Service Request", host.Output);
        }
    }

    public class HostStopTests
    {
        [Fact]
        public void StoppingTheServiceUnloadsEveryDomain()
        {
            // Its own process rather than the fixture, since Dispose stops the service: it kills
            // the process by the id in its lock file and waits for exit, after which the whole
            // shutdown output can be checked.
            HostService host = new HostService();
            host.Controller.Start("Service2");
            host.Dispose();
            Assert.Contains("Shut down protected domain Service1.", host.Output);
            Assert.Contains("Shut down protected domain Service2.", host.Output);
            Assert.Contains("Unloading Service2", host.Output);
        }

        [Fact]
        public void ServiceConfigFileInASubdirectoryIsTheOneItsDomainReads()
        {
            // Copies the build output into a new folder, moves Service2.config into conf and
            // rewrites the host configuration's reference to it, so a working Service2 proves its
            // domain read the file at the new path.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "conf"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.Move(Path.Combine(folder, "Service2.config"), Path.Combine(folder, "conf", "Service2.config"));
            string config = Path.Combine(folder, "Services.WCF.Hosting.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"Service2.config\"", "\"conf/Service2.config\""));
            try
            {
                using (HostService host = new HostService(folder))
                {
                    host.Controller.Start("Service2");
                    Assert.Equal("one", RunningProgram.Client<IService1>(HostService.Service2).MyOperation4(new[] { "one" }));
                }
            }
            finally
            {
                // Runs after the using block has stopped the process, so no file in the folder is
                // still in use by it.
                Directory.Delete(folder, true);
            }
        }
    }

    public class HostRuleTests : HostServiceBase
    {
        [Fact]
        public void DomainNameIsTheFileNameBeforeItsFirstDot()
        {
            // Everything from the first dot on is dropped: Orders.Service.dll gives Orders.
            Assert.Equal("Orders", GetDomainNameFromFile("Orders.Service.dll"));
        }

        [Fact]
        public void MissingConfigFileIsReportedAndLeavesNoDomain()
        {
            // Console output is captured in memory because the logger writes to Console; it is
            // restored in finally even if Start throws.
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                // Missing.config does not exist, so Start must report a FileNotFoundException in
                // the log, not throw, and leave no Orders domain.
                Host.Start("Orders", new Monitor(), typeof(Service1).AssemblyQualifiedName, new object[0], "Missing.config");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("FileNotFoundException", log.ToString());
            Assert.DoesNotContain("Orders", Host.Domains);
        }

        [Fact]
        public void UnassignedHandlerAnswersWithAFault()
        {
            // A fresh HostController hosted alone on port 1813 must answer Start with a
            // FaultException; closing in finally frees the port for later facts.
            ServiceHost service = new ServiceHost(new HostController(), new Uri("http://localhost:1813/Control"));
            service.Open();
            try
            {
                Assert.Throws<FaultException>(() => RunningProgram.Client<IHostController>("http://localhost:1813/Control").Start("Service1"));
            }
            finally
            {
                service.Close();
            }
        }
    }
}
