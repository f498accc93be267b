/*
 * Represents one monitored host: its config, discovered Redfish resources and actions, results,
 * alerts, and the current state object that drives polling. mutState serializes execute, monitor,
 * maintenance, the state getter and every state's OnResult, so state changes and command handling
 * do not interleave. States switch through ChangeState, which cancels the old state and runs the
 * new one's main. A .NET Mutex can be re-acquired by the thread that owns it, so ChangeState may
 * be reached while mutState is already held.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Threading;
using System.Text.RegularExpressions;

namespace Eldeto.Redfish.Connector
{
    public class SELLEZOHost
    {

        HostConfig _cfg;
        string _mel = "";
        bool _melExpand = false;
        string _hel = "";
        bool _helExpand = false;

        /// <summary>
        /// Starts in MaintenanceState so that monitor, which acts only from Absent or Maintenance,
        /// can begin the check.
        /// </summary>
        SELLEZOHostState _state = new MaintenanceState();
        string _hostname = "";
        string _uid = "Off";
        string _intrusion = "N/A";
        string _sku = "";
        string _pks = "";

        //-- methods
        public string mel { get { return _mel; } set { _mel = value; } }
        public bool melExpand { get { return _melExpand; } set { _melExpand = value; } }
        public string hel { get { return _hel; } set { _hel = value; } }
        public bool helExpand { get { return _helExpand; } set { _helExpand = value; } }

        public HostConfig cfg { get { return _cfg; } }

        public string state
        {
            get { 
                mutState.WaitOne();
                try
                {
                    // Packs name and message with a semicolon, for example
                    // CheckRFServiceState;Check redfish service failure 3.
                    return _state.name() + ";" + _state.message();
                }
                finally
                {
                    mutState.ReleaseMutex();
                }
        } }

        public string hostname
        {
            get { return _hostname; }
            set {
                // An empty value is replaced by the connection string rather than stored.
                if (value.Equals(""))
                    value = _cfg.connectionString;

                string old = _hostname;
                if (old != value)
                {
                    _hostname = value;
                }
            }
        }

        public string uid
        {
            get { return _uid; }
            set {
                string old = _uid;
                if (old != value)
                {
                    _uid = value;
                }
            } }

        public string intrusion
        {
            get { return _intrusion; }
            set
            {
                string old = _intrusion;
                if (old != value)
                {
                    _intrusion = value;
                }
            }
        }
        public string sku
        {
            get { return _sku; }
            set
            {
                string old = _sku;
                if (old != value)
                {
                    _sku = value;
                }
            }
        }
        public string pks
        {
            get { return _pks; }
            set
            {
                string old = _pks;
                if (old != value)
                {
                    _pks = value;
                }
            }
        }

        /// <summary>
        /// resultPool collects results from OnResult, and from the GET that follows each PATCH in
        /// execute.
        /// </summary>
        public SELLEZOResultPool resultPool = new SELLEZOResultPool();
        /// <summary>
        /// resources and actions are filled by DeepState from the cache files. execute and the
        /// states look entries up by Redfish type.
        /// </summary>
        public rfResources resources = new rfResources();
        public rfResources actions = new rfResources();
        public SELLEZOAlerts alerts = new SELLEZOAlerts();
        public Mutex mutState = new Mutex();

        public SELLEZOHost(HostConfig cfg)
        {
            _cfg = cfg;
        }

        /// <summary>
        /// A state with the same name as the current one is ignored, so a repeated request does not
        /// restart it. Otherwise the old state is cancelled first, which makes its OnResult drop
        /// late results. The new state is then bound to this host and its main runs.
        /// </summary>
        public void ChangeState(SELLEZOHostState state)
        {
            if (_state.name().Equals(state.name()))
                return;

            _state.cancel();
            _state = state;
            _state.SetHost(this);
            _state.create();

        }

        public string execute(string cmdstring)
        {
            mutState.WaitOne();
            try
            {
                string result = "";
                // Commands arrive as name;argument. For example, setFanMode;Full gives cmd
                // setFanMode and mode Full in cmds[1].
                string[] cmds = Regex.Split(cmdstring, ";");
                string cmd = cmds[0];
                switch (cmd)
                {
                    // Queries return the cached value only in MonitoringState. In any other state,
                    // or for an unknown command, the result stays empty.
                    case "getPKs":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            result = _pks;
                        }
                        break;
                    case "getUID":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            result = _uid;
                        }
                        break;
                    case "getIntrusion":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            result = _intrusion;
                        }
                        break;
                    case "coldReset":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            ChangeState(new ColdResetState());                         
                        }
                        break; 
                    // deep works in any state and forces fresh discovery, ignoring the cached
                    // resource files.
                    case "deep":
                        ChangeState(new DeepState(true));
                        break;
                    case "setFanMode":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            string mode = cmds[1];
                            List<rfResource> rss = resources.getResources("#FanMode.FanMode");
                            // Without a discovered fan mode resource, the command does nothing and
                            // returns empty.
                            if (rss.Count == 0) break;
                            rfResource rs = rss[0];

                            PayloadFanMode mm = new PayloadFanMode();
                            mm.Mode = mode;
                            string jsonString = new JavaScriptSerializer().Serialize(mm);
                            
                            //--PATCH
                            ICommand cd = CommmandFactory.HttpPatchBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, jsonString, cfg.credential);                            
                            // The PATCH result is not kept. The GET that follows reads the
                            // resource back, and its result goes to resultPool under the command's
                            // key.
                            cd.Execute();

                            //--GET
                            ICommand cc = CommmandFactory.HttpGetBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, cfg.credential);
                            SELLEZOResult ccResult = cc.Execute();
                            resultPool.add(cc.key(), ccResult);
                                                        
                        }
                        break;
                    case "locateUID":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            
                            string indicatorLED = cmds[1]; 
                            List<rfResource> rss = resources.getResources("#ComputerSystem.ComputerSystem");
                            if (rss.Count == 0) break;
                            rfResource rs = rss[0];
                         
                            PayloadUIDLocate mm = new PayloadUIDLocate();
                            mm.IndicatorLED = indicatorLED;
                            string jsonString = new JavaScriptSerializer().Serialize(mm);
                            
                            //--PATCH
                            ICommand cd = CommmandFactory.HttpPatchBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, jsonString, cfg.credential);
                            cd.Execute();

                            //--GET
                            ICommand cc = CommmandFactory.HttpGetBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, cfg.credential);
                            SELLEZOResult ccResult = cc.Execute();
                            resultPool.add(cc.key(), ccResult);                            
                        }
                        break;
                    case "resetIntrusion":
                        if (_state.name().Equals("MonitoringState") == true)
                        {
                            List<rfResource> rss = resources.getResources("#Chassis.Chassis");
                            if (rss.Count == 0) break;
                            rfResource rs = rss[0];
                            // Writes the intrusion sensor back to Normal on the first chassis
                            // resource.
                            string jsonString = @"{""PhysicalSecurity"":{""IntrusionSensor"":""Normal""}}";
                            ICommand rp = CommmandFactory.HttpPatchBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, jsonString, cfg.credential);
                            rp.Execute();

                            //--GET
                            ICommand cc = CommmandFactory.HttpGetBasicCommand(cfg.connectionString, rs.oid, rs.otypeUnversioned, cfg.credential);
                            SELLEZOResult ccResult = cc.Execute();
                            resultPool.add(cc.key(), ccResult);                              
                        }
                        break;
                    default:
                        break;
                }
                return result;
            }
            finally
            {
                mutState.ReleaseMutex();
            }
        }

        public void monitor()
        {
            mutState.WaitOne();
            try
            {
                // Only a host that is absent or in maintenance starts a fresh Redfish check. A
                // host in any other state is left alone.
                if (_state.name().Equals("AbsentState")==true ||
                    _state.name().Equals("MaintenanceState")==true)
                {
                    ChangeState(new CheckRFServiceState());
                }
            }
            finally
            {
                mutState.ReleaseMutex();
            }

        }

        public void maintenance()
        {
            mutState.WaitOne();
            try
            {
                // Entering MaintenanceState cancels the current state. MaintenanceState's main is
                // empty, so no new tasks are scheduled.
                ChangeState(new MaintenanceState());
            }
            finally
            {
                mutState.ReleaseMutex();
            }

        }

        //-- Help class --
        public class PayloadFanMode
        {
            /// <summary>
            /// The field name becomes the JSON key, so the PATCH body is {"Mode":value}.
            /// </summary>
            public string Mode;
        }

        public class PayloadUIDLocate
        {
            /// <summary>
            /// Serialized as {"IndicatorLED":value} for the ComputerSystem PATCH.
            /// </summary>
            public string IndicatorLED;
        }

    }
}
