/*
 * Wraps a command with a priority, an optional delay, a retry count and a timeout. It runs the
 * command synchronously and passes the final result to an optional callback.
 */
using System;

namespace Eldeto.Redfish.Connector
{
    public delegate void SELLEZOTaskDoneCallback(string key, SELLEZOResult result);

    public class SELLEZOTask
    {
        public ICommand cmd;
        public int priority;
        public int delaySec = -1;
        public DateTime dt = DateTime.UtcNow;   //-- when it was queued
        public int maxRetry = 0;
        public int timeout = -1;                //-- seconds, -1 keeps the command's own
        SELLEZOTaskDoneCallback _callback;

        public SELLEZOTask(ICommand cmd, SELLEZOTaskDoneCallback callback, int priority, int delaySec = -1)
        {
            this.cmd = cmd;
            _callback = callback;
            this.priority = priority;
            this.delaySec = delaySec;
        }

        public SELLEZOResult runImm()
        {
            // A value of zero is ignored here as well.
            if (timeout > 0)
                cmd.setTimeout(timeout);

            SELLEZOResult result = cmd.Execute();
            // Retries happen only while the result is not Done, so maxRetry 2 allows at most three
            // Execute calls and the default of 0 runs the command once.
            for (int retry = 0; retry < maxRetry && result.state != (int)TaskState.Done; retry++)
            {
                result = cmd.Execute();
            }

            // The callback runs on the caller's thread before the result is returned.
            if (_callback != null)
                _callback(cmd.key(), result);

            return result;
        }
    }
}
