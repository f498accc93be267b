/*
 * Calls the in-process service object's credential methods and checks their result codes: 0 for
 * success, 1 for an unknown name, 2 for a wrong user or password, and 3 for a name already
 * present. It also checks that the stored file holds no plain password and that a separate service
 * process reads the updated description.
 */
using System;
using System.IO;
using com.Eldeto.Log;
using com.Eldeto.Utilities;
using Eldeto.Redfish.Connector;
using JalbeZa;
using Xunit;

namespace Connector.Tests
{
    public class CredentialTests
    {
        [Fact]
        public void AddUpdateDeleteThroughTheServiceAndKeptEncryptedAcrossAProcess()
        {
            SMCSSCS.IPCServiceImpl svc = new SMCSSCS.IPCServiceImpl();
            // A GUID-based name keeps runs apart and holds no regex characters, so the match count
            // below counts literal occurrences.
            string name = "cred" + Guid.NewGuid().ToString("N");

            Assert.Equal(0, svc.addCredential(name, "lab", "admin", "secret1"));
            Assert.Equal(3, svc.addCredential(name, "lab", "other", "other"));
            Assert.Contains("{\"name\":\"" + name + "\",\"desc\":\"lab\"}", svc.getCredentialNames());

            string stored = File.ReadAllText(Path.Combine(MyLog.InstallPath, "credentials.json"));
            Assert.DoesNotContain("secret1", stored);
            Assert.Equal("secret1", AEScrypto.Decrypt(CredentialManager.getCredential(name).Password));

            //-- another program's credential that holds the prefix further on is not listed
            CredentialManagement.Credential foreign = new CredentialManagement.Credential { Target = "Other_Eldeto_SCOM-Plugin_" + name, Username = "u", Password = "p" };
            foreign.Save();
            // Exactly one match: the foreign target that carries the name is not listed as a
            // second credential.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(svc.getCredentialNames(), name));
            foreign.Delete();

            Assert.Equal(1, svc.updCredential("missing" + name, "", "admin", "secret1", "admin", "x"));
            Assert.Equal(2, svc.updCredential(name, "", "nobody", "secret1", "admin", "x"));
            Assert.Equal(2, svc.updCredential(name, "", "admin", "wrong", "admin", "x"));
            // Changes the description, user and password, so later calls must use root and
            // secret2.
            Assert.Equal(0, svc.updCredential(name, "rack", "admin", "secret1", "root", "secret2"));

            using (ServiceRun run = new ServiceRun())
            {
                Assert.Contains("{\"name\":\"" + name + "\",\"desc\":\"rack\"}", run.client().getCredentialNames());
            }

            Assert.Equal(1, svc.delCredential("missing" + name, "root", "secret2"));
            // The update replaced secret1, so the old password is refused.
            Assert.Equal(2, svc.delCredential(name, "root", "secret1"));
            Assert.Equal(0, svc.delCredential(name, "root", "secret2"));
            Assert.DoesNotContain(name, svc.getCredentialNames());
        }
    }
}
