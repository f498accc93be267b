/*
 * Runs real tasks through the shared queue. The first test counts connections on a port that
 * accepts and closes each one, showing that a failing command runs once plus maxRetry times before
 * its callback gets the Exception state. The second checks that a delayed task waits in the
 * scheduled list and completes no sooner than its delay.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Eldeto.Redfish.Connector;
using Xunit;

namespace Connector.Tests
{
    public class QueueTests
    {
        static string credential()
        {
            // Adds the credential on every call, without checking the result.
            CredentialManager.addCredential("queue", "", "admin", "admin");
            return "queue";
        }

        [Fact]
        public void FailingCommandIsRetriedMaxRetryTimesThenCalledBack()
        {
            //-- a port 443 that accepts and drops each connection: the Redfish GET ends in Exception
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.9"), 443);
            listener.Start();
            int connections = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        listener.AcceptTcpClient().Close();
                        // Incremented after each accepted connection, so it counts the attempts
                        // that reached the port.
                        Interlocked.Increment(ref connections);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            try
            {
                SELLEZOResult done = null;
                string doneKey = null;
                ICommand cmd = CommmandFactory.HttpGetBasicCommand("127.0.0.9", "/redfish/v1/Systems", "#ComputerSystemCollection.ComputerSystemCollection", credential());
                SELLEZOQueue.start();
                // maxRetry 2 gives 1 + 2 = 3 attempts, which the connection count asserts.
                SELLEZOQueue.AddTask(new SELLEZOTask(cmd, (key, result) => { doneKey = key; done = result; }, 1) { maxRetry = 2 });

                ServiceRun.waitFor(() => done != null);
                Assert.Equal("HTTP;127.0.0.9;GET;/redfish/v1/Systems", doneKey);
                Assert.Equal((int)TaskState.Exception, done.state);
                Assert.Equal(3, connections);
            }
            finally
            {
                // Stop makes the blocked AcceptTcpClient throw, which ends the thread through its
                // empty catch.
                listener.Stop();
            }
        }

        [Fact]
        public void DelayedTaskWaitsAmongScheduledUntilItsTime()
        {
            SELLEZOResult done = null;
            ICommand cmd = CommmandFactory.HttpGetBasicCommand("127.0.0.10", "/redfish/v1", "#ServiceRoot.ServiceRoot", credential());
            SELLEZOQueue.start();
            DateTime queued = DateTime.UtcNow;
            // Queued with a 3 s delay, so AddTask files it with the scheduled tasks, not the low
            // list, as the counts below check.
            SELLEZOQueue.AddTask(new SELLEZOTask(cmd, (key, result) => done = result, 0, 3));

            Assert.Equal(1, SELLEZOQueue.ScheduledTaskCount);
            Assert.Equal(0, SELLEZOQueue.LowTaskCount);
            ServiceRun.waitFor(() => done != null);
            // next promotes the task only after its stamp plus 3 s has passed, so it cannot
            // complete sooner.
            Assert.True((DateTime.UtcNow - queued).TotalSeconds >= 3);
            Assert.Equal(0, SELLEZOQueue.ScheduledTaskCount);
        }
    }
}
