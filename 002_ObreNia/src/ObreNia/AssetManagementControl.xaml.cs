/*
 * Hosts an HTML user interface inside the embedded browser `wb` and connects its script to
 * host-management services. Page script calls `OprateBasic.runCS` with a function name and JSON
 * text. That method dispatches to the IPC client, to the asset list module, or to this control's
 * fetch methods. Each fetch method turns the Redfish resources cached for one host into a JSON
 * summary for the page. C# calls back into the page through `runJS`, which runs on the dispatcher
 * thread. `Grid_Initialized` loads the page and installs the scripting object. The page's
 * `onDocumentReady` call then builds `assetList` and `detailsTab`, so every `runCS` command that
 * uses them depends on that call having run first. The static `visibleHosts` and `selectedIP`,
 * together with `_tabIndex`, carry the monitoring and selection state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using com.Eldeto.Log;
using Eldeto.Redfish.Connector;
using JsonObject = com.Eldeto.JsonObject;

namespace ObreNia
{
    [System.ComponentModel.Composition.Export]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class AssetManagementControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Has the same signature as `onDebugMessageCallback`, taking one message string and
        /// returning nothing.
        /// </summary>
        public delegate void DebugMessageCallback(string str);
        /// <summary>
        /// Has the same signature as `runJS`: a script function name and one string argument in,
        /// the script's result as a string out.
        /// </summary>
        public delegate string RunJSCallback(string func, string param);
        /// <summary>
        /// Built in `onDocumentReady` and null until then. Its `hosts` collection, keyed by IP
        /// address, is the source for monitoring, selection and every fetch method below.
        /// </summary>
        public ModAssetList assetList;
        /// <summary>
        /// Detail area built in `onDocumentReady`. Its six pages are created in a fixed order,
        /// which is what makes tab indexes 0 to 5 mean the same pages that `onTabChanged` and
        /// `pageGet` use.
        /// </summary>
        public ModTabList detailsTab;
        public ModFRU fruPage = null;
        public ModComponentInfo cominfoPage = null;
        public ModPowerSupplySummary pssPage = null;
        public ModSensor sensorPage = null;
        public ModHEL helPage = null;
        public ModMEL melPage = null;
        /// <summary>
        /// Index of the detail tab last chosen in the page. It starts at 0, the first page created,
        /// and is kept when a different asset is selected, so the same tab is shown for the new
        /// host.
        /// </summary>
        private int _tabIndex = 0;
        /// <summary>
        /// Column index reported with the last asset selection; it is only stored here.
        /// </summary>
        private int _colIndex;
        /// <summary>
        /// Static, so it is shared by every instance of this control. Holds the list of IPs the
        /// page last reported as visible, and stays null until the first successful
        /// `monitoringHosts` call. Typed dynamic, so `Contains` is bound at run time against the
        /// stored `List&lt;string&gt;`.
        /// </summary>
        private static dynamic visibleHosts = null;
        /// <summary>
        /// Static IP of the selected asset; the empty string means nothing is selected.
        /// `monitoringHosts` never stops monitoring this host even when it scrolls out of view.
        /// </summary>
        private static String selectedIP = "";

        /// <summary>
        /// Native entry points of the IPMI library, called with the Cdecl convention. The explicit
        /// `LPStr` marshaling sends the three strings as ANSI char pointers, overriding
        /// `CharSet.Unicode` for these parameters, and the int return is the library's status code.
        /// </summary>
        [DllImport("libipmilib.dll", EntryPoint = "setIPMIConfigWithIP", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int _setIPMIConfigWithIP(
           [MarshalAs(UnmanagedType.LPStr)] string ip,
           [MarshalAs(UnmanagedType.LPStr)] string username,
           [MarshalAs(UnmanagedType.LPStr)] string password);

        /// <summary>
        /// Takes no arguments and returns the library's int status.
        /// </summary>
        [DllImport("libipmilib.dll", EntryPoint = "connection", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int _connection();

        [DllImport("libipmilib.dll", EntryPoint = "disconnection", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int _disconnection();

        /// <summary>
        /// Takes the same ip, username and password triple, marshaled as ANSI strings like
        /// `setIPMIConfigWithIP`.
        /// </summary>
        [DllImport("libipmilib.dll", EntryPoint = "getLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int _getLicense(
          [MarshalAs(UnmanagedType.LPStr)] string ip,
          [MarshalAs(UnmanagedType.LPStr)] string username,
          [MarshalAs(UnmanagedType.LPStr)] string password);

        /// <summary>
        /// Single shared client from `GetInstance`. Host lists, discovery, credentials and the
        /// HEL/MEL tables all go through it.
        /// </summary>
        public IPCClient ipcClient = IPCClient.GetInstance();
        /// <summary>
        /// Runs `action` on the UI thread and returns its value. From a worker thread it blocks
        /// until the dispatcher has run the delegate. If `action` throws, the exception comes back
        /// out of `Dispatcher.Invoke` to the caller and no result is returned.
        /// </summary>
        public T Invoke<T>(Func<T> action)
        {
            T result;
            if (this.Dispatcher.CheckAccess())
            {
                // Already on the dispatcher thread, so the action runs directly without queuing.
                return action.Invoke();
            }
            else
            {
                // Written by the closure on the UI thread and read here after the wait returns.
                result = default(T);
                using (ManualResetEvent reset = new ManualResetEvent(false))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        result = action.Invoke();
                        reset.Set();
                    }));
                    reset.WaitOne();
                }
            }

            return result;
        }


        /// <summary>
        /// Instance exposed to the page's script as `window.external` through
        /// `wb.ObjectForScripting`. It must be `ComVisible` for the browser to reach its public
        /// methods.
        /// </summary>
        [ComVisible(true)]
        public class OprateBasic
        {
            /// <summary>
            /// Back-reference used by every command to reach the control's modules, fields and
            /// methods.
            /// </summary>
            private AssetManagementControl instance;

            public OprateBasic(AssetManagementControl instance)
            {
                this.instance = instance;
            }
            /// <summary>
            /// Entry point for every call from page script. Returns a string that is empty for
            /// commands that only act. `json` must be valid JSON, because `Deserialize` throws
            /// before the switch is reached otherwise. An unknown `func` does nothing and returns
            /// an empty string. The casts on `param` entries go through the `JsonObject` wrapper's
            /// conversions, so a missing or wrongly typed key fails at the cast.
            /// </summary>
            public string runCS(string func, string json)
            {
                JavaScriptSerializer json_parser = new JavaScriptSerializer();
                // Lifts the serializer's default length limit, so large result payloads from the
                // page are not rejected.
                json_parser.MaxJsonLength = Int32.MaxValue;
                JsonObject.JsonObject param = new JsonObject.JsonObject(json_parser.Deserialize<Object>(json));
                string retval = "";

                switch (func)
                {
                    case "onToggleDebugView":
                        // Flips the hidden debug panel on and off; this state is not stored
                        // anywhere else.
                        instance.debugView.Visibility = (instance.debugView.Visibility == Visibility.Hidden) ? Visibility.Visible : Visibility.Hidden;
                        break;
                    case "onDebugMessage":
                        instance.onDebugMessageCallback((string)param["msg"]);
                        break;
                    case "onDocumentReady":
                        instance.onDocumentReady();
                        break;
                    case "monitoringHosts":
                        instance.monitoringHosts(param);
                        break;
                    case "onAssetSelected":
                        // Marks the row as refreshing before the selection changes. The IP and
                        // column are passed with -1 in the tab position; `onTabChanged` passes the
                        // opposite pattern, an empty IP and -1 column with a real tab index.
                        instance.assetList.setRefreshing((String)param["ip"], (int)param["colIndex"], -1);
                        instance.onAssetSelected((string)param["ip"], (int)param["colIndex"]);
                        break;
                    case "onTabChanged":
                        instance.assetList.setRefreshing("", -1, (int)param["tabIndex"]);
                        instance.onTabChanged((int)param["tabIndex"]);
                        break;

                    case "fetchFRUData":
                        // The four fetch commands return the JSON built by the matching
                        // `fetch*Data` method from data already cached for that host.
                        retval = instance.fetchFRUData((String)param["ip"]);
                        break;
                    case "fetchComponentInfoData":
                        retval = instance.fetchComponentInfoData((String)param["ip"]);
                        break;
                    case "fetchPowerSupplyData":
                        retval = instance.fetchPowerSupplyData((String)param["ip"]);
                        break;
                    case "fetchSensorData":
                        retval = instance.fetchSensorData((String)param["ip"]);
                        break;

                    case "helTable":
                        // Event log tables are paged by the IPC service itself, using the page
                        // number and page size sent by the script.
                        retval = instance.ipcClient.getHELTable((String)param["ip"], (int)param["page"], (int)param["perPage"]);
                        break;
                    case "melTable":
                        retval = instance.ipcClient.getMELTable((String)param["ip"], (int)param["page"], (int)param["perPage"]);
                        break;
                    case "resolveIP":
                        if (Utility.getInterfaceType((string)param["ip"]) == "v6")
                            retval = string.Format("[{0}]", (string)param["ip"]);
                        else
                            retval = (string)param["ip"];
                        string url = "https://" + retval;
                        try
                        {
                            // `UseShellExecute` hands the URL to the system's default browser
                            // rather than the embedded one, which blocks navigation.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            // Failure to launch is only written to the console; the command still
                            // returns the resolved host.
                            Console.WriteLine("Error opening URL: " + ex.Message);
                        }
                        break;

                    case "fetchFanModeOptions":
                        // Returns the current fan mode and its allowed values as JSON; the setter
                        // below sends back one chosen mode string.
                        retval = instance.fetchFanModeOptions((String)param["ip"]);
                        break;
                    case "setFanMode":
                        instance.assetList.setFanMode((string)param["ip"], (string)param["Mode"]);
                        break;
                    case "uidLocate":
                        // The LED state string from the page is forwarded unchanged to the asset
                        // list.
                        instance.assetList.uidLocate((string)param["ip"], (string)param["IndicatorLED"]);
                        break;
                    case "intrusionReset":
                        instance.assetList.intrusionReset((string)param["ip"]);
                        break;
                    case "bmcColdReset":
                        instance.assetList.bmcColdReset((string)param["ip"]);
                        break;
                    case "deep":
                        instance.assetList.deep((string)param["ip"]);
                        break;


                    /* Discovery Dialog */
                    case "discovery":
                        // Forwards the raw JSON text, not the parsed `param`, so the IPC service
                        // receives the page's request exactly as sent.
                        instance.ipcClient.addDiscovery(json);
                        break;

                    // Turns the IPC discovery map of IP to status string into a JSON array of
                    // `SearchResult`. An empty status gives state 1 with no message. Otherwise the
                    // value is expected as "number;message": "0;Timeout" yields state 0, message
                    // "Timeout", and any message containing "Receiving" forces state -4 whatever
                    // number precedes it.
                    case "discoveryResult":
                        List <SearchResult> searchResults = new List<SearchResult>();
                        Dictionary<string, string> retResult = instance.ipcClient.getDiscoveryResult("");
                        foreach (KeyValuePair<string, string> kvp in retResult)
                        {
                            if (kvp.Value.Equals(""))
                            {
                                SearchResult result = new SearchResult();
                                result.ip = kvp.Key;
                                result.state = 1;
                                result.msg = "";
                                searchResults.Add(result);
                            }
                            else
                            {
                                // The pattern is a plain semicolon, which has no special meaning
                                // in a regular expression.
                                string[] parts = System.Text.RegularExpressions.Regex.Split(kvp.Value, ";");
                                SearchResult searchResult = new SearchResult();
                                searchResult.ip = kvp.Key;
                                if (parts[1].Contains("Receiving"))
                                {
                                    searchResult.state = -4;
                                    searchResult.msg = parts[1];
                                }
                                else
                                {
                                    // `Convert.ToInt32` throws `FormatException` if the part
                                    // before the semicolon is not an integer.
                                    searchResult.state = Convert.ToInt32(parts[0]);
                                    searchResult.msg = parts[1];
                                }
                                searchResults.Add(searchResult);
                            }
                        }
                        retval = json_parser.Serialize(searchResults);
                        break;

                    case "addHost":
                        {
                            // The IP serves as both the connection string and the display name.
                            string connection = (string)param["ip"];
                            string name = (string)param["ip"];
                            // The host appears in the list only after the IPC service accepts it
                            // with 0, and it is then added as reachable.
                            if (instance.ipcClient.addHost(connection, name) == 0)
                            {
                                instance.assetList.addHost(connection, name, true);
                            }
                            break;
                        }
                    case "removeHost":
                        {
                            string connection = (string)param["ip"];
                            string name = (string)param["ip"];
                            // Removes the host from the service first, then from the list, so that
                            // neither keeps a host the other has dropped.
                            instance.ipcClient.removeHost(connection);
                            instance.assetList.removeHost(connection);
                            // Removing the selected asset also clears the selection and hides the
                            // detail panel, so it does not keep showing a host that no longer
                            // exists.
                            if (connection.Equals(selectedIP))
                            {
                                selectedIP = "";
                                // Builds a jQuery snippet such as `$('#detail').hide();` from the
                                // tab's target and runs it through the page's `runJS` function.
                                instance.detailsTab.runJS("runJS", "$('#" + instance.detailsTab.target + "').hide();");
                            }
                            break;
                        }

                    /* Manage Dialog */
                    case "addCredential":
                        {
                            // The second argument is always passed as an empty string. Each
                            // outcome code from the IPC client is reported to the user in a
                            // message box.
                            int res = instance.ipcClient.addCredential((string)param["credentialName"], "", (string)param["username"], (string)param["password"]);
                            if (res == Constants.IPC_EXCEPTION)
                                System.Windows.MessageBox.Show("Exception");
                            else if (res == Constants.IPC_DUPLICATE)
                                System.Windows.MessageBox.Show("Cannot add credential " + (string)param["credentialName"] + " already exists.");
                            else
                                System.Windows.MessageBox.Show("Done.");
                            break;
                        }

                    case "getCredentialNames":
                        // Returned as the IPC client produces it, with no parsing here.
                        retval = instance.ipcClient.getCredentialNames();
                        break;

                    case "updCredential":
                        {
                            // An update needs the old username and password, which the service
                            // checks; a mismatch comes back as `IPC_WRONG_USN_PSW`.
                            int res = instance.ipcClient.updCredential((string)param["credentialName"], "", (string)param["old_username"], (string)param["old_password"], (string)param["username"], (string)param["password"]);
                            if (res == Constants.IPC_EXCEPTION)
                                System.Windows.MessageBox.Show("Exception");
                            else if (res == Constants.IPC_NOTFOUND)
                                System.Windows.MessageBox.Show("Cannot update credential, " + (string)param["credentialName"] + " not found.");
                            else if(res == Constants.IPC_WRONG_USN_PSW)
                                System.Windows.MessageBox.Show("Failed to update credential.");
                            else
                                System.Windows.MessageBox.Show("Done.");
                            break;
                        }

                    case "delCredential":
                        {
                            // A delete is authorized the same way, with the stored username and
                            // password.
                            int res = instance.ipcClient.delCredential((string)param["credentialName"], (string)param["old_username"], (string)param["old_password"]);
                            if (res == Constants.IPC_EXCEPTION)
                                System.Windows.MessageBox.Show("Exception");
                            else if (res == Constants.IPC_NOTFOUND)
                                System.Windows.MessageBox.Show("Cannot delete credential, " + (string)param["credentialName"] + " not found.");
                            else if (res == Constants.IPC_WRONG_USN_PSW)
                                System.Windows.MessageBox.Show("Failed to delete credential.");
                            else
                                System.Windows.MessageBox.Show("Done.");
                            break;
                        }
                }
                // Commands that do not assign `retval` return the empty string set before the
                // switch.
                return retval;
            }
        };

        /// <summary>
        /// Calls a global function of the loaded page with one string argument and returns its
        /// result as text, or "" when the script returns nothing. On the UI thread it calls
        /// directly, and any exception reaches the caller. From other threads it marshals the call,
        /// and an exception there is logged and "" is returned. The modules built in
        /// `onDocumentReady` all receive this method to drive the page.
        /// </summary>
        public string runJS(string func, string param)
        {
            if (this.Dispatcher.CheckAccess())
            {
                string result = "";
                object retval = wb.InvokeScript(func, new Object[] { param });
                if (retval != null)
                    result = retval.ToString();
                else
                    result = "";
                return result;
            }

            string resultstring = "";
            try
            {
                using (ManualResetEvent reset = new ManualResetEvent(false))
                {
                    // `Dispatcher.Invoke` runs the delegate synchronously on the UI thread, so
                    // `resultstring` is filled before it is read below.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        var result = wb.InvokeScript(func, new Object[] { param });
                        if (result != null)
                            resultstring = result.ToString();
                        else
                            resultstring = "";
                        reset.Set();
                    }));
                    reset.WaitOne();
                }
            }
            catch (Exception e)
            {
                MyLog.writeLog("AssetManagementControl.runJS", e.Message);
            }

            return resultstring;
        }
        /// <summary>
        /// Time of the previous debug line, starting when the control is constructed. Each debug
        /// line is prefixed with the milliseconds elapsed since the previous one.
        /// </summary>
        DateTime start = DateTime.UtcNow;

        /// <summary>
        /// Appends a timestamped message to the debug text box from any thread. For example,
        /// messages arriving 250 ms apart are written as "250\t&lt;message&gt;". A failure while
        /// marshaling is logged, not thrown.
        /// </summary>
        public void onDebugMessageCallback(string message)
        {
            if (this.Dispatcher.CheckAccess())
            {
                var now = DateTime.UtcNow;
                TimeSpan diff = now - start;
                start = now;
                // `Convert.ToInt32` rounds the fractional milliseconds to the nearest integer.
                textBox.AppendText(Convert.ToInt32(diff.TotalMilliseconds).ToString() + "\t" + message + System.Environment.NewLine);
                textBox.ScrollToEnd();
            }
            else
            {
                try
                {
                    using (ManualResetEvent reset = new ManualResetEvent(false))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            var now = DateTime.UtcNow;
                            TimeSpan diff = now - start;
                            start = now;
                            textBox.AppendText(Convert.ToInt32(diff.TotalMilliseconds).ToString() + "\t" + message + System.Environment.NewLine);
                            textBox.ScrollToEnd();
                            reset.Set();
                        }));
                        reset.WaitOne();
                    }
                }
                catch (Exception e)
                {
                    MyLog.writeLog("AssetManagementControl.onDebugMessageCallback", e.Message);
                }
            }
        }
        //Control constructor
        public AssetManagementControl()
        {
            // Creates the XAML-declared elements such as `wb`, `textBox` and `debugView` that the
            // rest of the class uses.
            InitializeComponent();
        }

        // destructor
        ~AssetManagementControl()
        {
        }

        private void wb_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises `PropertyChanged` for the named property; nothing is raised when no handler is
        /// attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts the UI: hides the debug panel, loads the HTML produced by `HomePage` into the
        /// browser, and installs the scripting bridge. The page reaches C# only through this
        /// object, and its "onDocumentReady" call is what builds the modules.
        /// </summary>
        private void Grid_Initialized(object sender, EventArgs e)
        {
            debugView.Visibility = Visibility.Hidden;
            HomePage hp = new HomePage("MainPage", "", "");
            String html = hp.getHtml();
            wb.NavigateToString(html);

            wb.ObjectForScripting = new OprateBasic(this);
        }
        public class DiscoveryResult
        {
            public int state;
            public string ip;
            public string msg;
            public List<SearchResult> list = new List<SearchResult>();
        }

        /// <summary>
        /// One row of the discovery result array. `JavaScriptSerializer` writes the public fields
        /// `state`, `ip` and `msg` as the JSON keys the page reads.
        /// </summary>
        public class SearchResult
        {
            public int state;
            public string ip;
            public string msg;
        }

        public void parseResource(dynamic dic, Dictionary<string, string> resList)
        {
            List<string> keys = new List<string>();

            foreach (KeyValuePair<string, dynamic> kvp in dic)
            {
                if (kvp.Key.Equals("@odata.id"))
                {
                    string oid = kvp.Value;
                    if (!resList.ContainsKey(oid))
                    {
                        resList.Add(kvp.Value, "");
                    }
                }
                if (kvp.Value != null)
                    if (kvp.Value.GetType() == typeof(Dictionary<string, object>))
                        parseResource(kvp.Value, resList);
            }
        }

        /// <summary>
        /// Called once the page has loaded. It builds the asset list and the detail tab modules,
        /// creates the six tab pages in index order, and renders the list. It then loads the saved
        /// host configurations from the IPC service as a JSON array and adds each host as not yet
        /// reachable. `doPaging` runs once, after all hosts have been added.
        /// </summary>
        public void onDocumentReady()
        {
            /* Assets */
            assetList = new ModAssetList(runJS, "master", "assetList", "ASSETLIST");

            /* Detail Tab */
            detailsTab = new ModTabList(runJS, "detail", "detailsTab", "TABLIST");

            /* Detail Tabs */
            var tabpage = detailsTab.pageCreate("fruPage", "Detail", "imgHardwareInfo");
            // Each page's module is constructed with the page name as both of its name arguments,
            // plus its own type tag.
            tabpage.mod = new ModFRU(runJS, tabpage.name, tabpage.name, "FRU");

            tabpage = detailsTab.pageCreate("cominfoPage", "Component Information", "imgHardwareInfo");
            tabpage.mod = new ModComponentInfo(runJS, tabpage.name, tabpage.name, "COMINFO");

            tabpage = detailsTab.pageCreate("pssPage", "Power Supply Summary", "imgPSU");
            tabpage.mod = new ModPowerSupplySummary(runJS, tabpage.name, tabpage.name, "PSS");

            tabpage = detailsTab.pageCreate("sensorPage", "Sensor", "imgSENSOR");
            tabpage.mod = new ModSensor(runJS, tabpage.name, tabpage.name, "SENSOR");

            tabpage = detailsTab.pageCreate("helPage", "Health Event Log", "imgHEL");
            tabpage.mod = new ModHEL(runJS, tabpage.name, tabpage.name, "HEL");

            tabpage = detailsTab.pageCreate("melPage", "Maintenance Event Log", "imgMEL");
            tabpage.mod = new ModMEL(runJS, tabpage.name, tabpage.name, "MEL");

            assetList.render();

            String json_hosts = ipcClient.getHosts();
            List<HostConfig> config = new List<HostConfig>();

            var json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;
            // Expects JSON that deserializes to a list of `HostConfig`; each entry's
            // `connectionString` is used as both the key and the label.
            config = json_parser.Deserialize<List<HostConfig>>(json_hosts);

            bool reachable = false;
            foreach (HostConfig item in config)
            {
                assetList.addHost(item.connectionString, item.connectionString, reachable);
            }
            
            assetList.doPaging();
        }

        /// <summary>
        /// Collects the cached "#FanMode.FanMode" resources of one host and returns `{mode,
        /// options}` as JSON. Only results with code 200 contribute. With several such resources,
        /// the last one's `Mode` wins and their allowable values are appended together. A host
        /// without such resources gives an empty `FanMode`.
        /// </summary>
        private string fetchFanModeOptions(string ip)
        {
            JavaScriptSerializer json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;

            List <rfResource> resources = assetList.hosts[ip].getResource("#FanMode.FanMode");
            FanMode fanMode = new FanMode();
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        JsonObject.JsonObject json = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));

                        fanMode.mode = (string)json["Mode"];
                        if (json.ContainsKey("Mode@Redfish.AllowableValues")){
                            foreach (JsonObject.JsonObject item_value in json["Mode@Redfish.AllowableValues"])
                            {
                                fanMode.options.Add((string)item_value);
                            }
                        }
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                }
            }
            return json_parser.Serialize(fanMode);
        }

        /// <summary>
        /// Reconciles monitoring with the IPs currently shown in the page. Hosts that left the
        /// visible set are marked hidden and switched to maintenance, unless they are the selected
        /// host. Hosts that newly entered it are marked visible and monitored. Hosts in both sets
        /// are left alone. Example: previous [A, B], new [B, C], selected A: A and B are untouched
        /// and C starts monitoring. A null "ips" list counts as an empty set. `runCS` discards the
        /// returned string.
        /// </summary>
        private String monitoringHosts(JsonObject.JsonObject param)
        {
            // Works from a local copy of the shared list, which is only replaced once every step
            // below has succeeded.
            dynamic _visibleHosts = visibleHosts;
            List<string> visibleList = new List<string>();
            if (param["ips"] != null)
            {
                try
                {
                   foreach (string ip in param["ips"].toDynamic())
                    {
                        visibleList.Add(ip);
                    }
                }
                catch (Exception e)
                {
                    MyLog.writeLog("monitoringHosts", "Error processing param[\"ips\"]: " + e.Message);
                    // On any error the method returns early, so `visibleHosts` keeps the previous
                    // set and the next call compares against it again.
                    return "Error processing param[\"ips\"]";
                }
            }

            if (_visibleHosts != null)
            {
                try
                {
                    foreach (string ip in _visibleHosts)
                    {
                        if (visibleList.Contains(ip) == false && !ip.Equals(selectedIP))
                        {
                            if (assetList.hosts.ContainsKey(ip))
                            {
                                assetList.hosts[ip].visible = false;
                                assetList.hosts[ip].maintenance();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MyLog.writeLog("monitoringHosts", "Error processing previousVisibleHosts: " + e.Message);
                    return "Error processing previousVisibleHosts";
                }
            }

            try
            {
                foreach (string ip in visibleList)
                {
                    // On the first call `_visibleHosts` is null, so every listed host that exists
                    // in `assetList` starts monitoring.
                    if (_visibleHosts == null || !_visibleHosts.Contains(ip))
                    {
                        if (assetList.hosts.ContainsKey(ip))
                        {
                            assetList.hosts[ip].visible = true;
                            assetList.hosts[ip].monitor();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLog.writeLog("monitoringHosts", "Error processing ips: " + e.Message);
                return "Error processing ips";
            }

            // The new list becomes the baseline for the next call and for `onAssetSelected`.
            visibleHosts = visibleList;

            return "";
        }
        /// <summary>
        /// Writes the IPC service's worker and task counts to the debug box, under a header naming
        /// the three semicolon-separated fields.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            String result = ipcClient.getWorkerTaskCount();
            textBox.AppendText("workers;tasks;scheduled" + System.Environment.NewLine);
            textBox.AppendText(result  + System.Environment.NewLine);
            textBox.ScrollToEnd();
        }

        private void btnTest2_Click(object sender, RoutedEventArgs e)
        {
            // JavaScript source text, passed to the page's `runJS` function to be run inside the
            // page.
            string func = @"
                 assetList.toggleMinimize();
            ";
            runJS("runJS", func);
        }

        /// <summary>
        /// Shows the page's current DOM, read with `eval` of `outerHTML`, in a message box and in
        /// the debug text box.
        /// </summary>
        private void btnSource_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Source");

            string data = (string)wb.InvokeScript("eval", new object[] { "document.documentElement.outerHTML;" });
            MessageBox.Show(data);
            textBox.Text = data;
        }

        private String fetchFRUData(string ip)
        {
            JavaScriptSerializer json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;
            // Serializes the host's stored FRU object exactly as it is; no filtering or timestamp
            // handling is done here.
            return json_parser.Serialize(assetList.hosts[ip].fru);
        }

        /// <summary>
        /// Builds the processor and memory lists for one host from cached results with code 200.
        /// `refreshAt` starts at the current UTC time and is lowered to the oldest result timestamp
        /// seen, including results that failed. Example: results stamped 10:00:05 and 10:00:02 give
        /// `dt` showing [10:00:02]. If no result is older than the start time, `dt` is the empty
        /// string.
        /// </summary>
        private String fetchComponentInfoData(string ip)
        {
            DateTime refreshAt = DateTime.UtcNow;
            DateTime last = refreshAt;

            JavaScriptSerializer json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;

            ComponentInfo cominfo = new ComponentInfo();
            List<rfResource> resources = assetList.hosts[ip].getResource("#Processor.Processor");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        Processor processor = new Processor();
                        JsonObject.JsonObject json = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        // Nested "Status" object; a result without it fails on this lookup.
                        processor.State = (string)json["Status"]["State"];
                        processor.Health = (string)json["Status"]["Health"];
                        processor.Name = (string)json["Name"];
                        processor.Model = (string)json["Model"];
                        processor.OperatingSpeedMHz = (string)json["OperatingSpeedMHz"];
                        processor.TotalCores = (string)json["TotalCores"];
                        processor.TotalThreads = (string)json["TotalThreads"];
                        processor.Manufacturer = (string)json["Manufacturer"];
                        cominfo.processors.Add(processor);
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                    // Counts the timestamp of every result present, whatever its code, so `dt`
                    // reflects the oldest data the host attempted to read.
                    if (DateTime.Compare(item.result.dt, refreshAt) < 0)
                        refreshAt = item.result.dt;
                }
            }

            resources = assetList.hosts[ip].getResource("#Memory.Memory");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        Memory memory = new Memory();
                        JsonObject.JsonObject json = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        memory.State = (string)json["Status"]["State"];
                        memory.Health = (string)json["Status"]["Health"];
                        memory.Name = (string)json["Name"];
                        memory.MemoryDeviceType = (string)json["MemoryDeviceType"];
                        memory.ErrorCorrection = (string)json["ErrorCorrection"];
                        memory.OperatingSpeedMhz = (string)json["OperatingSpeedMhz"];
                        memory.CapacityMiB = (string)json["CapacityMiB"];
                        memory.SerialNumber = (string)json["SerialNumber"];
                        memory.PartNumber = (string)json["PartNumber"];
                        memory.Manufacturer = (string)json["Manufacturer"];
                        cominfo.memory.Add(memory);
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                    if (DateTime.Compare(item.result.dt, refreshAt) < 0)
                        refreshAt = item.result.dt;
                }
            }

            // `last` still holds the starting time, so equality means no result moved `refreshAt`.
            if (refreshAt != last)
                cominfo.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", refreshAt);
            else
                cominfo.dt = "";

            return json_parser.Serialize(cominfo);
        }

        /// <summary>
        /// Flattens the "PowerSupplies" arrays of all cached "#Power.Power" results into one PSU
        /// list, with `dt` computed like `fetchComponentInfoData`: oldest result time, or "" if
        /// none is older than now.
        /// </summary>
        private String fetchPowerSupplyData(string ip)
        {
            DateTime refreshAt = DateTime.UtcNow;
            DateTime last = refreshAt;

            JavaScriptSerializer json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;

            PSUList psuList = new PSUList();
            List<rfResource> resources = assetList.hosts[ip].getResource("#Power.Power");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        JsonObject.JsonObject json = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        if (json.ContainsKey("PowerSupplies"))
                        {
                            foreach (JsonObject.JsonObject obj in json["PowerSupplies"])
                            {
                                PSU psu = new PSU();
                                psu.State = (string)obj["Status"]["State"];
                                // An absent supply gets "N/A" as its health instead of the value
                                // read from "Status"; every other field is still copied.
                                if (!psu.State.Equals("Absent"))
                                {
                                    psu.Health = (string)obj["Status"]["Health"];
                                }
                                else
                                {
                                    psu.Health = "N/A";
                                }
                                psu.SerialNumber = (string)obj["SerialNumber"];
                                psu.Model = (string)obj["Model"];
                                psu.PowerSupplyType = (string)obj["PowerSupplyType"];
                                psu.PartNumber = (string)obj["PartNumber"];
                                psu.Manufacturer = (string)obj["Manufacturer"];
                                psu.SensorNumber = (string)obj["SensorNumber"];
                                psu.LineInputVoltage = (string)obj["LineInputVoltage"];
                                psu.PowerCapacityWatts = (string)obj["PowerCapacityWatts"];
                                psu.LastPowerOutputWatts = (string)obj["LastPowerOutputWatts"];
                                psu.FirmwareVersion = (string)obj["FirmwareVersion"];
                                psuList.psus.Add(psu);
                            }
                        }
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                    if (DateTime.Compare(item.result.dt, refreshAt) < 0)
                        refreshAt = item.result.dt;
                }
            }
            if (refreshAt != last)
                psuList.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", refreshAt);
            else
                psuList.dt = "";
            return json_parser.Serialize(psuList);
        }

        /// <summary>
        /// Builds one sensor table from three resource kinds. From "#Sensor.Sensor" it takes only
        /// the VBAT entry. From "#Power.Power" it takes the "Voltages" entries, and from
        /// "#Thermal.Thermal" the "Temperatures" and "Fans" entries. Only Power and Thermal results
        /// move `refreshAt`, so the VBAT sensor source does not affect `dt`.
        /// </summary>
        private String fetchSensorData(string ip)
        {
            bool vbatExist = false;
            DateTime refreshAt = DateTime.UtcNow;
            DateTime last = refreshAt;

            JavaScriptSerializer json_parser = new JavaScriptSerializer();
            json_parser.MaxJsonLength = Int32.MaxValue;

            SensorTable sensorTable = new SensorTable();
            List<rfResource> resources = assetList.hosts[ip].getResource("#Sensor.Sensor");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        JsonObject.JsonObject sensorJson = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        // Only the battery sensor is taken from Sensor resources; all other sensor
                        // entries are ignored here.
                        if (sensorJson["Name"].Equals("VBAT"))
                        {
                            SensorRecord vbatSensor = new SensorRecord();
                            vbatSensor.Name = (string)sensorJson["Name"];
                            vbatSensor.SensorNumber = (string)sensorJson["SensorNumber"];
                            vbatSensor.State = (string)sensorJson["Status"]["State"];
                            vbatSensor.Health = (string)sensorJson["Status"]["Health"];
                            // The battery reading is text derived from state and health: Enabled
                            // with OK, Critical or Warning maps to the three messages, and Absent
                            // gives "N/A". Any other combination leaves `Reading` unset.
                            if (vbatSensor.State.Equals("Enabled"))
                            {
                                if (vbatSensor.Health.Equals("OK"))
                                {
                                    vbatSensor.Reading = "Battery Presence Detected";
                                }
                                else if (vbatSensor.Health.Equals("Critical"))
                                {
                                    vbatSensor.Reading = "Battery Failed";
                                }
                                else if (vbatSensor.Health.Equals("Warning"))
                                {
                                    vbatSensor.Reading = "Battery Low (Predictive Failure)";
                                }
                            }
                            else if (vbatSensor.State.Equals("Absent"))
                            {
                                vbatSensor.Reading = "N/A";
                            }
                            // The battery row always uses category 16 and "N/A" for all four
                            // thresholds.
                            vbatSensor.SensorCategory = 16;
                            vbatSensor.LowNR = "N/A";
                            vbatSensor.HighNR = "N/A";
                            vbatSensor.LowCT = "N/A";
                            vbatSensor.HighCT = "N/A";
                            sensorTable.sensors.Add(vbatSensor);
                            vbatExist = true;
                        }                   
                    }
                }
            }

            resources = assetList.hosts[ip].getResource("#Power.Power");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {
                        var powerJson = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        if (powerJson.ContainsKey("Voltages")) {
                            foreach (JsonObject.JsonObject volJson in powerJson["Voltages"])
                            {      
                                SensorRecord power = new SensorRecord();
                                power.Name = (string)volJson["Name"];
                                power.SensorNumber = (string)volJson["SensorNumber"];
                                power.State = (string)volJson["Status"]["State"];
                                power.Health = (string)volJson["Status"]["Health"];
                                // A VBAT entry among the voltages is never listed as a voltage. It
                                // becomes the battery row only when no VBAT was found in the
                                // Sensor resources, so the table holds at most one battery row
                                // from this path.
                                if (power.Name.Equals("VBAT"))
                                {
                                    if (!vbatExist)
                                    {
                                        if (power.State.Equals("Enabled"))
                                        {
                                            if (power.Health.Equals("OK"))
                                            {
                                                power.Reading = "Battery Presence Detected";
                                            }
                                            else if (power.Health.Equals("Critical"))
                                            {
                                                power.Reading = "Battery Failed";
                                            }
                                            else if (power.Health.Equals("Warning"))
                                            {
                                                power.Reading = "Battery Low (Predictive Failure)";
                                            }
                                        }
                                        else if (power.State.Equals("Absent"))
                                        {
                                            power.Reading = "N/A";
                                        }
                                        power.SensorCategory = 16;
                                        power.LowNR = "N/A";
                                        power.HighNR = "N/A";
                                        power.LowCT = "N/A";
                                        power.HighCT = "N/A";
                                        sensorTable.sensors.Add(power);
                                    }
                                    continue;
                                }                                
                                // Voltage rows use category 2 and read "ReadingVolts", for example
                                // "12.1" becomes "12.1 Volts". Fatal thresholds go into the NR
                                // fields and critical thresholds into the CT fields.
                                power.SensorCategory = 2;
                                if (power.State.Equals("Absent"))
                                {
                                    power.Reading = "N/A";
                                    power.LowNR = "N/A";
                                    power.HighNR = "N/A";
                                    power.LowCT = "N/A";
                                    power.HighCT = "N/A";
                                }
                                else
                                {
                                    power.Reading = (string)volJson["ReadingVolts"] + " Volts";
                                    power.LowNR = (string)volJson["LowerThresholdFatal"];
                                    power.HighNR = (string)volJson["UpperThresholdFatal"];
                                    power.LowCT = (string)volJson["LowerThresholdCritical"];
                                    power.HighCT = (string)volJson["UpperThresholdCritical"];
                                }
                                sensorTable.sensors.Add(power);                        
                            }
                        }
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                    if (DateTime.Compare(item.result.dt, refreshAt) < 0)
                        refreshAt = item.result.dt;
                }
            }

            resources = assetList.hosts[ip].getResource("#Thermal.Thermal");
            foreach (rfResource item in resources)
            {
                SELLEZOResult result = (SELLEZOResult)item.result;
                if (result != null)
                {
                    if (result.code == 200)
                    {                      
                        var thermalJson = new JsonObject.JsonObject(json_parser.Deserialize<Object>(result.data));
                        if (thermalJson.ContainsKey("Temperatures"))
                        {
                            foreach (JsonObject.JsonObject temJson in thermalJson["Temperatures"])
                            {
                                SensorRecord tempSensor = new SensorRecord();
                                tempSensor.Name = (string)temJson["Name"];
                                tempSensor.SensorNumber = (string)temJson["SensorNumber"];
                                tempSensor.State = (string)temJson["Status"]["State"];
                                tempSensor.Health = (string)temJson["Status"]["Health"];
                                // Temperature rows use category 1, and their reading gets "
                                // degrees C" appended.
                                tempSensor.SensorCategory = 1;
                                if (tempSensor.State.Equals("Absent"))
                                {
                                    tempSensor.Reading = "N/A";
                                    tempSensor.LowNR = "N/A";
                                    tempSensor.HighNR = "N/A";
                                    tempSensor.LowCT = "N/A";
                                    tempSensor.HighCT = "N/A";
                                }
                                else
                                {
                                    tempSensor.Reading = (string)temJson["ReadingCelsius"] + " degrees C";
                                    tempSensor.LowNR = (string)temJson["LowerThresholdFatal"];
                                    tempSensor.HighNR = (string)temJson["UpperThresholdFatal"];
                                    tempSensor.LowCT = (string)temJson["LowerThresholdCritical"];
                                    tempSensor.HighCT = (string)temJson["UpperThresholdCritical"];
                                }
                                sensorTable.sensors.Add(tempSensor);
                            }
                        }
                        if (thermalJson.ContainsKey("Fans")) {
                            foreach (JsonObject.JsonObject fanJson in thermalJson["Fans"])
                            {
                                SensorRecord fanSensor = new SensorRecord();
                                // "FanName" takes precedence over "Name" when both are present.
                                if (fanJson.ContainsKey("FanName"))
                                {
                                    fanSensor.Name = (string)fanJson["FanName"];
                                }
                                else
                                {
                                    fanSensor.Name = (string)fanJson["Name"];
                                }
                                fanSensor.SensorNumber = (string)fanJson["SensorNumber"];
                                fanSensor.State = (string)fanJson["Status"]["State"];
                                fanSensor.Health = (string)fanJson["Status"]["Health"];
                                fanSensor.SensorCategory = 4;
                                if (fanSensor.State.Equals("Absent"))
                                {
                                    fanSensor.Reading = "N/A";
                                    fanSensor.LowNR = "N/A";
                                    fanSensor.HighNR = "N/A";
                                    fanSensor.LowCT = "N/A";
                                    fanSensor.HighCT = "N/A";
                                }
                                else
                                {
                                    // Combines value and unit into one string, for example "4200"
                                    // and "RPM" give "4200 RPM".
                                    fanSensor.Reading = (string)fanJson["Reading"] + " " + (string)fanJson["ReadingUnits"];
                                    fanSensor.LowNR = (string)fanJson["LowerThresholdFatal"];
                                    fanSensor.LowCT = (string)fanJson["LowerThresholdCritical"];
                                    fanSensor.HighNR = (string)fanJson["UpperThresholdFatal"];
                                    fanSensor.HighCT = (string)fanJson["UpperThresholdCritical"];
                                }
                                sensorTable.sensors.Add(fanSensor);
                            }
                        }                     
                    }
                    else
                    {
                        string msg = ip + item.oid + ": " + result.code.ToString() + "," + result.data;
                    }
                    if (DateTime.Compare(item.result.dt, refreshAt) < 0)
                        refreshAt = item.result.dt;
                }
            }
            // Same rule as the other fetch methods: the oldest Power or Thermal timestamp is
            // shown, or "" when none is older than the start time.
            if (refreshAt != last)
                sensorTable.dt = String.Format("{0:yyyy/MM/dd [HH:mm:ss]}", refreshAt);
            else
                sensorTable.dt = "";

            return json_parser.Serialize(sensorTable);
        }


        /// <summary>
        /// Handles a click on an asset. Because `monitoringHosts` never stops the selected host, a
        /// previously selected host that is no longer in the visible set is stopped here when
        /// another host is chosen. No such cleanup happens while `visibleHosts` is still null. The
        /// detail tab is then re-rendered for the new IP on the current tab, and
        /// `assetList.modname` is set to that tab's page name, or "" if there is no page at that
        /// index.
        /// </summary>
        public void onAssetSelected(string currentIP, int colIndex)
        {
            if (selectedIP != "" && selectedIP != currentIP)
            {
                if (visibleHosts != null && !visibleHosts.Contains(selectedIP))
                {
                    // Reached only when `selectedIP` is non-empty and differs from `currentIP`.
                    assetList.hosts[selectedIP].visible = false;
                    assetList.hosts[selectedIP].maintenance();
                }
            }
            selectedIP = currentIP;
            _colIndex = colIndex;

            // Order matters here: the tab index is set before rendering, and the page is shown
            // afterwards so the rendered content lands on the current tab.
            detailsTab.tabIndex(_tabIndex);
            detailsTab.render(currentIP);
            detailsTab.pageShow(_tabIndex);

            var tabpage = detailsTab.pageGet(_tabIndex);
            assetList.modname = tabpage == null ? "" : tabpage.name;
        }

        /// <summary>
        /// Records the new tab and shows its page without re-rendering the detail area. It then
        /// updates `modname` the same way `onAssetSelected` does, so both paths keep the asset list
        /// pointed at the visible page.
        /// </summary>
        public void onTabChanged(int tabIndex)
        {
            _tabIndex = tabIndex;
            detailsTab.pageShow(_tabIndex);

            var tabpage = detailsTab.pageGet(_tabIndex);
            assetList.modname = tabpage == null ? "" : tabpage.name;

        }

        /// <summary>
        /// Lets navigation without a Uri continue and cancels every navigation to an address, so
        /// links in the page cannot replace the generated UI. External addresses are opened by the
        /// "resolveIP" command instead.
        /// </summary>
        private void wb_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
            {
                return;
            }
            e.Cancel = true;
        }

        /// <summary>
        /// Marks F5 and F4 as handled so the embedded browser does not act on them; F5 would
        /// otherwise reload and discard the generated page.
        /// </summary>
        private void wb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5 || e.Key == Key.F4)
                e.Handled = true;
        }
    }
}
