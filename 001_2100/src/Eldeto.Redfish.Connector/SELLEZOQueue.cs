/*
 * Runs queued tasks on four background threads that share three static task lists, all guarded by
 * one mutex. AddTask stamps each task with the current UTC time and files it: with the scheduled
 * tasks when it has a delay, otherwise as high or low priority. Each worker calls next, which
 * first moves due scheduled tasks into their priority list and then takes the first high task, or
 * the first low one only when no high task waits. Nothing is taken off the lists until start has
 * run; a worker that finds nothing sleeps 100 ms and asks again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using com.Eldeto.Log;

namespace Eldeto.Redfish.Connector
{
    public static class SELLEZOQueue
    {
        /// <summary>
        /// Number of worker threads that start keeps running; it also scales the thread pool
        /// minimum to 8 × 4 = 32.
        /// </summary>
        const int WORKERS = 4;

        /// <summary>
        /// One lock for the worker list and all three task lists, so moving a due task from
        /// scheduled to its priority list happens in one locked step.
        /// </summary>
        static Mutex mut = new Mutex();
        static List<Thread> _workers = new List<Thread>();
        static List<SELLEZOTask> _high = new List<SELLEZOTask>();
        static List<SELLEZOTask> _low = new List<SELLEZOTask>();
        static List<SELLEZOTask> _scheduled = new List<SELLEZOTask>();

        /// <summary>
        /// Each count takes the lock on its own, so reading several counts gives values from
        /// different moments.
        /// </summary>
        public static int WorkerCount { get { return count(_workers); } }
        public static int HighTaskCount { get { return count(_high); } }
        public static int LowTaskCount { get { return count(_low); } }
        public static int ScheduledTaskCount { get { return count(_scheduled); } }

        public static List<SELLEZOTask> ScheduledTasks
        {
            get
            {
                mut.WaitOne();
                try
                {
                    // A new list of the same task objects; changing it does not change the queue.
                    return new List<SELLEZOTask>(_scheduled);
                }
                finally
                {
                    mut.ReleaseMutex();
                }
            }
        }

        static int count<T>(List<T> list)
        {
            mut.WaitOne();
            try
            {
                return list.Count;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public static void start()
        {
            //-- the workers' HTTP requests wait on pool threads, which the open IPC channels hold too
            int minWorkers, minIO;
            ThreadPool.GetMinThreads(out minWorkers, out minIO);
            // Raises only the worker minimum, to at least 32, and keeps the I/O minimum; a higher
            // existing minimum stays as it is.
            ThreadPool.SetMinThreads(Math.Max(minWorkers, 8 * WORKERS), minIO);

            mut.WaitOne();
            try
            {
                // Workers are never removed, so a second call adds none once four are running.
                while (_workers.Count < WORKERS)
                {
                    Thread worker = new Thread(work) { IsBackground = true };
                    _workers.Add(worker);
                    worker.Start();
                }
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public static void AddTask(SELLEZOTask task)
        {
            mut.WaitOne();
            try
            {
                // The delay of a scheduled task counts from this stamp: a task stamped at T with
                // delaySec 3 becomes due when next runs at T+3 s or later.
                task.dt = DateTime.UtcNow;
                // A zero or negative delay goes straight to a priority list, and any priority
                // other than high goes to the low list.
                if (task.delaySec > 0)
                    _scheduled.Add(task);
                else if (task.priority == Constants.TASK_PRIORITY_HIGH)
                    _high.Add(task);
                else
                    _low.Add(task);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        //-- drops the waiting and scheduled tasks of a host
        public static void clearTasks(string ip)
        {
            mut.WaitOne();
            try
            {
                // Only waiting tasks are removed; a task that a worker has already taken runs on.
                _high.RemoveAll(t => t.cmd.ip().Equals(ip));
                _low.RemoveAll(t => t.cmd.ip().Equals(ip));
                _scheduled.RemoveAll(t => t.cmd.ip().Equals(ip));
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public static void saveTasks()
        {
            mut.WaitOne();
            try
            {
                // Keys come in high, low, scheduled order, one per line; tasks being run are in no
                // list and are not saved.
                IEnumerable<string> keys = _high.Concat(_low).Concat(_scheduled).Select(t => t.cmd.key());
                File.WriteAllLines(Path.Combine(MyLog.InstallPath, "tasks.txt"), keys);
            }
            catch (Exception e)
            {
                // A write failure is logged rather than thrown, and the finally block still
                // releases the mutex.
                MyLog.writeLog("SELLEZOQueue.saveTasks", e.Message);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        static SELLEZOTask next()
        {
            mut.WaitOne();
            try
            {
                //-- move the scheduled tasks whose time has come to their queue
                DateTime now = DateTime.UtcNow;
                // ToList snapshots the due tasks so _scheduled can change inside the loop;
                // promoted tasks join the end of their list, behind those already waiting.
                foreach (SELLEZOTask due in _scheduled.Where(t => t.dt.AddSeconds(t.delaySec) <= now).ToList())
                {
                    _scheduled.Remove(due);
                    if (due.priority == Constants.TASK_PRIORITY_HIGH)
                        _high.Add(due);
                    else
                        _low.Add(due);
                }

                // Low tasks wait for as long as any high task is queued.
                List<SELLEZOTask> queue = _high.Count > 0 ? _high : _low;
                if (queue.Count == 0)
                    return null;
                SELLEZOTask task = queue[0];
                queue.RemoveAt(0);
                return task;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        static void work()
        {
            while (true)
            {
                SELLEZOTask task = next();
                if (task == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                try
                {
                    // Exceptions are logged, so one failing task does not end its worker thread.
                    task.runImm();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("SELLEZOQueue.work", e.Message);
                }
            }
        }
    }
}
