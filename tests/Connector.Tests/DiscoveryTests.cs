using System.Collections.Generic;
using System.Linq;
using System.Net;
using Eldeto.Redfish.Connector;
using JalbeZa;
using Xunit;

namespace Connector.Tests
{
    public class DiscoveryTests
    {
        static Dictionary<string, string> discover(SMCSSCS.IPCServiceImpl svc, string param)
        {
            SELLEZOQueue.start();
            Assert.Equal(0, svc.addDiscovery(param));
            // Results read "" until answered; the wait ends once every address has one, or throws
            // after 60 seconds.
            ServiceRun.waitFor(() => svc.getDiscoveryResult("").Values.All(v => v != ""), 60);
            return svc.getDiscoveryResult("");
        }

        [Fact]
        public void RangeAnswersEachAddressAndSingleAndWrongPasswordAnswerToo()
        {
            SMCSSCS.IPCServiceImpl svc = new SMCSSCS.IPCServiceImpl();
            // Cleared first so names left from an earlier run do not make addCredential answer 3;
            // return values are ignored.
            svc.delCredential("lab", "admin", "secret");
            svc.delCredential("badlab", "admin", "wrong");
            svc.addCredential("lab", "", "admin", "secret");
            svc.addCredential("badlab", "", "admin", "wrong");
            using (new Bmc("127.0.0.2"))
            using (new Bmc("127.0.0.3"))
            {
                Dictionary<string, string> range = discover(svc, "{\"mode\":\"range\",\"ip\":\"127.0.0.2\",\"to\":\"4\",\"credential\":\"lab\"}");
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }, range.Keys.ToArray());
                Assert.Equal("-1;No SFT-DCMS-SINGLE", range["127.0.0.2"]);
                Assert.Equal("-1;No SFT-DCMS-SINGLE", range["127.0.0.3"]);
                //-- nothing answers on .4: the ipmiTest tool's error through rmcpResult
                Assert.StartsWith("-2;Exception(", range["127.0.0.4"]);
                Assert.Contains("127.0.0.4:443", range["127.0.0.4"]);

                Dictionary<string, string> single = discover(svc, "{\"mode\":\"single\",\"ip\":\"127.0.0.3\",\"credential\":\"badlab\"}");
                Assert.Equal("-2;Failed credential check", single.Single(p => p.Key == "127.0.0.3").Value);

                //-- an earlier discovery still answers for its own addresses, with its own credential
                Assert.Equal("-1;No SFT-DCMS-SINGLE", svc.getDiscoveryResult("127.0.0.2")["127.0.0.2"]);
                // Each address keeps the credential of the discovery that covered it, even after
                // later discoveries.
                Assert.Equal("lab", SELLEZODiscoveryManager.getDiscoveryCredential("127.0.0.2"));

                //-- a host name that does not resolve answers too
                Assert.StartsWith("-2;", discover(svc, "{\"mode\":\"single\",\"ip\":\"nosuchbmc.invalid\",\"credential\":\"lab\"}")["nosuchbmc.invalid"]);

                //-- a licence list that does not parse answers its error instead of searching on
                using (new Bmc("127.0.0.6"))
                {
                    // Plain strings in Licenses, which the licence check cannot parse, so it
                    // answers -4.
                    Bmc.patch("127.0.0.6", "/redfish/v1/Managers/1/LicenseManager/QueryLicense", "{\"Licenses\":[\"SFT-OOB-LIC\"]}");
                    Assert.StartsWith("-4;", discover(svc, "{\"mode\":\"single\",\"ip\":\"127.0.0.6\",\"credential\":\"lab\"}")["127.0.0.6"]);
                }

                //-- the BMCs' certificates are accepted for each request alone, not for the whole process
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            }
        }
    }
}
