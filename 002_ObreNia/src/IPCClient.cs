/*
 * Forwards requests for host state, commands, event log pages, results, hosts, discoveries and
 * credentials to a local service over a WCF duplex named-pipe channel, and returns the replies.
 * GetInstance builds the channel factory and channel once under a shared lock. Each forwarding
 * method then calls open(), which rebuilds the factory and channel if the factory is not Opened.
 * On any exception a method logs it, calls abort() and tries again, up to three attempts in total,
 * and then returns a fixed fallback instead of throwing. The remaining classes are small data
 * holders for a fan mode, a per-host cell value, a UTC-stamped host state and an asset record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Xml;
using System.Runtime.Serialization.Json;
using System.IO.Pipes;
using System.ServiceModel;
using Eldeto.Redfish.Connector;
using System.Threading;
using System.Xaml;
using com.Eldeto.Log;
using System.Web.Script.Serialization;



namespace ObreNia
{
    /// <summary>
    /// Acts both as the proxy callers use and as the callback object the duplex channel delivers
    /// service messages to, through the InstanceContext built around it.
    /// </summary>
    public class IPCClient : IPCServiceCallback
    {
        /// <summary>
        /// Static, so the factory is shared by every IPCClient object; open() and abort() replace
        /// or abort it under _lock.
        /// </summary>
        private static DuplexChannelFactory<IPCService> _factory = null;
        /// <summary>
        /// Channel created from _factory; every forwarding method calls through this static field,
        /// so an IPCClient reference still works after open() has rebuilt the channel.
        /// </summary>
        private static IPCService _ipcService = null;

        /// <summary>
        /// Cached singleton handed out by GetInstance; open() overwrites it with a fresh object
        /// whenever it rebuilds the channel.
        /// </summary>
        private static IPCClient _instance = null;
        private Mutex mut = new Mutex();

        /// <summary>
        /// Guards creation in GetInstance, rebuilding in open() and aborting in abort(), so these
        /// steps never interleave across threads.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Private so that objects are only created inside GetInstance or open().
        /// </summary>
        private IPCClient()
        {
        }

        /// <summary>
        /// Returns the shared client and creates it with its factory and channel on the first call.
        /// Later calls return the cached object without checking the channel's state; the
        /// forwarding methods repair the channel themselves through open().
        /// </summary>
        public static IPCClient GetInstance()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    try
                    {
                        // The size limits are 512 * 1000 = 512,000 bytes per received message and
                        // 256 * 1000 = 256,000 characters per string; larger replies fail to be
                        // read. open() builds an identical binding, so both must be changed
                        // together.
                        NetNamedPipeBinding binding = new NetNamedPipeBinding
                        {
                            MaxReceivedMessageSize = 512 * 1000,
                            ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas
                            {
                                MaxStringContentLength = 256 * 1000
                            }
                        };

                        // The instance is assigned before the factory because the factory's
                        // InstanceContext needs it as the callback target.
                        _instance = new IPCClient();
                        _factory = new DuplexChannelFactory<IPCService>(new InstanceContext(_instance), binding, new EndpointAddress("net.pipe://localhost/EldetoRedfishConnector"));
                        _ipcService = _factory.CreateChannel();
                    }
                    catch (CommunicationException e)
                    {
                        // The more specific CommunicationException and TimeoutException clauses
                        // must come before the general Exception clause, or they would never be
                        // reached. In both, _instance stays set and is returned, so the next
                        // request retries through open().
                        MyLog.writeLog("IPCClient.GetInstance", e.Message);
                        _factory.Abort();
                    }
                    catch (TimeoutException toe)
                    {
                        MyLog.writeLog("IPCClient.GetInstance", toe.Message);
                    }
                    catch (Exception e)
                    {
                        // For any other failure the cached instance is cleared and null is
                        // returned, so the next GetInstance call attempts the whole creation
                        // again.
                        MyLog.writeLog("IPCClient.GetInstance", e.Message);
                        _instance = null;
                        return null;
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// True only when a factory exists and reports Opened. It does not test the channel itself.
        /// </summary>
        public bool opened()
        {
            return (_factory != null && _factory.State == CommunicationState.Opened);
        }

        /// <summary>
        /// Rebuilds the binding, a new callback instance, the factory and the channel whenever the
        /// factory is in any state other than Opened, for example Created, Faulted or Closed after
        /// abort(). It throws if _factory is still null, and that exception reaches the caller's
        /// retry handler.
        /// </summary>
        static void open()
        {
            lock (_lock)
            {
                if (_factory.State != CommunicationState.Opened)
                {
                    NetNamedPipeBinding binding = new NetNamedPipeBinding
                    {
                        MaxReceivedMessageSize = 512 * 1000,
                        ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas
                        {
                            MaxStringContentLength = 256 * 1000
                        }
                    };

                    _instance = new IPCClient();
                    _factory = new DuplexChannelFactory<IPCService>(new InstanceContext(_instance), binding, new EndpointAddress("net.pipe://localhost/EldetoRedfishConnector"));
                    _ipcService = _factory.CreateChannel();
                }
            }
        }

        /// <summary>
        /// Moves the factory into the Closed state, so the next open() call sees a state other than
        /// Opened and rebuilds everything.
        /// </summary>
        static void abort()
        {
            lock (_lock)
            {
                _factory.Abort();
            }
        }

        private IPCService service
        {
            get { return _ipcService; }
        }

        /// <summary>
        /// Messages pushed by the service through the duplex callback arrive here; the body
        /// discards them.
        /// </summary>
        public void onServiceCallback(string message)
        {
        }

        /// <summary>
        /// Retry pattern shared by the forwarding methods: each pass opens or reuses the channel,
        /// and a successful call breaks out of the loop. Example: pass one throws, so count becomes
        /// 1 and the loop continues; pass two succeeds and its reply is returned. After three
        /// failures count reaches 3, the loop ends, and "" is returned.
        /// </summary>
        public string getHostState(string ip)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();
                    _return = _ipcService.getHostState(ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getHostState", e.Message);
                    abort();
                    // Resets the fallback so a failed final attempt returns an empty string.
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Sends a command string for the given host and returns the service's reply, or "" after
        /// three failed attempts.
        /// </summary>
        public string execute(string ip, string cmd)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();
                    _return = _ipcService.execute(ip, cmd);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.execute", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Fetches one page of a table for the host, selected by page and perPage. The catch does
        /// not reset _return, but the assignment runs only after a successful call, so the result
        /// is still "" after three failures.
        /// </summary>
        public string getMELTable(string ip, int page, int perPage)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getMELTable(ip, page, perPage);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getMELTable", e.Message);
                    abort();
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Same paging and retry behaviour as getMELTable, for the other table.
        /// </summary>
        public string getHELTable(string ip, int page, int perPage)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getHELTable(ip, page, perPage);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getHELTable", e.Message);
                    abort();
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns the service's string for the host, or "" after three failed attempts.
        /// </summary>
        public string getDeepResult(string ip)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();
                    _return = _ipcService.getDeepResult(ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getDeepResult", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns the host's resources string from the service, or "" after three failed attempts.
        /// </summary>
        public string getResources(string ip)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getResources(ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getResources", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns directly from inside the try, so a success needs no break. After three failures
        /// it returns a new empty list, never null.
        /// </summary>
        public List<string> getResultKeys(string ip)
        {
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    return _ipcService.getResultKeys(ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getResultKeys", e.Message);
                    abort();
                    ++count;
                    continue;
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Same shape as getResultKeys, with no host argument. It returns an empty list after three
        /// failed attempts.
        /// </summary>
        public List<string> getScheduledTaskKeys()
        {
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    return _ipcService.getScheduledTaskKeys();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getScheduledTaskKeys", e.Message);
                    abort();
                    ++count;
                    continue;
                }
            }

            return new List<string>();
        }

        public string getWorkerTaskCount()
        {
            // The fallback is three -1 values separated by semicolons, returned when every attempt
            // fails.
            string _return = "-1;-1;-1";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getWorkerTaskCount();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getWorkerTaskCount", e.Message);
                    abort();
                    _return = "-1;-1;-1";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        public string getActions(string ip)
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getActions(ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getActions", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Before any call, the fallback reply is built by serializing a SELLEZOResult with state 0
        /// and code 0 into JSON. It stays in result unless a call succeeds.
        /// </summary>
        public string getResult(string ip, string key)
        {
            SELLEZOResult _return = new SELLEZOResult();
            _return.state = 0;
            _return.code = 0;
            // MaxJsonLength is set to Int32.MaxValue so serialization is not stopped by the
            // serializer's default length limit.
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            string result = jsonSerializer.Serialize(_return);

            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    result = _ipcService.getResult(ip, key);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getResult", e.Message);
                    abort();
                    ++count;
                    continue;
                }
                break;
            }

            return result;
        }

        /// <summary>
        /// Returns the service's int reply, or -1 after three failed attempts. Callers cannot tell
        /// that fallback apart from the service itself returning -1.
        /// </summary>
        public int addHost(string key, string ip)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.addHost(key, ip);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.addHost", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns the service's host list string, or "" after three failed attempts.
        /// </summary>
        public string getHosts()
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getHosts();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getHosts", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns -1 after three failed attempts, as addHost does.
        /// </summary>
        public int removeHost(string key)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.removeHost(key);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.removeHost", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// The parameter string goes to the service unchanged; the result is -1 after three failed
        /// attempts.
        /// </summary>
        public int addDiscovery(string param)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.addDiscovery(param);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.addDiscovery", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Updates the discovery stored under key; the result is -1 after three failed attempts.
        /// </summary>
        public int updDiscovery(string key, string param)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.updDiscovery(key, param);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.updDiscovery", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Deletes the discovery stored under key; the result is -1 after three failed attempts.
        /// </summary>
        public int delDiscovery(string key)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.delDiscovery(key);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.delDiscovery", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns the service's discovery list string, or "" after three failed attempts.
        /// </summary>
        public string getDiscoveries()
        {
            string _return = "";
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getDiscoveries();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getDiscoveries", e.Message);
                    abort();
                    _return = "";
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Returns the service's dictionary directly on success and a new empty dictionary after
        /// three failures, so callers never receive null from the fallback path.
        /// </summary>
        public Dictionary<string, string> getDiscoveryResult(string key)
        {
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    return _ipcService.getDiscoveryResult(key);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getDiscoveryResult", e.Message);
                    abort();
                    ++count;
                    continue;
                }
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Starts from the fallback "unknown", which is returned only when all three attempts fail.
        /// </summary>
        public string getCredentialNames()
        {
            string _return = "unknown";

            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.getCredentialNames();
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.getCredentialNames", e.Message);
                    abort();
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// The four strings are passed to the service as given; the result is -1 after three failed
        /// attempts.
        /// </summary>
        public int addCredential(string credentialName, string credentialDesc, string username, string password)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.addCredential(credentialName, credentialDesc, username, password);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.addCredential", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;            
        }

        /// <summary>
        /// Both the old and the new username and password go to the service along with the name and
        /// description; the result is -1 after three failed attempts.
        /// </summary>
        public int updCredential(string credentialName, string credentialDesc, string old_username, string old_password, string username, string password)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.updCredential(credentialName, credentialDesc, old_username, old_password, username, password);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.updCredential", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }

        /// <summary>
        /// Sends the name with the old username and password; the result is -1 after three failed
        /// attempts.
        /// </summary>
        public int delCredential(string credentialName, string old_username, string old_password)
        {
            int _return = -1;
            int count = 0;
            while (count < 3)
            {
                try
                {
                    open();

                    _return = _ipcService.delCredential(credentialName, old_username, old_password);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCClient.delCredential", e.Message);
                    abort();
                    _return = -1;
                    ++count;
                    continue;
                }
                break;
            }

            return _return;
        }
    }

    /// <summary>
    /// Plain holder for a mode string and its options.
    /// </summary>
    public class FanMode
    {
        public string mode;
        /// <summary>
        /// Starts as an empty list, so options is non-null unless it is reassigned.
        /// </summary>
        public List<string> options = new List<string>();
    }

    /// <summary>
    /// Read-only triple of host ip, name and value, fixed at construction.
    /// </summary>
    public class CellRecord
    {
        private string _ip;
        private string _name;
        private string _value;

        public string ip
        {
            get { return _ip; }
        }

        public string name
        {
            get { return _name; }
        }

        public string value
        {
            get { return _value; }
        }

        public CellRecord(string ip, string name, string value)
        {
            _ip = ip;
            _name = name;
            _value = value;
        }
    }

    /// <summary>
    /// Read-only host state whose message carries the creation time in UTC.
    /// </summary>
    public class State
    {
        public enum enumSensorState
        {
            RESPONSE_SUCCESS = 2    //-- a command that ended Done
        }

        private string _ip;
        private string _status;
        private string _health;
        private string _message;

        public string ip
        {
            get { return _ip; }
        }

        public string status
        {
            get { return _status; }
        }

        public string health
        {
            get { return _health; }
        }

        public string message
        {
            get { return _message; }
        }

        public State(string ip, string status, string health, string message)
        {
            _ip = ip;
            _status = status;
            _health = health;
            // Appends a space and the current UTC time in the pattern yyyy/MM/dd [HH:mm:ss] to the
            // given message. A null message becomes just the space and the timestamp, because
            // string concatenation treats null as empty.
            _message = message + " " + string.Format("{0:yyyy/MM/dd [HH:mm:ss]}", DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Immutable asset record. Every field is readonly and set once in the constructor, and the
    /// record holds a reference to a State object.
    /// </summary>
    public class Asset
    {
        private readonly string _uid;
        private readonly State _state;
        private readonly string _hostname;
        private readonly string _systemSKU;
        private readonly string _productKeys;
        private readonly string _ip;
        private readonly string _intrusion;

        public string uid { get { return _uid; } }
        public State state { get { return _state; } }
        public string hostname { get { return _hostname; } }
        public string systemSKU { get { return _systemSKU; } }
        public string productKeys { get { return _productKeys; } }
        public string ip { get { return _ip; } }
        public string intrusion { get { return _intrusion; } }

        /// <summary>
        /// The parameter order differs from the field order (ip comes first, uid next to last), so
        /// callers must match this signature rather than the property list.
        /// </summary>
        public Asset(string ip, State state, string hostname, string systemSKU, string productKeys, string uid, string intrusion)
        {
            _state = state;
            _hostname = hostname;
            _ip = ip;
            _systemSKU = systemSKU;
            _productKeys = productKeys;
            _uid = uid;
            _intrusion = intrusion;
        }
    }
}
