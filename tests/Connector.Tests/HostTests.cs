/*
 * Runs the connector against the BMC script on loopback addresses. The first test crawls one BMC
 * directly, then crawls again with the BMC gone, and checks that the failure leaves the cached
 * resource file unchanged. The second starts the built service, adds a host that can be added only
 * after a discovery, and follows it to the licence refusal. It then restarts the service from the
 * same folder and removes the host.
 */
using System;
using System.IO;
using System.Linq;
using com.Eldeto.Log;
using com.Eldeto.Utilities;
using Eldeto.Redfish.Connector;
using Xunit;

namespace Connector.Tests
{
    public class HostTests
    {
        [Fact]
        public void CrawlOfAnUnreachableBmcFailsAndKeepsTheLastResources()
        {
            const string ip = "127.0.0.5";
            CredentialManager.addCredential("lab", "", "admin", "secret");
            // Where the crawl stores the resources for this address; read after the first crawl
            // and compared after the failed one.
            string file = Path.Combine(MyLog.InstallPath, "cache\\127_0_0_5.resources");
            string crawled;
            using (new Bmc(ip))
            {
                // State 2 is a finished crawl.
                Assert.Equal(2, CommmandFactory.GetDEEPCommand(ip, "lab").Execute().state);
                crawled = File.ReadAllText(file);
            }

            // The BMC process has been killed by now, so this crawl cannot connect.
            SELLEZOResult failed = CommmandFactory.GetDEEPCommand(ip, "lab").Execute();
            Assert.Equal(-1, failed.state);
            Assert.Contains("127.0.0.5", failed.errorMsg);
            Assert.Equal(crawled, File.ReadAllText(file));
            // Crawling must not leave a process-wide certificate callback behind.
            Assert.Null(System.Net.ServicePointManager.ServerCertificateValidationCallback);
        }

        const string IP = "127.0.0.2";

        static string hostFile(ServiceRun run)
        {
            string json;
            // Decrypts the service's host configuration so the test can look for the stored
            // fields.
            AEScrypto.LoadFileAndDecrypt(Path.Combine(run.dir, "EldetoRedfishConnector.cfg"), out json);
            return json;
        }

        static void waitRefused(IPCService ipc)
        {
            ServiceRun.waitFor(() => ipc.getHostState(IP) == "AbsentState;DCMS License is required", 60);
        }

        [Fact]
        public void AddedHostIsCrawledRefusedByTheLicenceKeptAcrossARestartAndRemoved()
        {
            string dir;
            using (new Bmc(IP))
            {
                // keep leaves the folder and its configuration for the second run below, which
                // starts from that folder without a fresh copy.
                using (ServiceRun run = new ServiceRun() { keep = true })
                {
                    dir = run.dir;
                    IPCService ipc = run.client();
                    ipc.addCredential("lab", "", "admin", "secret");
                    // 1 before any discovery: the host cannot be added yet.
                    Assert.Equal(1, ipc.addHost(IP, IP));
                    ipc.addDiscovery("{\"mode\":\"single\",\"ip\":\"" + IP + "\",\"credential\":\"lab\"}");
                    ServiceRun.waitFor(() => ipc.getDiscoveryResult("")[IP] != "");
                    // 0 once discovery has answered; adding the same host again gives 3.
                    Assert.Equal(0, ipc.addHost(IP, IP));
                    Assert.Equal(3, ipc.addHost(IP, IP));
                    Assert.Contains("\"connectionString\":\"" + IP + "\"", ipc.getHosts());
                    Assert.Contains("\"credential\":\"lab\"", hostFile(run));

                    //-- CheckRFServiceState -> DeepState -> CheckLicenseState -> AbsentState
                    waitRefused(ipc);
                    Assert.Equal("discovered", ipc.getState(IP));
                    // An address that was never added reads "none".
                    Assert.Equal("none", ipc.getState("127.0.0.99"));
                    Assert.Contains("\"/redfish/v1/Systems/1\":\"#ComputerSystem.v1_10_0.ComputerSystem\"", ipc.getDeepResult(IP));
                    Assert.Contains("\"/redfish/v1/Managers/1/LicenseManager/QueryLicense\":\"#QueryLicense.v1_0_0.QueryLicense\"", ipc.getResources(IP));
                    Assert.Contains("\"/redfish/v1/Managers/1/Actions/Manager.Reset\":\"#Manager.Reset\"", ipc.getActions(IP));
                    // Result keys take the form HTTP;ip;method;path, the same form the queue test
                    // sees as a task key.
                    string licenceKey = "HTTP;" + IP + ";GET;/redfish/v1/Managers/1/LicenseManager/QueryLicense";
                    Assert.Contains(licenceKey, ipc.getResultKeys(IP));
                    Assert.Contains("SFT-OOB-LIC", ipc.getResult(IP, licenceKey));
                    Assert.Contains("\"code\":200", ipc.getResult(IP, licenceKey));

                    //-- the AbsentState's ServiceRoot check waits among the scheduled tasks
                    Assert.Equal("4;0;0;1", ipc.getWorkerTaskCount());
                    // Single requires exactly one scheduled task; its key carries further fields
                    // after the path.
                    Assert.StartsWith("HTTP;" + IP + ";GET;/redfish/v1;", ipc.getScheduledTaskKeys().Single());

                    //-- behind the licence: host commands answer nothing, event logs an empty page
                    Assert.Equal("", ipc.execute(IP, "getPKs"));
                    Assert.Equal("", ipc.execute(IP, "setFanMode;FullSpeed"));
                    Assert.Contains("\"count\":0", ipc.getMELTable(IP, 1, 10));
                    Assert.Contains("\"count\":0", ipc.getHELTable(IP, 1, 10));

                    //-- a forced crawl ends at the same refusal
                    string deep = ipc.getResult(IP, "DEEP;" + IP);
                    // The DEEP result read just before lets the wait below tell when this forced
                    // crawl has stored a new one.
                    ipc.execute(IP, "deep");
                    ServiceRun.waitFor(() => ipc.getResult(IP, "DEEP;" + IP) != deep);
                    waitRefused(ipc);
                }

                //-- a result longer than the IPC limit answers nothing rather than cut JSON
                Bmc.patch(IP, "/redfish/v1", "{\"Oem\":\"" + new string('x', 300000) + "\"}");
                // Reuses the kept folder, so the host added above is loaded from its
                // configuration.
                using (ServiceRun next = new ServiceRun(dir))
                {
                    IPCService ipc = next.client();
                    Assert.Contains("\"connectionString\":\"" + IP + "\"", ipc.getHosts());
                    waitRefused(ipc);
                    Assert.Equal("", ipc.getResult(IP, "HTTP;" + IP + ";GET;/redfish/v1"));

                    // As the asserts after it show, removing the host also clears its scheduled
                    // ServiceRoot check and its entry in the configuration file.
                    Assert.Equal(0, ipc.removeHost(IP));
                    Assert.Equal("[]", ipc.getHosts());
                    Assert.Equal(";", ipc.getHostState(IP));
                    Assert.Empty(ipc.getScheduledTaskKeys());
                    Assert.DoesNotContain(IP, hostFile(next));
                }
            }
        }
    }
}
