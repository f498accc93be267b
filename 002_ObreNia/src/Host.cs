/*
 * Tracks one managed host by polling its state and Redfish resources through a shared IPC client,
 * and turns the JSON replies into UI-facing properties, FRU data and log tables. monitor()
 * attaches a DispatcherTimer tick that asks the IPC client for the host's state machine state,
 * maps it to a State, and in MonitoringState loads the resource and action catalogs once and then
 * fetches chosen resource types. Each fetch goes through rfFetchByRes, which unwraps the result
 * envelope and hands it to FetchCallback. FetchCallback updates the fields and raises change
 * events. maintenance() sets a non-monitoring mode, so later callbacks are ignored, and stops the
 * timer. Three mutexes keep mode changes, timer work and callback handling from interleaving.
 */
using System;
using System.Net;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.Eldeto.JsonObject; 
using System.Text.RegularExpressions;
using System.Collections;
using com.Eldeto.Log;
using Eldeto.Redfish.Connector;
using System.Web.Script.Serialization;

namespace ObreNia
{
    /// <summary>
    /// Per-host model. Each setter raises OnCellChanged or OnStateChanged only when the stored
    /// value actually changes, so repeated identical poll results do not spam the UI.
    /// </summary>
    public class Host
    {
        private bool _visible;
        private State _state;
        /// <summary>
        /// Catalog of fetchable resources keyed by unique oid. It is filled from the resdata JSON,
        /// and #Manager.Reset actions are also mirrored into it by addAction.
        /// </summary>
        public List<rfResource> rfResources = new List<rfResource>();
        /// <summary>
        /// Catalog of invokable actions, deduplicated by oid in the same way as rfResources.
        /// </summary>
        public List<rfResource> rfActions = new List<rfResource>();

       

        /// <summary>
        /// modeMut guards opMode and attaching or detaching the tick handler. rfMut serializes
        /// FetchCallback. timerMut keeps a timer tick and setRefreshing from running their fetch
        /// sequences at the same time. Mutex is re-entrant for the owning thread, so nested fetches
        /// from inside a tick do not deadlock.
        /// </summary>
        Mutex modeMut = new Mutex();
        Mutex rfMut = new Mutex();
        Mutex timerMut = new Mutex();

        private string _ip = "";
        public string ip
        {
            get
            {
                 return _ip;
            }
        }

