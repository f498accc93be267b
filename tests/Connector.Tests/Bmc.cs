using System;
using System.Diagnostics;
using System.IO;
using com.Eldeto.Log;

namespace Connector.Tests
{
    //-- the BMC stand-in (stubs/bmc) listening on port 443 of a loopback address
    public class Bmc : IDisposable
    {
        Process process;

        public Bmc(string ip, string user = "admin", string password = "secret")
        {
            process = Process.Start(new ProcessStartInfo("node", Path.Combine(MyLog.InstallPath, "bmc", "bmc.js") + " " + ip + " " + user + " " + password)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
