using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AzureMonitor.Azure;
using DortelorPrintApi;
using MivaTor;
using Xunit;

namespace Tests
{
    [Collection("MivaTor")]
    public class ServiceTests
    {
        // The print API stand-in listens where the test App.config points the service
        private const string ApiUrl = "http://localhost:5081/";

        /// <summary>
        /// Exposes the protected OnStart and OnStop. Stop hides ServiceBase.Stop, so the tests call
        /// OnStop directly without a service controller.
        /// </summary>
        private class Service : AzureMonitor.AzureMonitor
        {
            public void Start() { OnStart(new string[0]); }
            public new void Stop() { OnStop(); }
        }

        [Fact]
        public async Task PingPostsStoreIdAsJsonToPrinters()
        {
            PrintApi api = new PrintApi(ApiUrl);
            api.Start();
            try
            {
                ConfigData.DORTELORPrintAPIURLProduction = ApiUrl;
                await DORTELORAzureInterface.PingDORTELORDatabase("PING-STORE");
                Assert.Equal(1, api.Pings("PING-STORE"));
            }
            finally
            {
                // Closing the listener frees the prefix for the next test that binds the same
                // address.
                api.Stop();
            }
        }

        [Fact]
        public async Task PingErrorIsLoggedNotThrown()
        {
            MivaTorSettings.Write("");
            Logger.ForceConfigReload();
            // An empty URL makes the ping fail, and the await must not throw. Write("") has no
            // node for AzureMonitor.exe, so its level 2 (exception) entry goes to the Default log
            // with daily grouping.
            ConfigData.DORTELORPrintAPIURLProduction = "";

            await DORTELORAzureInterface.PingDORTELORDatabase("ANY");

            string log = MivaTorSettings.Read("Default_{0:yyyyMMdd}.log.xml");
            Assert.Contains("<Lvl>2</Lvl>", log);
            Assert.Contains("<Asm>AzureMonitor.exe</Asm>", log);
        }

        [Fact]
        public void ServicePingsOnItsTimerUntilStopped()
        {
            PrintApi api = new PrintApi(ApiUrl);
            api.Start();
            try
            {
                Service service = new Service();
                service.Start();
                // Over 3.5 seconds the timer is expected to fire two to four times, which leaves
                // room for timing drift. The half-second wait lets a ping already in flight land
                // before counting.
                Thread.Sleep(3500);
                service.Stop();
                Thread.Sleep(500);

                int pings = api.Pings("TEST-STORE");
                Assert.InRange(pings, 2, 4);
                Thread.Sleep(1500);
                // An unchanged count 1.5 seconds after OnStop shows the timer no longer pings.
                Assert.Equal(pings, api.Pings("TEST-STORE"));
            }
            finally
            {
                api.Stop();
            }
        }

        [Fact]
        public void InstallersInstallTheAutomaticService()
        {
            // What installutil runs: the assembly's RunInstaller(true) types (Mono's AssemblyInstaller does not load them)
            Installer installer = typeof(AzureMonitor.AzureMonitor).Assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(t => (Installer)Activator.CreateInstance(t)).Single();
            // Install, Commit and Uninstall run in that order and share one state dictionary, as
            // installutil passes between them.
            installer.Context = new InstallContext();
            IDictionary state = new Hashtable();

            installer.Install(state);
            installer.Commit(state);
            installer.Uninstall(state);

            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("AzureMonitor", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
