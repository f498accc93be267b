/*
 * Implements the per-host state machine that checks a Redfish service, discovers its resources,
 * and handles cold reset and an unreachable host. Each state builds commands, wraps them in
 * SELLEZOTask objects with OnResult as the callback, and queues them on SELLEZOQueue. OnResult
 * takes the host's mutState, records the result, and dispatches by key prefix to the state's
 * handlers, which usually call _host.ChangeState. The usual path is CheckRFServiceState, then
 * DeepState, then CheckLicenseState. Repeated ping failures lead to AbsentState, which polls
 * slowly until the service answers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using com.Eldeto.Log;
using System.IO;
using System.Web;

namespace Eldeto.Redfish.Connector
{
    public abstract class SELLEZOHostState
    {
        protected SELLEZOHost _host;

        protected int _maxRetry = 3;
        protected int _retryCount = 0;
        protected string _health = "";
        protected string _message = "";
        /// <summary>
        /// MinValue marks a state whose main has not run yet; create relies on it.
        /// </summary>
        protected DateTime _dt = DateTime.MinValue;
        public abstract string name();
        protected abstract void main();

        public void SetHost(SELLEZOHost host)
        {
            _host = host;
        }

        public string health()
        {
            return _health;
        }

        public string message()
        {
            return _message;
        }

        public DateTime dt { get { return _dt; } }

        public void create()
        {
            // Guards against running main twice if create is called again on the same object.
            if(_dt == DateTime.MinValue)
            {
                _dt = DateTime.UtcNow;
                main();
            }
        }

        /// <summary>
        /// Set by ChangeState when this state is replaced. Tasks already queued still call
        /// OnResult, which then discards their results.
        /// </summary>
        bool _cancelled = false;
        public void cancel()
        {
            _cancelled = true;
        }

        protected virtual void pingResult(string ip, SELLEZOResult result) { }
        protected virtual void rmcpResult(string ip, SELLEZOResult result) { }
        protected virtual void deepResult(string ip, SELLEZOResult result) { }
        protected virtual void httpResult(string ip, string method, string oid, SELLEZOResult result) { }

        public void OnResult(string key, SELLEZOResult result)
        {
            _host.mutState.WaitOne();
            try
            {
                
                // Returns before recording, so results for a replaced state are neither pooled nor
                // handled. The finally still releases the mutex.
                if (_cancelled) return;
                _host.resultPool.add(key, result);
                string[] cmds = Regex.Split(key, ";");
                string cmd = cmds[0];
                switch (cmd)
                {
                    case "PING":
                        string ipPING = cmds[1];
                        pingResult(ipPING, result);
                        break;
                    case "RMCP":
                        string ipRMCP = cmds[1];
                        rmcpResult(ipRMCP, result);
                        break;
                    case "DEEP":
                        string ipDeep = cmds[1];
                        deepResult(ipDeep, result);
                        break;
                    case "HTTP":
                        string ipHTTP = cmds[1];
                        string method = cmds[2];
                        string oid = cmds[3];
                        httpResult(ipHTTP, method, oid, result);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A malformed key or a failing handler is logged here instead of propagating to
                // the task that delivered the result.
                MyLog.writeLog("SELLEZOHostState.OnResult", ex.Message);
            }
            finally
            {
                _host.mutState.ReleaseMutex();
            }
        }

        /// <summary>
        /// Queues a GET for every known resource of the given type. Returns false and queues
        /// nothing when none is known.
        /// </summary>
        public bool rfFetchByType(string otype, int priority = 0, int delaySec = -1, string param = "")
        {
            List<rfResource> rss = _host.resources.getResources(otype);
            if (rss.Count == 0)
            {
                return false;
            }

            foreach (rfResource rs in rss)
            {
                scheduleTask(rs.oid, rs.otypeUnversioned, priority, delaySec, param);
            }

            return true;
        }

        public void scheduleTask(string oid, string otype, int priority, int delaySec = -1, string param = "")
        {
            ICommand cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, oid, otype, _host.cfg.credential, param);
            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, priority, delaySec);
            // Each fetch task is set to allow five retries.
            task.maxRetry = 5;
            SELLEZOQueue.AddTask(task);
        }

    }

    /// <summary>
    /// Idle state: main schedules nothing, so the host stays quiet until monitor or another command
    /// moves it on.
    /// </summary>
    class MaintenanceState : SELLEZOHostState
    {
        public override string name() { return this.GetType().Name; }

        protected override void main()
        {
            
        }
    }

    class ColdResetState : SELLEZOHostState
    {
        public override string name() { return this.GetType().Name; }
        int pingSuccess = 0;
        int pingFailure = 0;
        protected override void main()
        {
            // Without a discovered Manager.Reset action, an alert is raised and the host returns
            // to MonitoringState without resetting.
            List<rfResource> rss = _host.actions.getResources("#Manager.Reset");
            if (rss.Count == 0)
            {
                _host.alerts.add("Cold reset failed. (Reset action not found)");
                _host.ChangeState(new MonitoringState());
                return;
            }

            rfResource rs = rss[0];

            
            // The reset action is posted with an empty JSON body at high priority.
            string jsonString = @"{}";
            ICommand cc = CommmandFactory.HttpPostBasicCommand(_host.cfg.connectionString, rs.oid, rs.otypeUnversioned, jsonString, _host.cfg.credential);
            SELLEZOTask coldRequestTask = new SELLEZOTask(cc, OnResult, Constants.TASK_PRIORITY_HIGH);
            SELLEZOQueue.AddTask(coldRequestTask);            
        }

        protected override void httpResult(string ip, string method, string oid, SELLEZOResult result)
        {
            // Dispatch is by the Redfish type carried on the result, not by oid.
            switch (result.type)
            {
                case "#Manager.Reset":
                    // A 200 reply means the reset was accepted, and polling of the service root
                    // begins with a 5 second timeout. Any other outcome returns the host to
                    // MonitoringState.
                    if (result.state == Constants.TASK_DONE && result.code == 200)
                    {
                        //-- re-ping
                        rfResource rs = new rfResource();
                        rs.otype = "#ServiceRoot.ServiceRoot";
                        rs.oid = "/redfish/v1";

                        ICommand cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, rs.oid, rs.otypeUnversioned, _host.cfg.credential);
                        SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH, -1);
                        task.timeout = 5;//-- waiting for reset, so change to 5 seconds
                        SELLEZOQueue.AddTask(task);
                    }
                    else
                    {
                        _host.ChangeState(new MonitoringState());
                    }                    
                    break;
                case "#ServiceRoot.ServiceRoot":
                    if (result.state == Constants.TASK_DONE && result.code == 200)
                    {
                        // Once the service root answers, discovery restarts without force, so
                        // valid cached resource files are reused.
                        pingSuccess++;
                        pingFailure = 0;

                        //-- Heal state, no need to rebuild redfish api to http. 
                        _host.ChangeState(new DeepState(false));
                    }
                    else
                    {
                        pingSuccess = 0;
                        pingFailure++;
                        // Failures count consecutively and reset on success. The 31st failure in a
                        // row gives up and marks the host absent.
                        if(pingFailure > 30)
                        {
                            _host.ChangeState(new AbsentState("Redfish service not found"));
                            return;
                        }
                        
                        {
                            //-- re-ping
                            rfResource rs = new rfResource();
                            rs.otype = "#ServiceRoot.ServiceRoot";
                            rs.oid = "/redfish/v1";

                            ICommand cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, rs.oid, rs.otypeUnversioned, _host.cfg.credential);
                            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH, -1);
                            task.timeout = 5;//-- waiting for reset, so change to 5 seconds
                            SELLEZOQueue.AddTask(task);
                        }
                    }
                    break;
                default:
                    break;
            }



        }

    }

    /// <summary>
    /// Slow polling state for a host whose Redfish service does not answer; its message records
    /// why.
    /// </summary>
    class AbsentState : SELLEZOHostState
    {
        ICommand cmd;
        public AbsentState(string message)
        {
            try
            {
                // The poll interval comes from the MonitoringState section of the ini file. A
                // value that does not parse gives 600 seconds, and anything under 300 is raised to
                // 300 (for example, 120 becomes 300). If the read throws, the field keeps 600 from
                // its initializer.
                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalPing"), out intervalPing))
                    intervalPing = 600;
                if (intervalPing < 300)
                    intervalPing = 300;
            }
            catch (Exception ex)
            {
                MyLog.writeLog("SELLEZOHostStates.AbsentState", ex.Message);
            }
            _message = message;
        }

        public override string name() { return this.GetType().Name; }
        int intervalPing = 600;
        protected override void main()
        {
            rfResource rs = new rfResource();
            rs.otype = "#ServiceRoot.ServiceRoot";
            rs.oid = "/redfish/v1";

            cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, rs.oid, rs.otypeUnversioned, _host.cfg.credential);
            // Low priority task that receives intervalPing as its delay argument.
            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_LOW, intervalPing);
            task.timeout = 5;//-- waiting for reset, so change to 5 seconds
            SELLEZOQueue.AddTask(task);
            
            
        }

        protected override void httpResult(string ip, string method, string oid, SELLEZOResult result)
        {
            switch (result.type)
            {
                case "#ServiceRoot.ServiceRoot":
                    if (result.state == Constants.TASK_DONE && result.code == 200)
                    {
                       //-- Heal state, no need to rebuild redfish api to http. 
                        _host.ChangeState(new CheckRFServiceState());
                    }
                    else
                    {
                        // The same command object is reused for every retry. A 200 reply instead
                        // moves the host to CheckRFServiceState to start over.
                        SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_LOW, intervalPing);
                        task.timeout = 5;//-- waiting for reset, so change to 5 seconds
                        SELLEZOQueue.AddTask(task);
                    }
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Checks that /redfish/v1 answers before discovery is attempted.
    /// </summary>
    class CheckRFServiceState : SELLEZOHostState
    {
        ICommand cmd;
        public override string name() { return this.GetType().Name; }
        int pingSuccess = 0;
        int pingFailure = 0;
        protected override void main()
        {
            rfResource rs = new rfResource();
            rs.otype = "#ServiceRoot.ServiceRoot";
            rs.oid = "/redfish/v1";

            cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, rs.oid, rs.otypeUnversioned, _host.cfg.credential);
            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH, -1);
            task.timeout = 5;//-- waiting for reset, so change to 5 seconds
            SELLEZOQueue.AddTask(task);
        }

        protected override void httpResult(string ip, string method, string oid, SELLEZOResult result)
        {
            switch (result.type)
            {

                case "#ServiceRoot.ServiceRoot":
                    if (result.state == Constants.TASK_DONE && result.code == 200)
                    {
                        pingSuccess++;
                        pingFailure = 0;

                        //-- Heal state, no need to rebuild redfish api to http. 
                        _host.ChangeState(new DeepState(false));
                    }
                    else
                    {
                        pingSuccess = 0;
                        pingFailure++;
                        // The 11th consecutive failure moves the host to AbsentState. Before that,
                        // each failure updates the message, for example Check redfish service
                        // failure 3, and requeues the same command with delay -1.
                        if (pingFailure > 10)
                        {
                            _host.ChangeState(new AbsentState("Redfish service not found"));
                            return;
                        }

                        _message = "Check redfish service failure " + pingFailure.ToString();
                        
                        //-- trying again.
                        SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH, -1);
                        SELLEZOQueue.AddTask(task);
                    }
                    break;
                default:
                    break;
            }
        }

    }

    /// <summary>
    /// Loads Redfish resources and actions for the host from per-host cache files. A deep discovery
    /// runs instead when forced, or when the cache is missing or incomplete.
    /// </summary>
    class DeepState : SELLEZOHostState
    {
        public override string name() { return this.GetType().Name; }

        Mutex mut = new Mutex();
        string resfile;
        string actfile;
        bool _force = false;
        public DeepState(bool force = false)
        {
            _force = force;
        }

        /// <summary>
        /// The cache counts as valid only when both files exist and the resources file holds at
        /// least one ComputerSystem entry. It is loaded into a scratch rfResources, so the host's
        /// own lists are untouched.
        /// </summary>
        bool checkResource()
        {
            if (File.Exists(resfile) && File.Exists(actfile))
            {
                rfResources resources = new rfResources();
                resources.load(resfile);
                List<rfResource> rss = resources.getResources("#ComputerSystem.ComputerSystem");
                if (rss.Count == 0)
                {
                    return false;
                }
            }
            else 
            { 
                return false; 
            } 
            return true;
        }

        protected override void main()
        {
            resfile = Path.Combine(MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(_host.cfg.connectionString.Replace('.', '_')) + ".resources");
            actfile = Path.Combine(MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(_host.cfg.connectionString.Replace('.', '_')) + ".actions");

            if (_force == false && checkResource() == true)
            {
                _host.resources.load(resfile);
                _host.actions.load(actfile);
                _host.ChangeState(new CheckLicenseState());
                return;
            }
            
            _force = false;

            // Empty .discovering marker files are created next to both cache files before the deep
            // command is queued.
            File.WriteAllText(resfile + ".discovering", string.Empty);
            File.WriteAllText(actfile + ".discovering", string.Empty);

            ICommand cmd = CommmandFactory.GetDEEPCommand(_host.cfg.connectionString, _host.cfg.credential);
            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH);
            SELLEZOQueue.AddTask(task);
        }

        protected override void deepResult(string ip, SELLEZOResult result)
        {
            // Any task state other than done marks the host absent. A done task is checked by
            // rereading the cache files, and a cache without a ComputerSystem entry also marks the
            // host absent.
            if (result.state != Constants.TASK_DONE)
            {
                _host.ChangeState(new AbsentState("Host " + ip + " deep resource failed."));
            }
            else
            {
                if (checkResource() == true)
                {
                    _host.resources.load(resfile);
                    _host.actions.load(actfile);
                    _host.ChangeState(new CheckLicenseState());
                }
                else
                {
                    _host.ChangeState(new AbsentState("Host " + ip + " deep finish,but no ComputerSystem resource found."));
                }
            }
        }
    }
}
