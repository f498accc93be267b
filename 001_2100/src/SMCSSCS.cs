/*
 * Runs as a Windows service that offers one request contract, IPCService, over a local named pipe
 * and, when the RPC section of the ini file enables it, over TCP as well. OnStart loads the host
 * configuration and starts the task queue before opening the endpoints. Pause, continue and stop
 * only close or rebuild those endpoints. Each client session gets its own IPCServiceImpl, whose
 * methods look hosts up by address in the shared SELLEZOCfgManager.hosts table, read cached or
 * pooled data, or fetch log pages from a host on demand through SELLEZOTask. The two log-table
 * methods sort each entry by its EntryType into either the MEL or the HEL table and return one
 * page as JSON, while lifecycle messages go to one log file guarded by a process-wide mutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.ServiceModel;
using System.Xml;
using System.Web.Script.Serialization;
using com.Eldeto.Utilities;
using System.Web;
using com.Eldeto.JsonObject;
using Eldeto.Redfish.Connector;
using com.Eldeto.Log;

namespace JalbeZa
{
    /// <summary>
    /// Its fields hold the two WCF hosts and the RPC settings read by the last openEndpoints call,
    /// so OnPause and OnStop close what was last opened.
    /// </summary>
    public class SMCSSCS : ServiceBase
    {
        /// <summary>
        /// Named-pipe host, replaced by a new instance on every openEndpoints call and closed by
        /// OnPause and OnStop.
        /// </summary>
        ServiceHost ipcServer = null;
        /// <summary>
        /// TCP host; it stays null unless rpc_enable was 1 when the endpoints were last opened.
        /// </summary>
        ServiceHost rpcServer = null;
        /// <summary>
        /// Normalized to 0 or 1 by openEndpoints. OnPause and OnStop close rpcServer only when it
        /// is 1, so they never touch the TCP host when RPC was off.
        /// </summary>
        int rpc_enable = 0;
        /// <summary>
        /// Address and port for the TCP endpoint, read from the ini file, with localhost and 3721
        /// used when a value is blank.
        /// </summary>
        string rpc_address = "";
        string rpc_port = "";
        private IContainer components = null;
        /// <summary>
        /// Static and unnamed, so it serializes log writes across all threads of this process,
        /// every session instance included, but not across processes.
        /// </summary>
        private static Mutex mutLogFile = new Mutex();

        /// <summary>
        /// Only applies the service settings; configuration and endpoints wait for OnStart.
        /// </summary>
        public SMCSSCS()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes custom control codes straight to the base class; no code is handled here.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }

        /// <summary>
        /// The three steps run in order inside one try. If loading the configuration throws, the
        /// queue and endpoints are never started, and because the exception is caught and only
        /// logged, the service still reports itself as running.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // Lifecycle lines carry a UTC timestamp in the current culture's default date format.
            onLogMessage("OnStart " + DateTime.UtcNow.ToString());
            try
            {
                // Loaded first because the IPC methods read SELLEZOCfgManager.hosts as soon as the
                // endpoints accept calls.
                SELLEZOCfgManager.load();
                SELLEZOQueue.start();
                openEndpoints();
            }
            catch (Exception e)
            {
                onLogMessage("OnStart Exception " + e.Message);
            }
        }

        //-- a closed ServiceHost cannot be opened again: OnStart and OnContinue open new ones
        private void openEndpoints()
        {
            // Both bindings get the same message size and string quota; the 256000 string quota
            // equals maxLength in IPCServiceImpl, which caps what getResult returns.
            NetNamedPipeBinding binding = new NetNamedPipeBinding()
            {
                MaxReceivedMessageSize = 512000,
                ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxStringContentLength = 256000 }
            };
            // The base address plus the relative endpoint name added below forms the pipe address.
            // Each session on it is served by a new IPCServiceImpl.
            ipcServer = new ServiceHost(typeof(IPCServiceImpl), new Uri[] { new Uri("net.pipe://localhost") });
            ipcServer.AddServiceEndpoint(typeof(IPCService), binding, "EldetoRedfishConnector");
            // If Open throws, the RPC part below is skipped and the exception goes to the caller,
            // which logs it.
            ipcServer.Open();

            // A missing value, a non-numeric value or any number other than 1 ends up as 0, so RPC
            // is on only for an exact 1. Example: "true" fails TryParse and gives 0; "2" parses
            // but is reset to 0.
            if (!int.TryParse(MyLog.ReadIni("RPC", "enable"), out rpc_enable))
                rpc_enable = 0;
            if (rpc_enable != 1)
                rpc_enable = 0;
            if (rpc_enable == 1)
            {
                // A non-blank address or port goes into the URI as given. If building the URI or
                // opening the host throws, the pipe host opened above stays open and the exception
                // reaches the caller's log.
                rpc_address = MyLog.ReadIni("RPC", "address");
                if (rpc_address.Equals(""))
                    rpc_address = "localhost";
                rpc_port = MyLog.ReadIni("RPC", "port");
                if (rpc_port.Equals(""))
                    rpc_port = "3721";
                onLogMessage("Start RPC " + rpc_address + ":" + rpc_port);
                NetTcpBinding tcpBinding = new NetTcpBinding()
                {
                    MaxReceivedMessageSize = 512000,
                    ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxStringContentLength = 256000 }
                };
                rpcServer = new ServiceHost(typeof(IPCServiceImpl), new Uri[] { new Uri("net.tcp://" + rpc_address + ":" + rpc_port) });
                rpcServer.AddServiceEndpoint(typeof(IPCService), tcpBinding, "EldetoRedfishConnector");
                rpcServer.Open();
            }
        }

        /// <summary>
        /// Only the endpoints are closed. The task queue and the loaded hosts are untouched, so
        /// queued work goes on while the service is paused.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            onLogMessage("OnPause " + DateTime.UtcNow.ToString());
            try
            {
                // If closing the pipe host throws, the TCP host is not closed by this call.
                ipcServer.Close();
                if (rpc_enable == 1)
                {
                    rpcServer.Close();
                }
            }
            catch (Exception e)
            {
                onLogMessage("OnPause Exception " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds both endpoints and reads the RPC settings from the ini file again, so an edited
        /// RPC section takes effect on continue.
        /// </summary>
        protected override void OnContinue()
        {
            base.OnContinue();
            onLogMessage("OnContinue " + DateTime.UtcNow.ToString());
            try
            {
                openEndpoints();
            }
            catch (Exception e)
            {
                onLogMessage("OnContinue Exception " + e.Message);
            }
        }

        /// <summary>
        /// Closes the endpoints only; the queue is not stopped here.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            onLogMessage("OnStop " + DateTime.UtcNow.ToString());
            try
            {
                ipcServer.Close();
                if (rpc_enable == 1)
                {
                    rpcServer.Close();
                }
            }
            catch (Exception e)
            {
                onLogMessage("OnStop Exception " + e.Message);
            }
        }

        /// <summary>
        /// Static so any code in the process can log. Each call opens the file in append mode,
        /// writes one line and closes it. AppendText creates the file if absent but not the logs
        /// folder, which must already exist. A null message is written as an empty line.
        /// </summary>
        public static void onLogMessage(string logMessage)
        {
            mutLogFile.WaitOne();
            try
            {
                using (StreamWriter writer = File.AppendText(Path.Combine(MyLog.InstallPath, "logs\\EldetoRedfishConnector.log")))
                {
                    writer.WriteLine(logMessage ?? "");
                }
            }
            finally
            {
                // Released in finally, so a failed write still frees the mutex; the exception then
                // propagates to the caller.
                mutLogFile.ReleaseMutex();
            }
        }

        /// <summary>
        /// Disposes the designer container only on an explicit Dispose, not from a finalizer, then
        /// lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanPauseAndContinue lets the service control manager route pause and continue requests
        /// to OnPause and OnContinue. CanShutdown asks for shutdown notification. ServiceName must
        /// match the name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "Eldeto.Redfish.Connector";
        }

        /// <summary>
        /// PerSession gives each client channel its own instance, so callback and sessionId belong
        /// to one client. IncludeExceptionDetailInFaults sends the text of any unhandled exception
        /// back to the client as a fault. That matters for the methods here with no try block, such
        /// as getState, getHostState and execute.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
        public class IPCServiceImpl : IPCService
        {
            /// <summary>
            /// Upper bound on the JSON length getResult returns; longer results come back as an
            /// empty string.
            /// </summary>
            private int maxLength = 256000;
            /// <summary>
            /// Target of onDebugMessage; while it is null, debug messages are dropped.
            /// </summary>
            IPCServiceCallback callback = null;
            private string sessionId = "";

            private Mutex mutCallback = new Mutex();

            public IPCServiceImpl()
            {
            }

            ~IPCServiceImpl()
            {
            }

            public void RegisterMe()
            {
            }

            public void UnregisterMe()
            {
            }

            /// <summary>
            /// Prefixes the session id to the message and forwards it to the client callback. A
            /// failing callback is logged and swallowed, so the caller carries on.
            /// </summary>
            public void onDebugMessage(string message)
            {
                try
                {
                    if (callback != null)
                        callback.onServiceCallback(sessionId + " " + message);
                }
                catch (Exception e)
                {
                    MyLog.writeLog("IPCServiceImpl.onDebugMessage", e.Message);

                }

            }
            /// <summary>
            /// Reads the cached file for an address, decrypts it with AEScrypto and returns its
            /// whole text. An absent file or any failure gives an empty string.
            /// </summary>
            public string getDeepResult(string ip)
            {
                string re = "";
                try
                {
                    string filePath = Path.Combine(MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(ip.Replace('.', '_')) + ".resources");
                    if (File.Exists(filePath))
                    {
                        MemoryStream ms;
                        AEScrypto.LoadFileAndDecrypt(filePath, out ms);
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        serializer.MaxJsonLength = Int32.MaxValue;
                        StreamReader reader = new StreamReader(ms);
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    re = "";
                    MyLog.writeLog("IPCServiceImpl.getDeepResult", e.Message);
                }
                return re;
            }
            /// <summary>
            /// Returns the stored resources text only when the address is a configured host and
            /// that host's connectionString equals the same address. Otherwise, or on failure, it
            /// returns an empty string.
            /// </summary>
            public string getResources(string ip)
            {
                string re = "";
                try
                {
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        if (host.cfg.connectionString.Equals(ip))
                        {
                            re = host.resources.rawdata;
                        }
                    }
                }
                catch (Exception e)
                {
                    re = "";
                    MyLog.writeLog("IPCServiceImpl.getResources", e.Message);
                }
                return re;
            }

            /// <summary>
            /// Same lookup and checks as getResources, but returns the stored actions text.
            /// </summary>
            public string getActions(string ip)
            {
                string re = "";
                try
                {
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        if (host.cfg.connectionString.Equals(ip))
                        {
                            re = host.actions.rawdata;
                        }
                    }
                }
                catch (Exception e)
                {
                    re = "";
                    MyLog.writeLog("IPCServiceImpl.getActions", e.Message);
                }
                return re;
            }

            /// <summary>
            /// Reports cache progress from files alone. The finished file means discovered, a
            /// sibling with .discovering appended means discovering, and neither means none. The
            /// finished file wins when both exist.
            /// </summary>
            public string getState(string ip)
            {
                string filePath = Path.Combine(MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(ip.Replace('.', '_')) + ".resources");
                if (File.Exists(filePath))
                    return "discovered";
                else if (File.Exists(filePath + ".discovering"))
                    return "discovering";
                else
                    return "none";
            }
            /// <summary>
            /// Returns the host's state string, or a lone semicolon when the address is not
            /// configured. There is no try, so a failure here reaches the client as a fault.
            /// </summary>
            public string getHostState(string ip)
            {
                if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                {
                    SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                    return host.state;
                }
                else return ";";
            }

            /// <summary>
            /// Hands cmd to the configured host and returns its reply unchanged; an unknown address
            /// gives an empty string.
            /// </summary>
            public string execute(string ip, string cmd)
            {
                if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                {
                    SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                    return host.execute(cmd);
                }
                else return "";
            }

            /// <summary>
            /// Serializes the pooled result stored under key for a configured host whose
            /// connectionString matches the address. An unknown host, a mismatched connectionString
            /// or a missing key returns an empty string. An exception returns a serialized result
            /// carrying TASK_EXCEPTION and the message. Any JSON longer than maxLength, error
            /// output included, is replaced by an empty string.
            /// </summary>
            public string getResult(string ip, string key)
            {
                SELLEZOResult result = new SELLEZOResult();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                string re = "";
                try
                {
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        if (host.cfg.connectionString.Equals(ip))
                        {
                            result = host.resultPool.get(key);
                            if (result == null)
                            {
                                return "";
                            }
                            re = serializer.Serialize(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    // result starts as a fresh SELLEZOResult, so a failure before the pool lookup
                    // still has an object to mark as failed.
                    result.state = Constants.TASK_EXCEPTION;
                    result.errorMsg = e.Message;
                    re = serializer.Serialize(result);
                }
                // Example: a 300000-character JSON string exceeds 256000, and the caller receives
                // an empty string, the same reply as for a missing key.
                if (re.Length > maxLength)
                {
                    return "";
                }
                return re;
            }

            /*
            recursive properties
             every property object must be JsonObject or ArrayList
             */
            public void findProperties(JsonObject dic, string Key, List<string> results)
            {
                List<string> re = new List<string>();
                // Walks depth-first. Each entry is first tested against Key, then descended into
                // when its value is a nested object or an array. Matches are appended to results
                // in visit order, so a match on an outer key comes before any match found inside a
                // later entry.
                foreach (KeyValuePair<string, dynamic> kv in dic.toDynamic())
                {
                    if (kv.Key.Equals(Key))
                    {
                        // Key comparison is case-sensitive. The matched value is converted to
                        // string through dynamic binding, so a non-string value under Key throws.
                        string value = kv.Value;
                        results.Add(value);
                    }
                    // The type tests are exact, matching the Dictionary<string, object> and
                    // ArrayList that JavaScriptSerializer produces for JSON objects and arrays;
                    // null values and scalars end the descent.
                    if ((kv.Value != null) && (kv.Value.GetType() == typeof(Dictionary<string,object>)))
                    {
                        findProperties(new JsonObject(kv.Value), Key, results);
                    }
                    else if ((kv.Value != null) && (kv.Value.GetType() == typeof(ArrayList)))
                    {
                        // Only objects inside an array are searched; arrays nested directly in
                        // arrays, and scalar elements, are skipped.
                        for (int i = 0; (i < kv.Value.Count); i++)
                        {
                            if ((kv.Value[i] != null) && (kv.Value[i].GetType() == typeof(Dictionary<string, object>)))
                            {
                                findProperties(new JsonObject(kv.Value[i]), Key, results);
                            }
                        }
                    }
                }
            }
            // return N/A if not found
            public string getProperty(JsonObject dic, string Key, int index = 0)
            {
                // Collects every match for Key and returns the one at index. Example: with one
                // EntryType in the record, index 0 returns it and index 1 returns N/A. A negative
                // index throws from the list indexer.
                List<string> re = new List<string>();
                findProperties(dic, Key, re);
                if (re.Count > 0)
                {
                    if (index < re.Count)
                    {
                        return re[index];
                    }
                }
                return "N/A";
            }

            public string getMELTable(string ip, int page, int perPage)
            {
                string re = "";
                MELTable t = new MELTable();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                try
                {
                    DateTime start = DateTime.UtcNow;
                    DateTime end = start;
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        if (host.cfg.connectionString.Equals(ip))
                        {
                            // An empty mel path gives an empty page with count 0.
                            if (!host.mel.Equals(""))
                            {
                                if (host.melExpand)
                                {
                                    // Rows before start_index are skipped by position among all
                                    // members, whatever their type. Example: page 3 with perPage
                                    // 20 skips 40 members. Page 0 or below gives a negative start,
                                    // and nothing is skipped.
                                    int start_index = (page - 1) * perPage;
                                    int index = 0;
                                    int count = 0;
                                    // firstly , we have to get count
                                    ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, host.mel, "#LogEntryCollection.LogEntryCollection", host.cfg.credential, "");
                                    // High priority with up to 5 retries. The result is checked
                                    // right away, so this reply waits on the request to the host.
                                    SELLEZOTask task = new SELLEZOTask(cmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                    task.maxRetry = 5;
                                    SELLEZOResult result = task.runImm();
                                    // Anything but TASK_DONE with HTTP 200 leaves the table empty
                                    // with count 0.
                                    if ((result.state == Constants.TASK_DONE) && (result.code == 200))
                                    {
                                        JsonObject melObj = new JsonObject(serializer.Deserialize<dynamic>(result.data));
                                        // The count comes from the collection's member count, not
                                        // from the kept rows, so numPages also counts members that
                                        // the type filter later drops.
                                        t.count = melObj["Members@odata.count"];
                                        if (melObj.ContainsKey("Members"))
                                        {
                                            foreach (JsonObject record in melObj["Members"])
                                            {
                                                if (index < start_index)
                                                {
                                                    index++;
                                                    continue;
                                                }
                                                // check type
                                                string type = getProperty(record, "EntryType", 0);
                                                if (type.Equals("N/A"))
                                                {
                                                    type = "Oem";
                                                }
                                                // Fix Eldeto bug , the EntryType "OEM" must be changed to "Oem"
                                                if (type.Equals("OEM"))
                                                {
                                                    type = "Oem";
                                                }
                                                if (type.Equals("Event"))
                                                {
                                                    if (!record.ContainsKey("MessageId"))
                                                    {
                                                        type = record.ContainsKey("SensorType") || record.ContainsKey("OemSensorType") ? "SEL" : "Oem";
                                                    }
                                                }
                                                // Only Oem and Event rows enter this table; other
                                                // types are dropped without using a slot, so filling
                                                // a page may read more than perPage members.
                                                switch (type)
                                                {
                                                    case "Oem":
                                                        MELRecord r = new MELRecord();
                                                        r.Id = record["Id"];
                                                        r.Created = record["Created"];
                                                        r.Severity = record["Severity"];
                                                        // Entries with Message take their detail from the
                                                        // nested Oem block. Entries without it read
                                                        // Description and top-level Interface, User and
                                                        // Source instead.
                                                        if (record.ContainsKey("Message"))
                                                        {
                                                            r.Message = record["Message"];
                                                            if (record.ContainsKey("Oem") && record["Oem"].ContainsKey("Eldeto"))
                                                            {
                                                                r.Interface = record["Oem"]["Eldeto"]["Interface"];
                                                                r.User = record["Oem"]["Eldeto"]["User"];
                                                                r.Source = record["Oem"]["Eldeto"]["Source"];
                                                                // In this branch the two overrides are exclusive:
                                                                // Severity is replaced only when IPAddress is
                                                                // absent.
                                                                if (record["Oem"]["Eldeto"].ContainsKey("IPAddress"))
                                                                {
                                                                    r.Source = record["Oem"]["Eldeto"]["IPAddress"];
                                                                }
                                                                else if (record["Oem"]["Eldeto"].ContainsKey("Severity"))
                                                                {
                                                                    r.Severity = record["Oem"]["Eldeto"]["Severity"];
                                                                }
                                                            }
                                                        }
                                                        // fix old bug
                                                        else
                                                        {
                                                            r.Message = record["Description"];
                                                            r.Interface = record["Interface"];
                                                            r.User = record["User"];
                                                            if (record.ContainsKey("Source"))
                                                            {
                                                                r.Source = record["Source"];
                                                            }
                                                            else if (record.ContainsKey("IPAddress"))
                                                            {
                                                                r.Source = record["IPAddress"];
                                                            }
                                                        }
                                                        t.records.Add(r);
                                                        count++;
                                                        break;
                                                    case "Event":
                                                        MELRecord r1 = new MELRecord();
                                                        r1.Id = record["Id"];
                                                        r1.Created = record["Created"];
                                                        r1.Severity = record["Severity"];
                                                        r1.Message = record["Message"];
                                                        t.records.Add(r1);
                                                        count++;
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                // count grows only for kept rows, so the loop stops
                                                // once a full page is collected, not after perPage
                                                // members.
                                                if (count >= perPage)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-expanded collections list members as links. The
                                    // collection is fetched once, then each row on the page is
                                    // requested separately.
                                    ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, host.mel, "#LogEntryCollection.LogEntryCollection", host.cfg.credential, "");
                                    SELLEZOTask task = new SELLEZOTask(cmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                    task.maxRetry = 5;
                                    SELLEZOResult result = task.runImm();
                                    int start_index = (page - 1) * perPage;
                                    int index = 0;
                                    if ((result.state == Constants.TASK_DONE) && (result.code == 200))
                                    {
                                        JsonObject melObj = new JsonObject(serializer.Deserialize<dynamic>(result.data));
                                        // A missing member count is taken as 0, which also makes
                                        // numPages 0.
                                        if (melObj.ContainsKey("Members@odata.count"))
                                            t.count = melObj["Members@odata.count"];
                                        else
                                            t.count = 0;
                                        if (melObj.ContainsKey("Members"))
                                        {
                                            foreach (JsonObject row in melObj["Members"])
                                            {
                                                if (index < start_index)
                                                {
                                                    index++;
                                                    continue;
                                                }
                                                // Checked before fetching, so no request is made
                                                // once a full page is held.
                                                if (t.records.Count >= perPage)
                                                    break;
                                                // Rows without a link, and rows whose fetch fails,
                                                // are skipped without taking a slot on the page.
                                                if (row.ContainsKey("@odata.id"))
                                                {
                                                    ICommand recordCmd = CommmandFactory.HttpGetBasicCommand(ip, row["@odata.id"], "#LogEntry.LogEntry", host.cfg.credential, "");
                                                    SELLEZOTask recordTask = new SELLEZOTask(recordCmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                                    recordTask.maxRetry = 5;
                                                    SELLEZOResult recordResult = recordTask.runImm();
                                                    if ((recordResult.state == Constants.TASK_DONE) && (recordResult.code == 200))
                                                    {
                                                        JsonObject record = new JsonObject(serializer.Deserialize<dynamic>(recordResult.data));
                                                        // Same type rules as the expanded branch, applied to
                                                        // the separately fetched entry.
                                                        string type = getProperty(record, "EntryType", 0);
                                                        if (type.Equals("N/A"))
                                                        {
                                                            type = "Oem";
                                                        }
                                                        // Fix Eldeto bug , the EntryType "OEM" must be changed to "Oem"
                                                        if (type.Equals("OEM"))
                                                        {
                                                            type = "Oem";
                                                        }
                                                        if (type.Equals("Event"))
                                                        {
                                                            if (!record.ContainsKey("MessageId"))
                                                            {
                                                                type = record.ContainsKey("SensorType") || record.ContainsKey("OemSensorType") ? "SEL" : "Oem";
                                                            }
                                                        }
                                                        switch (type)
                                                        {
                                                            case "Oem":
                                                                MELRecord r = new MELRecord();
                                                                r.Id = record["Id"];
                                                                r.Created = record["Created"];
                                                                // Severity falls back to N/A here, and the IPAddress
                                                                // and Severity overrides below apply independently
                                                                // of each other.
                                                                if (record.ContainsKey("Severity"))
                                                                    r.Severity = record["Severity"];
                                                                else
                                                                    r.Severity = "N/A";
                                                                if (record.ContainsKey("Message"))
                                                                {
                                                                    r.Message = record["Message"];
                                                                    if (record.ContainsKey("Oem") && record["Oem"].ContainsKey("Eldeto"))
                                                                    {
                                                                        r.Interface = record["Oem"]["Eldeto"]["Interface"];
                                                                        r.User = record["Oem"]["Eldeto"]["User"];
                                                                        r.Source = record["Oem"]["Eldeto"]["Source"];
                                                                        if (record["Oem"]["Eldeto"].ContainsKey("IPAddress"))
                                                                            r.Source = record["Oem"]["Eldeto"]["IPAddress"];
                                                                        if (record["Oem"]["Eldeto"].ContainsKey("Severity"))
                                                                            r.Severity = record["Oem"]["Eldeto"]["Severity"];
                                                                    }
                                                                }
                                                                // fix old bug
                                                                else
                                                                {
                                                                    r.Message = record["Description"];
                                                                    r.Interface = record["Interface"];
                                                                    r.User = record["User"];
                                                                    // In this fallback Source is read directly, and
                                                                    // IPAddress replaces it when present.
                                                                    r.Source = record["Source"];
                                                                    if (record.ContainsKey("IPAddress"))
                                                                        r.Source = record["IPAddress"];
                                                                }
                                                                t.records.Add(r);
                                                                break;
                                                            case "Event":
                                                                MELRecord r1 = new MELRecord();
                                                                r1.Id = record["Id"];
                                                                r1.Created = record["Created"];
                                                                r1.Severity = record["Severity"];
                                                                r1.Message = record["Message"];
                                                                t.records.Add(r1);
                                                                break;
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on normal exit and on exception. With no catch, an exception still
                    // propagates after this block, so the JSON is returned only when the fetch
                    // finished without throwing.
                    MELTable r = new MELTable();
                    r.page = page;
                    r.count = t.count;
                    // Ceiling division. Example: count 53 with perPage 20 gives (53 + 19) / 20 = 3
                    // pages, and count 0 gives 0. perPage 0 throws DivideByZeroException here.
                    r.numPages = (t.count + perPage - 1) / (perPage);
                    // Generation time in UTC, as year/month/day followed by the time in square
                    // brackets.
                    r.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", DateTime.UtcNow);
                    // Take caps the list at perPage as a last bound on the page size.
                    r.records = t.records.Take(perPage).ToList<MELRecord>();
                    re = serializer.Serialize(r);
                }
                return re;
            }

            /// <summary>
            /// Same structure as getMELTable over the hel path and the helExpand flag. Only entries
            /// classified as SEL are kept, with their sensor fields; Oem and Event entries are left
            /// to getMELTable.
            /// </summary>
            public string getHELTable(string ip, int page, int perPage)
            {
                string re = "";
                HELTable t = new HELTable();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                try
                {
                    DateTime start = DateTime.UtcNow;
                    DateTime end = start;
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        if (host.cfg.connectionString.Equals(ip))
                        {
                            if (!host.hel.Equals(""))
                            {
                                if (host.helExpand)
                                {
                                    int start_index = (page - 1) * perPage;
                                    int index = 0;
                                    int count = 0;
                                    // firstly , we have to get count
                                    ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, host.hel, "#LogEntryCollection.LogEntryCollection", host.cfg.credential, "");
                                    SELLEZOTask task = new SELLEZOTask(cmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                    task.maxRetry = 5;
                                    SELLEZOResult result = task.runImm();
                                    if ((result.state == Constants.TASK_DONE) && (result.code == 200))
                                    {
                                        JsonObject helObj = new JsonObject(serializer.Deserialize<dynamic>(result.data));
                                        // A missing member count gives 0, and thus 0 pages.
                                        if (helObj.ContainsKey("Members@odata.count"))
                                            t.count = helObj["Members@odata.count"];
                                        else
                                            t.count = 0;
                                        if (helObj.ContainsKey("Members"))
                                        {
                                            foreach (JsonObject record in helObj["Members"])
                                            {
                                                if (index < start_index)
                                                {
                                                    index++;
                                                    continue;
                                                }
                                                // check type
                                                string type = getProperty(record, "EntryType", 0);
                                                if (type.Equals("N/A"))
                                                {
                                                    type = "Oem";
                                                }
                                                // Fix Eldeto bug , the EntryType "OEM" must be changed to "Oem"
                                                if (type.Equals("OEM"))
                                                {
                                                    type = "Oem";
                                                }
                                                if (type.Equals("Event"))
                                                {
                                                    if (!record.ContainsKey("MessageId"))
                                                    {
                                                        type = record.ContainsKey("SensorType") || record.ContainsKey("OemSensorType") ? "SEL" : "Oem";
                                                    }
                                                }
                                                switch (type)
                                                {
                                                    // SEL rows read SensorType, falling back to
                                                    // OemSensorType, and store MessageId as EventData.
                                                    case "SEL":
                                                        HELRecord r = new HELRecord();
                                                        r.Id = record["Id"];
                                                        r.Created = record["Created"];
                                                        r.Severity = record["Severity"];
                                                        r.Message = record["Message"];
                                                        //添加项目 
                                                        if (record.ContainsKey("SensorType"))
                                                        {
                                                            r.SensorType = record["SensorType"];
                                                        }
                                                        else
                                                        {
                                                            r.SensorType = record["OemSensorType"];
                                                        }
                                                        r.EntryCode = record["EntryCode"];
                                                        r.SensorNumber = record["SensorNumber"];
                                                        r.EventData = record["MessageId"];
                                                        t.records.Add(r);
                                                        count++;
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                // count grows only for SEL rows, so the loop keeps
                                                // reading members until it has a full page of them.
                                                if (count >= perPage)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Link-based collection: one request for the list, then one
                                    // per row on the page. Fetching stops before the next request
                                    // once perPage rows are held.
                                    ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, host.hel, "#LogEntryCollection.LogEntryCollection", host.cfg.credential, "");
                                    SELLEZOTask task = new SELLEZOTask(cmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                    task.maxRetry = 5;
                                    SELLEZOResult result = task.runImm();
                                    int start_index = (page - 1) * perPage;
                                    int index = 0;
                                    if ((result.state == Constants.TASK_DONE) && (result.code == 200))
                                    {
                                        JsonObject helObj = new JsonObject(serializer.Deserialize<dynamic>(result.data));
                                        if (helObj.ContainsKey("Members@odata.count"))
                                            t.count = helObj["Members@odata.count"];
                                        else
                                            t.count = 0;
                                        if (helObj.ContainsKey("Members"))
                                        {
                                            foreach (JsonObject row in helObj["Members"])
                                            {
                                                if (index < start_index)
                                                {
                                                    index++;
                                                    continue;
                                                }
                                                if (t.records.Count >= perPage)
                                                    break;
                                                if (row.ContainsKey("@odata.id"))
                                                {
                                                    ICommand recordCmd = CommmandFactory.HttpGetBasicCommand(ip, row["@odata.id"], "#LogEntry.LogEntry", host.cfg.credential, "");
                                                    SELLEZOTask recordTask = new SELLEZOTask(recordCmd, null, Constants.TASK_PRIORITY_HIGH, -1);
                                                    recordTask.maxRetry = 5;
                                                    SELLEZOResult recordResult = recordTask.runImm();
                                                    if ((recordResult.state == Constants.TASK_DONE) && (recordResult.code == 200))
                                                    {
                                                        JsonObject record = new JsonObject(serializer.Deserialize<dynamic>(recordResult.data));
                                                        string type = getProperty(record, "EntryType", 0);
                                                        if (type.Equals("N/A"))
                                                        {
                                                            type = "Oem";
                                                        }
                                                        // Fix Eldeto bug , the EntryType "OEM" must be changed to "Oem"
                                                        if (type.Equals("OEM"))
                                                        {
                                                            type = "Oem";
                                                        }
                                                        if (type.Equals("Event"))
                                                        {
                                                            if (!record.ContainsKey("MessageId"))
                                                            {
                                                                type = record.ContainsKey("SensorType") || record.ContainsKey("OemSensorType") ? "SEL" : "Oem";
                                                            }
                                                        }
                                                        switch (type)
                                                        {
                                                            case "SEL":
                                                                HELRecord r = new HELRecord();
                                                                r.Id = record["Id"];
                                                                r.Created = record["Created"];
                                                                r.Severity = record["Severity"];
                                                                r.Message = record["Message"];
                                                                //添加项目 
                                                                if (record.ContainsKey("SensorType"))
                                                                {
                                                                    r.SensorType = record["SensorType"];
                                                                }
                                                                else
                                                                {
                                                                    r.SensorType = record["OemSensorType"];
                                                                }
                                                                r.EntryCode = record["EntryCode"];
                                                                r.SensorNumber = record["SensorNumber"];
                                                                r.EventData = record["MessageId"];
                                                                t.records.Add(r);
                                                                break;
                                                            default:
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Built whether or not the fetch succeeded. It uses the same page arithmetic
                    // as getMELTable, so perPage 0 throws here too.
                    HELTable r = new HELTable();
                    r.page = page;
                    r.count = t.count;
                    r.numPages = (t.count + perPage - 1) / (perPage);
                    r.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", DateTime.UtcNow);
                    r.records = t.records.Take(perPage).ToList<HELRecord>();
                    re = serializer.Serialize(r);
                }
                return re;
            }
            /// <summary>
            /// Adds a host only if the address appears in the stored discovery result under key,
            /// using the credential kept with that discovery. The configuration is saved only on
            /// success. Any false return from SELLEZOCfgManager.add is reported as IPC_DUPLICATE.
            /// </summary>
            public int addHost(string key, string ip)
            {
                // lookup key in discovery result
                Dictionary<string, string> result = SELLEZODiscoveryManager.getDiscoveryResult(key);
                if (result.ContainsKey(ip))
                {
                    // add enabled only logon success
                    bool b_add = SELLEZOCfgManager.add(key, ip, SELLEZODiscoveryManager.getDiscoveryCredential(key));
                    if (b_add)
                    {
                        SELLEZOCfgManager.save();
                        return Constants.IPC_OK;
                    }
                    return Constants.IPC_DUPLICATE;
                }
                else
                {
                    // no result ,discover first
                    return Constants.IPC_NOT_FOUND;
                }
            }

            /// <summary>
            /// Returns the configuration manager's own text form of the host list.
            /// </summary>
            public string getHosts()
            {
                return SELLEZOCfgManager.toString();
            }

            /// <summary>
            /// Removes the host, drops its queued tasks so none run against it afterwards, then
            /// saves. It always reports IPC_OK, whether or not the key existed.
            /// </summary>
            public int removeHost(string key)
            {
                SELLEZOCfgManager.del(key);
                SELLEZOQueue.clearTasks(key);
                SELLEZOCfgManager.save();
                return Constants.IPC_OK;
            }

            /// <summary>
            /// Passes the parameter string to the discovery manager unchanged and always returns
            /// IPC_OK; a failure inside it reaches the client as a fault.
            /// </summary>
            public int addDiscovery(string param)
            {
                SELLEZODiscoveryManager.addDiscovery(param);
                return Constants.IPC_OK;
            }

            public int updDiscovery(string key, string param)
            {
                return Constants.IPC_OK;
            }

            public int delDiscovery(string key)
            {
                return Constants.IPC_OK;
            }

            public string getDiscoveries()
            {
                return "[]";
            }

            /// <summary>
            /// Returns the discovery manager's address map for key as is.
            /// </summary>
            public Dictionary<string, string> getDiscoveryResult(string key)
            {
                return SELLEZODiscoveryManager.getDiscoveryResult(key);
            }

            /// <summary>
            /// Each entry joins the command key and the seconds left before the task is due with a
            /// semicolon. Example: delaySec 60 with dt 15 seconds ago gives key;45. An overdue task
            /// gives a negative number.
            /// </summary>
            public List<string> getScheduledTaskKeys()
            {
                List<string> re = new List<string>();
                // A failure while enumerating is logged, and the entries built so far are
                // returned.
                try
                {
                    foreach (SELLEZOTask task in SELLEZOQueue.ScheduledTasks)
                        re.Add(task.cmd.key() + ";" + (task.delaySec - (DateTime.UtcNow - task.dt).TotalSeconds));
                }
                catch (Exception e)
                {
                    MyLog.writeLog("Service.getScheduledTaskKeys", e.Message);
                }
                return re;
            }

            /// <summary>
            /// Lists the keys in the host's result pool, which getResult can then fetch. Unlike the
            /// other host lookups, it does not check connectionString. An unknown address or a
            /// failure gives an empty list.
            /// </summary>
            public List<string> getResultKeys(string ip)
            {
                List<string> re = new List<string>();
                try
                {
                    if (SELLEZOCfgManager.hosts.ContainsKey(ip))
                    {
                        SELLEZOHost host = SELLEZOCfgManager.hosts[ip];
                        return host.resultPool.pool.Select(x => x.Key).ToList<string>();
                    }
                }
                catch (Exception e)
                {
                    MyLog.writeLog("Service.getResultKeys", e.Message);
                }
                return re;
            }

            /// <summary>
            /// Saves the queued tasks as a side effect on every call, then reports the worker,
            /// high, low and scheduled counts as one semicolon-separated string, for example
            /// 4;0;12;3.
            /// </summary>
            public string getWorkerTaskCount()
            {
                SELLEZOQueue.saveTasks();
                return SELLEZOQueue.WorkerCount + ";"
                    + SELLEZOQueue.HighTaskCount + ";"
                    + SELLEZOQueue.LowTaskCount + ";"
                    + SELLEZOQueue.ScheduledTaskCount;
            }

            /// <summary>
            /// Credential calls forward to CredentialManager and return its status codes unchanged.
            /// </summary>
            public int addCredential(string name, string desc, string username, string password)
            {
                return CredentialManager.addCredential(name, desc, username, password);
            }
            /// <summary>
            /// Serializes the list returned by CredentialManager to JSON, with no length limit.
            /// </summary>
            public string getCredentialNames()
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                string json = serializer.Serialize(CredentialManager.getCredentialList());
                return json;
            }

            /// <summary>
            /// Takes the current username and password along with the new ones; checking them is
            /// left to CredentialManager.
            /// </summary>
            public int updCredential(string name, string desc, string old_username, string old_password, string username, string password)
            {
                return CredentialManager.updCredential(name, desc, old_username, old_password, username, password);
            }

            public int delCredential(string name, string old_username, string old_password)
            {
                return CredentialManager.delCredential(name, old_username, old_password);
            }
        }
    }
}
