/*
 * Starts the built service with mono-service in a folder of its own, talks to it over its net.tcp
 * endpoint, and stops it with TERM on Dispose. The constructor returns only after the log shows
 * OnStart, the endpoint listens and the process catches its signals, so a test can call or signal
 * the service at once. Test parallelization is off for the whole assembly, since every run uses
 * the same port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Eldeto.Redfish.Connector;
using com.Eldeto.Log;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connector.Tests
{
    //-- the built service started with mono-service from a copy of its files, called over its net.tcp endpoint
    public class ServiceRun : IDisposable, IPCServiceCallback
    {
        public string dir;
        public bool keep = false;       //-- leave the folder for a next run
        Process process;
        DuplexChannelFactory<IPCService> factory;

        public ServiceRun(string folder = null)
        {
            // Without a folder, a fresh temp folder gets a copy of the installed files; with one,
            // the files already there are used as they are.
            dir = folder ?? Path.Combine(Path.GetTempPath(), "svc" + Guid.NewGuid().ToString("N"));
            if (folder == null)
                copy(MyLog.InstallPath, dir);
            // The lock file lives in the run folder and is removed with it on Dispose unless keep
            // is set.
            process = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(dir, "svc.lock") + " Eldeto.Redfish.Connector.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            });
            waitFor(() => log.Contains("OnStart"));
            waitOpen();
            waitFor(signalsCaught);
        }

        //-- mono-service sets its USR1, USR2 and TERM handlers once OnStart has returned; a signal before that ends it
        bool signalsCaught()
        {
            // SigCgt is the hex mask of caught signals, where bit n-1 stands for signal n.
            string mask = File.ReadAllLines("/proc/" + process.Id + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim();
            // 0x4a00 sets bits 9, 11 and 14, meaning signals 10, 12 and 15, which are USR1, USR2
            // and TERM on Linux; all three must be caught.
            return (Convert.ToUInt64(mask, 16) & 0x4a00) == 0x4a00;
        }

        static void copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Leaves out files whose name starts with the configuration name and any whose path
            // holds "cache\" or "logs\".
            foreach (string f in Directory.GetFiles(from))
                if (!Path.GetFileName(f).StartsWith("EldetoRedfishConnector.cfg") && !f.Contains("cache\\") && !f.Contains("logs\\"))
                    File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public string log
        {
            get
            {
                string file = Path.Combine(dir, "logs\\EldetoRedfishConnector.log");
                // Empty until the service has written its log, which lets waitFor poll before the
                // file exists.
                return File.Exists(file) ? File.ReadAllText(file) : "";
            }
        }

        public IPCService client()
        {
            // Each call makes a new factory and only the last one is aborted on Dispose; service
            // callbacks arrive at this object's onServiceCallback.
            factory = new DuplexChannelFactory<IPCService>(new InstanceContext(this), new NetTcpBinding(), new EndpointAddress("net.tcp://localhost:3721/EldetoRedfishConnector"));
            return factory.CreateChannel();
        }

        //-- until the net.tcp endpoint listens (read from /proc: a probing connection would hold up a pause)
        public static void waitOpen()
        {
            // Looks in /proc/net/tcp for a row with local port 0E89 (3721, the endpoint's port),
            // an unset remote address and state 0A, the listen state.
            waitFor(() => File.ReadAllText("/proc/net/tcp").Contains(":0E89 00000000:0000 0A"));
        }

        public static void waitClosed()
        {
            waitFor(() => !File.ReadAllText("/proc/net/tcp").Contains(":0E89 00000000:0000 0A"));
        }

        public void signal(string sig)
        {
            Process.Start("kill", "-" + sig + " " + process.Id).WaitForExit();
        }

        public static void waitFor(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once; otherwise it is polled every 200 ms until TimeoutException.
            while (!done())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Messages pushed by the service are ignored.
        /// </summary>
        public void onServiceCallback(string message)
        {
        }

        public void Dispose()
        {
            // Abort errors are ignored, including the NullReferenceException when client was never
            // called.
            try { factory.Abort(); } catch (Exception) { }
            if (!process.HasExited)
            {
                signal("TERM");
                // Waits at most 10 s for the exit, then deletes the folder unless keep is set.
                process.WaitForExit(10000);
            }
            if (!keep)
                Directory.Delete(dir, true);
        }
    }
}
