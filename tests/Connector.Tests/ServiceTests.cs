/*
 * Drives a running service through its signal-controlled lifecycle and checks the results in the
 * log text, in whether the port is open or closed, and in calls over the IPC client. Each test
 * opens a ServiceRun in a using block, so the run is disposed when the test ends. Every signal is
 * followed by a wait on the log, because the next step relies on the previous handler having run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Eldeto.Redfish.Connector;
using Xunit;

namespace Connector.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartPausesContinuesAnswersOverTcpAndStops()
        {
            using (ServiceRun svc = new ServiceRun())
            {
                // USR1 pauses the service and USR2 continues it. The waits for a closed and then
                // an open port confirm that the endpoint really followed each handler, and not
                // only that the log line appeared.
                svc.signal("USR1");
                ServiceRun.waitFor(() => svc.log.Contains("OnPause"));
                ServiceRun.waitClosed();
                svc.signal("USR2");
                ServiceRun.waitFor(() => svc.log.Contains("OnContinue"));
                ServiceRun.waitOpen();

                IPCService ipc = svc.client();
                Assert.Equal("[]", ipc.getHosts());
                Assert.Equal("4;0;0;0", ipc.getWorkerTaskCount());
                svc.signal("TERM");
                ServiceRun.waitFor(() => svc.log.Contains("OnStop"));
                Assert.DoesNotContain("Exception", svc.log);
            }
        }

        [Fact]
        public void TakenPortStillLoadsAndStartsTheQueueAndContinueOpensTheEndpoint()
        {
            // The port is held before the service starts, so the test expects OnStart to log an
            // exception. Releasing the port before the pause lets OnContinue open the endpoint,
            // and the IPC call afterwards proves the queue was still started.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 3721);
            taken.Start();
            using (ServiceRun svc = new ServiceRun())
            {
                Assert.Contains("OnStart Exception", svc.log);
                taken.Stop();
                svc.signal("USR1");
                ServiceRun.waitFor(() => svc.log.Contains("OnPause"));
                Thread.Sleep(2000);     //-- a signal that comes while OnPause runs can be lost, and no closing port shows its end here
                svc.signal("USR2");
                ServiceRun.waitFor(() => svc.log.Contains("OnContinue"));
                ServiceRun.waitOpen();
                Assert.Equal("4;0;0;0", svc.client().getWorkerTaskCount());
            }
        }
    }
}