        public bool visible
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
            }
        }
    
        /// <summary>
        /// Builds a fresh Asset snapshot from the current field values on every read; later changes
        /// to the host are not reflected in an Asset already obtained.
        /// </summary>
        public Asset asset
        {
            get
            {
                return new Asset(_ip, state, hostname, sku, pks, uid, intrusion);
            }
        }

        /// <summary>
        /// fru, melTable and helTable are filled in place by FetchCallback: FRU fields are
        /// overwritten per reply, while log records are appended.
        /// </summary>
        public FRU fru = new FRU();
        public MELTable melTable = new MELTable();
        public HELTable helTable = new HELTable();

        /// <summary>
        /// Raised synchronously from setters and FetchCallback on whichever thread does the update.
        /// </summary>
        public event EventHandler<State> OnStateChanged;
        public event EventHandler<CellRecord> OnCellChanged;
        public event EventHandler<string> OnDebugMessage;
        public event EventHandler<SELLEZOResult> OnResourceUpdated;

        Mutex stateMut = new Mutex();
        /// <summary>
        /// The setter runs under stateMut and fires OnStateChanged only when the new value differs
        /// by State's != operator. Ticks assign newly constructed State objects, so how often the
        /// event fires depends on how State defines that comparison.
        /// </summary>
        public State state
        {
            get
            {
                return _state;
            }
            set
            {
                stateMut.WaitOne();
                try
                {
                    if (_state != value)
                    {
                        _state = value;
                        OnStateChanged(this, value);
                    }
                }
                finally
                {
                    stateMut.ReleaseMutex();
                }
            }
        }

        public void debugMessage(string message)
        {
        }

        string _hostname = "";
        /// <summary>
        /// Host name shown in the HOSTNAME cell.
        /// </summary>
        public string hostname
        {
            get
            {
                return _hostname;
            }
            set
            {
                // The placeholders null, "Unknown" and "N/A" all collapse to "", so a host
                // reporting any of them shows an empty cell and raises no event if it was already
                // empty.
                if(value == null)
                    value = "";
                if (value.Equals("Unknown"))
                    value = "";
                if (value.Equals("N/A"))
                    value = "";

                if (_hostname != value)
                {
                    _hostname = value;
                    OnCellChanged(this, new CellRecord(_ip, "HOSTNAME", value));
                }
            }
        }
        /// <summary>
        /// UID indicator text. It starts as "Off", which monitor() also resets it to; it is filled
        /// from the ComputerSystem IndicatorLED property.
        /// </summary>
        string _uid = "Off";
        public string uid
        {
            get
            {
                return _uid;
            }
            set
            {
                if (_uid != value)
                {
                    _uid = value;
                    OnCellChanged(this, new CellRecord(_ip, "UID", value));
                }
            }
        }
        /// <summary>
        /// Chassis intrusion sensor text. "N/A" is used whenever the Chassis reply lacks
        /// PhysicalSecurity or IntrusionSensor.
        /// </summary>
        string _intrusion = "N/A";
        public string intrusion
        {
            get
            {
                return _intrusion;
            }
            set
            {
                if (_intrusion != value)
                {
                    _intrusion = value;
                    OnCellChanged(this, new CellRecord(_ip, "INTRUSION", value));
                }
            }

        }
        string _sku = "";
        public string sku
        {
            get
            {
                return _sku;
            }
            set
            {
                if (_sku != value)
                {
                    _sku = value;
                    OnCellChanged(this, new CellRecord(_ip, "SKU", value));
                }
            }
        }
        string _pks = "";
        public string pks
        {
            get
            {
                return _pks;
            }
            set
            {
                if (_pks != value)
                {
                    _pks = value;
                    OnCellChanged(this, new CellRecord(_ip, "PKs", value));
                }
            }
        }
       
        /// <summary>
        /// Shared IPC client. Every host sends state queries, Redfish GETs and commands through it,
        /// addressed by _ip.
        /// </summary>
        IPCClient ipcClient = IPCClient.GetInstance();
        /// <summary>
        /// Either "monitoring" or "maintenance". FetchCallback only applies results while the value
        /// is "monitoring".
        /// </summary>
        string opMode = "";
        /// <summary>
        /// Polling timer. Its interval is reset to _intervalSec after every tick, but monitor, deep
        /// and bmcColdReset set it to 1 ms to force an almost immediate tick.
        /// </summary>
        public DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Starts in a Busy state by writing the field directly, so no OnStateChanged event fires
        /// during construction.
        /// </summary>
        public Host(string ip)
        {
            _ip=ip;
            _state = new State(_ip, "Busy", "", "");
        }

        /// <summary>
        /// Stops polling by switching to maintenance mode and detaching the tick handler when the
        /// object is finalized.
        /// </summary>
        ~Host()
        {
            maintenance();
        }

        /// <summary>
        /// Registers a resource unless one with the same oid already exists. It returns false for a
        /// duplicate, and the first registered type for that oid is kept.
        /// </summary>
        public bool addResource(string oid, string otype)
        {
            if (rfResources.Where(res => res.oid.Equals(oid)).ToList().Count > 0)
            {
                return false;
            }
            rfResource r = new rfResource();
            r.oid = oid;
            r.otype = otype;
            rfResources.Add(r);
            return true;

        }

        /// <summary>
        /// With no argument, returns a copy of the whole catalog. Otherwise it matches
        /// otypeUnversioned exactly, so the result may contain several resources, for example every
        /// Chassis instance. The returned list is a new list, so callers may modify it without
        /// changing rfResources.
        /// </summary>
        public List<rfResource> getResource(string otype="")
        {
            if(otype.Equals(""))
            {
                return rfResources.Select(res => res).ToList();
            }
            else
            {
                return rfResources.Where(res => res.otypeUnversioned.Equals(otype)).ToList();
            }
        }

        /// <summary>
        /// Same duplicate rule as addResource, but applied to rfActions.
        /// </summary>
        public bool addAction(string oid, string otype)
        {
            if (rfActions.Where(res => res.oid.Equals(oid)).ToList().Count > 0)
            {
                return false;
            }
            rfResource r = new rfResource();
            r.oid = oid;
            r.otype = otype;
            // A #Manager.Reset action is also added to rfResources, so
            // getResource("#Manager.Reset") can find it alongside ordinary resources.
            if (r.otypeUnversioned.Equals("#Manager.Reset"))
            {
                rfResources.Add(r);
            }
            rfActions.Add(r);
            return true;
        }

        /// <summary>
        /// Same filtering as getResource, applied to the action catalog.
        /// </summary>
        public List<rfResource> getAction(string otype = "")
        {
            if (otype.Equals(""))
            {
                return rfActions.Select(res => res).ToList();
            }
            else
            {
                return rfActions.Where(res => res.otypeUnversioned.Equals(otype)).ToList();
            }
        }

        string _resdata = "";
        /// <summary>
        /// JSON catalog of the host's resources, a flat object mapping each oid to its type.
        /// Assigning it registers every entry through addResource.
        /// </summary>
        public string resdata
        {
            get
            {
                return _resdata;
            }
            set
            {
                // Empty or unchanged input is ignored. The tick therefore calls getResources only
                // while this is still "", and the catalog is loaded once per host.
                if (value.Equals(""))
                    return;
                if (_resdata.Equals(value))
                    return;
                 var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                Dictionary<string,string> dic = new Dictionary<string, string>();
                // Expects a flat string-to-string object such as {"/redfish/v1/Chassis/1":
                // "<type>"}. If deserialization throws, _resdata stays "" and the next
                // MonitoringState tick asks again.
                dic = serializer.Deserialize<Dictionary<string, string>>(value);
                foreach (KeyValuePair<string,string> kv in dic)
                {
                    addResource(kv.Key, kv.Value);
                }
                // Stored only after all entries are registered, so the unchanged-value check above
                // reflects a completed load.
                _resdata = value;
            }
        }

        string _actdata = "";
        /// <summary>
        /// Action catalog counterpart of resdata. It has the same empty and unchanged rules and
        /// registers entries through addAction.
        /// </summary>
        public string actdata
        {
            get
            {
                return _actdata;
            }
            set
            {
                if (value.Equals(""))
                    return;
                if (_actdata.Equals(value))
                    return;
                var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic = serializer.Deserialize<Dictionary<string, string>>(value);
                foreach (KeyValuePair<string, string> kv in dic)
                {
                    addAction(kv.Key, kv.Value);
                }
                _actdata = value;
            }
        }

        /// <summary>
        /// Switches to monitoring, resets the displayed fields to their initial values, and starts
        /// the polling timer. Each call attaches _timer_Tick, so it should be paired with
        /// maintenance(), which detaches it.
        /// </summary>
        public void monitor()
        {
            modeMut.WaitOne();
            try
            {
                opMode = "monitoring";
                state = new State(_ip, "Busy", "", "");
                hostname = "";
                uid = "Off";
                intrusion = "N/A";
                pks = "";
                sku = "";

                try
                {
                    // The interval comes from the RFInterval key in the Config section and is
                    // raised to at least 30 seconds: "10" becomes 30 and "45" stays 45. If reading
                    // or converting throws, the error is logged and the previous _intervalSec, 60
                    // by default, is kept.
                    _intervalSec = Convert.ToInt32(MyLog.ReadIni("Config", "RFInterval"));
                    if(_intervalSec < 30)
                    {
                        _intervalSec = 30;
                    }
                }
                catch(Exception ex)
                {
                    MyLog.writeLog("ModAssetList.monitor() " , ex.Message);
                }
                  
                
                // A 1 ms first interval makes the first poll run almost at once. _timer_Tick then
                // replaces the interval with _intervalSec.
                _timer.Tick += new EventHandler(_timer_Tick);
                _timer.Interval = TimeSpan.FromSeconds(0.001);
                _timer.Start();
            }
            finally
            {
                modeMut.ReleaseMutex();
            }
        }

       

        /// <summary>
        /// Changing opMode first makes FetchCallback drop any results that arrive afterwards.
        /// Stopping the timer and detaching the handler then ends polling until monitor() is called
        /// again.
        /// </summary>
        public void maintenance()
        {
            modeMut.WaitOne();
            try
            {
                opMode = "maintenance";
                _timer.Stop();
                // Removing a new delegate for the same method and target detaches the handler that
                // monitor() attached.
                _timer.Tick -= new EventHandler(_timer_Tick);
            }
            finally
            {
                modeMut.ReleaseMutex();
            }
        }

        bool _selected = false;
        /// <summary>
        /// True while the host is selected for detailed refresh. setRefreshing(true, ...) sets it
        /// and setRefreshing(false) clears it.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _selected;
            }
        }
        int _colIndex = 0;
        int _tabIndex = 0;
        /// <summary>
        /// Selects or deselects the host for detailed views. A colIndex or tabIndex of -1 keeps the
        /// previously stored value. On selection it fetches the tab's resource types at once
        /// instead of waiting for the next tick.
        /// </summary>
        public void setRefreshing(bool OnOff, int colIndex = -1, int tabIndex = -1)
        {   
            timerMut.WaitOne();
            try
            {
                _selected = OnOff;
                if(colIndex != -1)
                {
                    _colIndex = colIndex;
                }
                if(tabIndex != -1)
                {
                    _tabIndex = tabIndex;
                }

                // Example: setRefreshing(true, -1, 3) fetches Sensor, Power and Thermal now. Later
                // MonitoringState ticks keep refetching tab 3 types while selected. Tabs 0 and 1
                // are fetched only here, on selection, and not on ticks.
                if (_selected)
                {
                    switch (_tabIndex)
                    {
                        case 0:
                            rfFetchByType("#ServiceRoot.ServiceRoot");
                            rfFetchByType("#Manager.Manager");
                            break;
                        case 1:
                            rfFetchByType("#Processor.Processor");
                            rfFetchByType("#Memory.Memory");
                            break;
                        case 2:
                            rfFetchByType("#Power.Power");
                            break;
                        case 3:
                            rfFetchByType("#Sensor.Sensor");
                            rfFetchByType("#Power.Power");
                            rfFetchByType("#Thermal.Thermal");
                            break;
                        case 4:
                        case 5:
                            break;
                        default:
                            break;
                    }
                }
            }
            finally
            {
                timerMut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Polling period in seconds, applied when a tick finishes. A value set here takes effect
        /// after the next tick, and monitor() overwrites it from configuration.
        /// </summary>
        int _intervalSec = 60;
        public int intervalSec
        {
            get
            {   
                return _intervalSec;
            }
            set
            {
                _intervalSec = value;
            }
        }

        /// <summary>
        /// Runs one poll cycle under timerMut. It stops the timer first so a slow IPC round trip
        /// cannot overlap with the next tick, and the finally block always re-arms it with
        /// _intervalSec.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            timerMut.WaitOne();
            try
            {
                _timer.Stop();
                // An invisible host skips all IPC work, but the finally block still restarts the
                // timer, so polling resumes once visible is set again.
                if(!visible)
                    return;

                // The state reply is "<state>;<info>". Splitting on ';' puts the state machine
                // name in results[0] and the detail text in results[1], and a reply without a ';'
                // has no results[1].
                string[] results = Regex.Split(ipcClient.getHostState(_ip), ";");
                string smState = results[0];
                string info = results[1];

                switch (smState)
                {
                    // MaintenanceState, the transitional states and unrecognised names all show
                    // the state name as the message. Only AbsentState shows the info text from the
                    // reply instead.
                    case "MaintenanceState":
                        {
                            state = new State(_ip, "Absent", "", smState);
                        }
                        break;
                    case "ColdResetState":
                    case "CheckRFServiceState":
                    case "DeepState":
                    case "CheckLicenseState":
                    case "SystemHealthState":
                        {
                            state = new State(_ip, "Busy", "", smState);
                        }
                        break;
                    case "AbsentState":
                        {
                            state = new State(_ip, "Absent", "", info);
                        }
                        break;
                    // Only a monitored host is queried for data. PKs are read every tick, the
                    // catalogs are fetched until they load, and the always-on types are refreshed
                    // before the tab-specific ones.
                    case "MonitoringState":
                        {
                            pks = ipcClient.execute(_ip,"getPKs");
                            if (resdata.Equals(""))
                            {
                                resdata = ipcClient.getResources(_ip);
                            }

                            if (actdata.Equals(""))
                            {
                                actdata = ipcClient.getActions(_ip);
                            }

                            // Types missing from the catalog are skipped by rfFetchByType, which
                            // returns false for them, so a host lacking FanMode still gets its
                            // other fields refreshed.
                            rfFetchByType("#ComputerSystem.ComputerSystem");
                            
                            rfFetchByType("#FanMode.FanMode");
                            rfFetchByType("#EthernetInterface.EthernetInterface");
                            rfFetchByType("#Chassis.Chassis");
                            // Only Power, Sensor and Thermal are refreshed periodically for the
                            // selected tab. Other tabs rely on the single fetch made in
                            // setRefreshing.
                            if (_selected)
                            {
                                switch (_tabIndex)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        break;
                                    case 2:
                                        rfFetchByType("#Power.Power");
                                        break;
                                    case 3:
                                        rfFetchByType("#Sensor.Sensor");
                                        rfFetchByType("#Power.Power");
                                        rfFetchByType("#Thermal.Thermal");
                                        break;
                                    case 4:
                                    case 5:
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        break;


                    default:
                        {
                            state = new State(_ip, "Absent", "", smState);
                        }
                        break;
                }
            }
            finally
            {
                // Runs even on early return or exception, so the host keeps being polled at
                // _intervalSec until maintenance() stops the timer.
                _timer.Interval = TimeSpan.FromSeconds(_intervalSec);
                _timer.Start();
                timerMut.ReleaseMutex();
            }

        }

        /// <summary>
        /// Performs one Redfish GET through the IPC client and forwards the decoded result
        /// synchronously to FetchCallback.
        /// </summary>
        private void rfFetchByRes(rfResource res)
        {
            string payload = "HTTP;" + _ip + ";GET;" + res.oid;
            string json = ipcClient.getResult(_ip, payload);
            // An empty reply means there is no result. The resource keeps its previous result and
            // no callback is made.
            if (!json.Equals(""))
            {
                var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };

                // The reply is an envelope, not the Redfish body. state, code and type describe
                // the call, and data holds the body JSON as a string that FetchCallback parses
                // again.
                JsonObject jo = new JsonObject(serializer.Deserialize<Object>(json));

                SELLEZOResult result = new SELLEZOResult();
                result.state = (int)jo["state"];
                result.errorMsg = (string)jo["errorMsg"];
                result.code = (int)jo["code"];
                result.data = (string)jo["data"];
                result.dt = (DateTime)jo["dt"];
                result.type = (string)jo["type"];

                // The latest result is kept on the catalog entry so other code can read the last
                // reply per resource.
                res.result = result;

                // Called on the fetching thread while any caller mutex is held. FetchCallback's
                // own rfMut is re-entrant, so this works from ticks and from setRefreshing.
                FetchCallback(result);
            }
        }

        /// <summary>
        /// Fetches every cataloged resource whose unversioned type matches otype, one after
        /// another. It returns false only when none are registered. With single set, it stops after
        /// the first match in catalog order.
        /// </summary>
        private bool rfFetchByType(string otype, bool single = false)
        {
            
            List<rfResource> resources = getResource(otype);
            if (resources.Count == 0)
            {
                debugMessage(_ip + " resource (" + otype + ") not found");
                return false;
            }

            foreach (rfResource r in resources)
            {
                rfFetchByRes(r);
                if (single)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Depth-first search collecting the value of every key equal to Key at any nesting depth.
        /// It descends into nested objects and into objects inside arrays, but not into arrays of
        /// arrays. Values are appended in enumeration order, with a matching key's value added
        /// before its own children are searched.
        /// </summary>
        public  void findProperties(JsonObject dic, string Key, List<string> results)
        {
            foreach (dynamic kv in dic.toDynamic())
            {
                if(kv.Key.Equals(Key))
                {
                    // A matched value is converted to string through the dynamic binding, so
                    // matches are expected to hold string values.
                    string value = kv.Value; 
                    results.Add(value);
                }

                if (kv.Value != null)
                {
                    // The serializer produces Dictionary<string, object> for JSON objects and
                    // ArrayList for JSON arrays. Those are the only two shapes walked further;
                    // scalars end the recursion.
                    if (kv.Value.GetType() == typeof(Dictionary<string, object>))
                    {
                        findProperties(new JsonObject(kv.Value), Key, results);
                    }
                    else if (kv.Value.GetType() == typeof(System.Collections.ArrayList))
                    {
                        for (int i=0; i< kv.Value.Count; i++)
                        {
                            if (kv.Value[i] != null)
                            {
                                if (kv.Value[i].GetType() == typeof(Dictionary<string, object>))
                                {
                                    findProperties(new JsonObject(kv.Value[i]), Key, results);
                                }
                            }
                            
                        }
                    }
                }

            }
        }
       /// <summary>
       /// Returns the index-th match found by findProperties, or "N/A" when there are fewer
       /// matches. Example: if "SerialNumber" appears twice, index 1 returns the second occurrence
       /// in traversal order and index 2 returns "N/A". The "N/A" result also serves as the
       /// not-found signal for callers such as the LogEntry branch.
       /// </summary>
       public string getProperty(JsonObject dic, string Key, int index = 0)
        {
            List<string> props =  new List<string>();
            findProperties(dic, Key , props);
            if(props.Count > 0)
            {
                if(index < props.Count)
                {
                    return props[index];
                }
            }
            return "N/A";
        }

        

        /// <summary>
        /// Applies one fetch result to the host according to its Redfish type. Each branch acts
        /// only on a successful reply with HTTP 200, and a failed call is passed to debugMessage.
        /// rfMut keeps two results from updating the fields at the same time.
        /// </summary>
        public void FetchCallback(SELLEZOResult result)
        {
             rfMut.WaitOne();
            try
            {
                // Results arriving after maintenance() are dropped, so a stopped host does not
                // change its cells or raise OnResourceUpdated.
                if (!opMode.Equals("monitoring"))
                {
                    return;
                }

                switch (result.type)
                {
                    case "#Chassis.Chassis":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));

                                    // Only the chassis with that exact @odata.id updates the FRU
                                    // and intrusion fields. Any other Chassis resource is fetched,
                                    // and still raises OnResourceUpdated, but changes nothing
                                    // here.
                                    if (getProperty(jo, "@odata.id").Equals("/redfish/v1/Chassis/1"))
                                    {
                                        fru.ChassisType = getProperty(jo, "ChassisType");
                                        // PhysicalSecurity and IntrusionSensor are read only at
                                        // the top level of the body. If either is missing,
                                        // intrusion becomes "N/A".
                                        if (jo.ContainsKey("PhysicalSecurity"))
                                        {
                                            var ps = jo["PhysicalSecurity"];
                                            if (ps.ContainsKey("IntrusionSensor"))
                                            {
                                                intrusion = (string)ps["IntrusionSensor"];
                                            }
                                            else
                                            {
                                                intrusion = "N/A";
                                            }
                                        }
                                        else
                                        {
                                            intrusion = "N/A";
                                        }

                                        fru.ChassisSerialNumber = getProperty(jo, "SerialNumber");
                                        fru.ChassisPartNumber = getProperty(jo, "PartNumber");
                                        fru.BoardSerialNum =  getProperty(jo, "BoardSerialNumber");
                                        fru.GUID = getProperty(jo, "GUID");;
                                        // The firmware type is derived from the GUID and the board
                                        // product name from BoardID through IPMIOEMCommand, so
                                        // those lookups see "N/A" when the properties are absent.
                                        fru.FirmwareType =  IPMIOEMCommand.getFWType(fru.GUID);
                                        fru.BoardID = getProperty(jo, "BoardID");
                                        fru.BoardProductName = IPMIOEMCommand.getBoardModel(fru.BoardID);
                                        // Timestamp of the last FRU update in UTC, for example
                                        // "2024/01/31 [13:05:09]".
                                        fru.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", DateTime.UtcNow);
                                    }
                                }

                            }
                            else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }
                        break;


                    case "#EthernetInterface.EthernetInterface":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));
                                    // The HostName value goes through the hostname setter, so
                                    // "Unknown" or "N/A" from the device shows as an empty cell.
                                    hostname = (string)jo["HostName"];
                                }

                            }
                            else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }
                        break;

                    case "#ServiceRoot.ServiceRoot":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));

                                    // Fills the service root UUID and Redfish protocol version
                                    // into the FRU, using getProperty so a missing key yields
                                    // "N/A".
                                    fru.UUID = getProperty(jo, "UUID");
                                    fru.RedfishVersion = getProperty(jo, "RedfishVersion");

                                }

                            }
                            else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }
                        break;
                    case "#Manager.Manager":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));
                                    fru.FirmwareVersion = getProperty(jo, "FirmwareVersion");
                                }

                            }
                            else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }
                        break;

                    case "#ComputerSystem.ComputerSystem":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));
                                    // As with Chassis, only the system with that @odata.id updates
                                    // the host. A successful reply for any other system changes no
                                    // fields here.
                                    if (getProperty(jo, "@odata.id").Equals("/redfish/v1/Systems/1"))
                                    {
                                        sku = (string)jo["SKU"];
                                        uid = (string)jo["IndicatorLED"];
                                        // Host state is derived from Status. Enabled takes Health
                                        // as the health value, another State such as "Disabled" is
                                        // shown with health "N/A", and a Status without State
                                        // gives "N/A".
                                        if (jo.ContainsKey("Status"))
                                        {
                                            if (jo["Status"].ContainsKey("State"))
                                            {
                                                string sysState = (string)jo["Status"]["State"];
                                                if (sysState.Equals("Enabled"))
                                                {
                                                    string sysHealth = (string)jo["Status"]["Health"];
                                                    state = new State(_ip, sysState, sysHealth, "ComputerSystem Health: " + sysHealth);

                                                }
                                                else
                                                {
                                                    state = new State(_ip, sysState, "N/A", "ComputerSystem State: " + sysState);
                                                }
                                            }
                                            else
                                            {
                                                state = new State(_ip, "N/A", "N/A", "ComputerSystem State not found");
                                            }
                                        }
                                        else
                                        {
                                            // A body without Status is shown as Enabled with
                                            // Warning health and an error message naming the type
                                            // and code.
                                            state = new State(_ip, "Enabled", "Warning", "get " + result.type + " " + result.code + " error");
                                        }


                                        // The system's Manufacturer value fills both the board and
                                        // system manufacturer FRU fields.
                                        fru.BoardManufacturer = (string)jo["Manufacturer"];
                                        fru.SystemManufacturer = (string)jo["Manufacturer"];
                                        fru.SystemModel = getProperty(jo, "Model");
                                        fru.SystemSerialNum = getProperty(jo, "SerialNumber"); 
                                        fru.SystemPartNum =  getProperty(jo, "PartNumber"); 
                                        fru.BiosVersion =  getProperty(jo, "BiosVersion"); 

                                        fru.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", DateTime.UtcNow);
                                    }
                                }
                                else
                                {
                                    // A non-200 ComputerSystem reply is the only branch that
                                    // reports the failure in the host state, using the reply body
                                    // as the message.
                                    state = new State(_ip, "N/A", "N/A", result.data);
                                }
                            }
                            else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }
                        break;

                    case "#LogEntry.LogEntry":
                        {
                            if (result.state == (int)State.enumSensorState.RESPONSE_SUCCESS)
                            {
                                if (result.code == 200)
                                {   
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                                    JsonObject jo = new JsonObject(serializer.Deserialize<Object>(result.data));

                                    // Classifies the log entry before storing it. A missing
                                    // EntryType is treated as "Oem". An "Event" without MessageId
                                    // becomes "SEL" if it carries SensorType or OemSensorType, and
                                    // "Oem" otherwise. Any other EntryType value is not stored.
                                    string EntryType = getProperty(jo, "EntryType");
                                   
                                    if(EntryType.Equals("N/A"))
                                    {
                                        debugMessage(_ip + "LogEntry missing EntryType , assume its Oem");
                                        EntryType = "Oem";
                                    }

                                    if (EntryType.Equals("Event"))
                                    {
                                        if(!jo.ContainsKey("MessageId"))
                                        {
                                            if(jo.ContainsKey("SensorType") || jo.ContainsKey("OemSensorType"))
                                            {
                                                debugMessage(_ip + "Redfish Event missing MessageId, assume its SEL");
                                                EntryType = "SEL";
                                            }
                                            else
                                            {
                                                debugMessage(_ip + "Redfish Event missing MessageId, assume its Oem");
                                                EntryType = "Oem";
                                            }
                                        }
                                    }
                                    // "Oem" and "Event" entries go to the MEL table and "SEL"
                                    // entries to the HEL table. Records are only appended, so
                                    // refetching the same entry adds it again.
                                    switch (EntryType)
                                    {
                                        case "Oem":

                                            MELRecord record = new MELRecord();
                                            record.Id = (string)jo["Id"];
                                            record.Created = (string)jo["Created"];
                                            record.Severity = (string)jo["Severity"];
 
                                            if (jo.ContainsKey("Message"))
                                            {
                                                record.Message = (string)jo["Message"];
                                                // When a vendor-specific object is present under
                                                // Oem, its Interface, User, Source and Severity
                                                // replace the generic fields. Severity from that
                                                // object overrides the top-level one.
                                                if(jo.ContainsKey("Oem"))
                                                {
                                                    if(jo["Oem"].ContainsKey("Eldeto"))
                                                    {
                                                        record.Interface = (string)jo["Oem"]["Eldeto"]["Interface"];
                                                        record.User = (string)jo["Oem"]["Eldeto"]["User"];
                                                        record.Source = (string)jo["Oem"]["Eldeto"]["Source"];
                                                        // An IPAddress in the vendor object takes precedence
                                                        // over Source, so the record shows the originating
                                                        // address when one is given.
                                                        if (jo["Oem"]["Eldeto"].ContainsKey("IPAddress"))
                                                            record.Source = (string)jo["Oem"]["Eldeto"]["IPAddress"];
                                                        record.Severity = (string)jo["Oem"]["Eldeto"]["Severity"];
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without Message, the entry is read in a flat
                                                // layout: Description becomes the message and
                                                // Interface, User, Source and IPAddress are read
                                                // from the top level.
                                                debugMessage(_ip + "Wrong " + result.type + "/LogEntry format [unknow Description]");
                                                record.Message = (string)jo["Description"];
                                                record.Interface = (string)jo["Interface"];
                                                record.User = (string)jo["User"];
                                                record.Source = (string)jo["Source"];
                                                if (jo.ContainsKey("IPAddress"))
                                                    record.Source = (string)jo["IPAddress"];
                                            }

                                            melTable.records.Add(record);
                      
                                            break;

                                        case "Event":

                                            MELRecord recordEvent = new MELRecord();
                                            recordEvent.Id = (string)jo["Id"];
                                            recordEvent.Created = (string)jo["Created"];
                                            recordEvent.Severity = (string)jo["Severity"];
                                            recordEvent.Message = (string)jo["Message"];

                                            melTable.records.Add(recordEvent);

                                           break;

                                        // An IPMI-style entry. SensorType is preferred, with
                                        // OemSensorType as the fallback, and MessageId is stored
                                        // as the event data.
                                        case "SEL":
                                            {
                                                HELRecord helrecord = new HELRecord();
                                                helrecord.Id = (string)jo["Id"];
                                                helrecord.Created = (string)jo["Created"];
                                                helrecord.Severity = (string)jo["Severity"];
                                                helrecord.Message = (string)jo["Message"];
                                                if (jo.ContainsKey("SensorType"))
                                                {
                                                    helrecord.SensorType = (string)jo["SensorType"];
                                                }
                                                else {
                                                    helrecord.SensorType = (string)jo["OemSensorType"];
                                                }
                                                helrecord.EntryCode = (string)jo["EntryCode"];
                                                helrecord.SensorNumber = (string)jo["SensorNumber"];
                                                helrecord.EventData = (string)jo["MessageId"];
                                                helTable.records.Add(helrecord); 
                                            }
                                            break;
                                    }
                                }
                                
                            }else
                            {
                                debugMessage(_ip + " " + result.type + " " + result.errorMsg);
                            }
                        }

                        break;
                    default:
                        break;
                }
                
                
                // Raised for every successful 200 reply after the type-specific update, including
                // types this switch does not handle, so subscribers can process any resource body
                // themselves.
                if(result.state == (int)State.enumSensorState.RESPONSE_SUCCESS && result.code == 200)
                    OnResourceUpdated(this, result);
                    
            }
            finally
            {
                rfMut.ReleaseMutex();
            }

        }

        public class PayloadFanMode
        {
            public string Mode;
        }

        /// <summary>
        /// Sends the fan mode command, then refetches the FanMode resource at once so subscribers
        /// see the new mode without waiting for the next tick.
        /// </summary>
        public void setFanMode(string mode)
        {
            ipcClient.execute(_ip, "setFanMode;" + mode);
            
            rfFetchByType("#FanMode.FanMode");

        }
        public class PayloadUIDLocate
        {
            public string IndicatorLED;
        }

        /// <summary>
        /// Sends the UID indicator command and refetches ComputerSystem, whose IndicatorLED updates
        /// the uid cell.
        /// </summary>
        public void locateUID(string onoff)
        {
            ipcClient.execute(_ip, "locateUID;" + onoff);
            
            rfFetchByType("#ComputerSystem.ComputerSystem");

        }
        /// <summary>
        /// Clears the intrusion flag on the host and refetches Chassis so the intrusion cell
        /// reflects the result.
        /// </summary>
        public void resetIntrusion()
        {
            ipcClient.execute(_ip, "resetIntrusion");

            rfFetchByType("#Chassis.Chassis");

        }

        /// <summary>
        /// Stops polling while the command is sent, then schedules an almost immediate tick so the
        /// resulting state machine state is shown quickly. The next tick then returns to
        /// _intervalSec.
        /// </summary>
        public void deep()
        {
            _timer.Stop();
            ipcClient.execute(_ip, "deep");
            _timer.Interval = TimeSpan.FromSeconds(0.001); ;
            _timer.Start();
        }

        /// <summary>
        /// Same restart pattern as deep(). The following ticks typically report ColdResetState,
        /// which is shown as Busy until the host returns to monitoring.
        /// </summary>
        public void bmcColdReset()
        {
            _timer.Stop();
            ipcClient.execute(_ip, "coldReset");
            _timer.Interval = TimeSpan.FromSeconds(0.001); 
           _timer.Start();
        }
    }
}
