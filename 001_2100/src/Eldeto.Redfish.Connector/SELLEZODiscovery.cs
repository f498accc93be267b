/*
 * Discovers which addresses in a single IP or a last-octet range answer as Redfish hosts, and
 * records a "code;message" status string for each one. The constructor parses a JSON parameter and
 * seeds _results with an empty entry per address. run() then queues a service-root GET for every
 * address. Each queued task reports back through OnResult, which holds the mutex and dispatches on
 * the key's first field to pingResult, httpResult or rmcpResult. A successful service root leads
 * to a license query, while failures fall back to an RMCP command whose outcome is combined with
 * the flag remembered in _serviceRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web.Script.Serialization;

using System.Threading;

using System.Text.RegularExpressions;

using com.Eldeto.JsonObject;
using com.Eldeto.Log;

namespace Eldeto.Redfish.Connector
{
    class SELLEZODiscovery
    {
        // Define JSON example:
        // {
        //   "ip": "192.168.0.1",
        //   "to": "2",
        //   "mode": "range/single",
        //   "credential": "user:password"
        // }

        private String _param;
        /// <summary>
        /// Overwritten on each iteration of run(), so it holds only the last command queued there;
        /// the result handlers build their own local commands instead.
        /// </summary>
        private ICommand cmd;

        public String param
        {
            get { return _param; }
            set { _param = value; }
        }
        public String mode
        {
            get { return _mode; }
        }
        public String ip
        {
            get { return _ip; }
        }
        public String to
        {
            get { return _to; }
        }
        public String credential
        {
            get { return _credential; }
        }
        public String usn
        {
            get { return _usn; }
        }
        public String psw
        {
            get { return _psw; }
        }
        public Dictionary<String, String> results
        {
            // Returns a copy taken while holding the mutex, so callers can iterate it while
            // OnResult keeps writing into _results from completed tasks.
            get { mut.WaitOne(); try { return new Dictionary<String, String>(_results); } finally { mut.ReleaseMutex(); } }
        }

        String _mode = "";
        String _ip = "";
        String _to = "";
        String _credential = "";
        String _usn = "";
        String _psw = "";

        /// <summary>
        /// Serializes OnResult and the results getter; every write to _results and _serviceRoot
        /// happens inside OnResult while this is held.
        /// </summary>
        Mutex mut = new Mutex();
        /// <summary>
        /// Address to status string; an empty string means no outcome has been recorded yet,
        /// otherwise the value is "code;message" with codes 0, -1, -2, -4 or a code passed through
        /// from RMCP.
        /// </summary>
        Dictionary<String, String> _results = new Dictionary<String, String>();
        /// <summary>
        /// True when the service-root GET for the address returned 200. rmcpResult reads it with
        /// the indexer, so an RMCP result for an address with no entry throws, and OnResult turns
        /// that into a -4 status.
        /// </summary>
        Dictionary<String, Boolean> _serviceRoot = new Dictionary<String, Boolean>();

        public SELLEZODiscovery(String param)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;

            // Keys that are missing leave their fields as empty strings; present values are cast
            // to String, so a non-string value such as a numeric "to" throws here.
            JsonObject json = new JsonObject(serializer.Deserialize<Object>(param));

            if (json.ContainsKey("mode")) _mode = (String)json["mode"];
            if (json.ContainsKey("ip")) _ip = (String)json["ip"];
            if (json.ContainsKey("to")) _to = (String)json["to"];
            if (json.ContainsKey("credential")) _credential = (String)json["credential"];
            if (json.ContainsKey("usn")) _usn = (String)json["usn"];
            if (json.ContainsKey("psw")) _psw = (String)json["psw"];

            // The comparison is case-sensitive, and any mode other than exactly "single",
            // including an empty one, takes the range branch.
            if (mode.Equals("single"))
            {
                _results.Add(ip, "");
            }
            else
            {
                // Generate ip list based on ip to to
                String[] splitIps = ip.Split('.');

                for (Int32 count = Convert.ToInt32(splitIps[3]); count <= Convert.ToInt32(to); count++)
                {
                    String k = splitIps[0] + "." + splitIps[1] + "." + splitIps[2] + "." + count.ToString();
                    _results.Add(k, "");
                }
            }
        }

        public void run()
        {
            // Iterates the locked copy, so queuing tasks here never holds the mutex that the
            // callbacks need.
            foreach (KeyValuePair<String, String> pair in results)
            {
                // Call GET Service Root
                rfResource service = new rfResource();
                service.otype = "#ServiceRoot.ServiceRoot";
                service.oid = "/redfish/v1";

                // Passes the raw "user:password" credential string; usn and psw are parsed but
                // play no part in these commands.
                cmd = CommmandFactory.HttpGetBasicCommand(pair.Key, service.oid, service.otypeUnversioned, credential, "");
                SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                // Only the initial service-root probe gets a 5-unit timeout and three retries;
                // later license tasks keep the task defaults, and RMCP tasks set maxRetry to 1.
                task.timeout = 5;
                task.maxRetry = 3;
                SELLEZOQueue.AddTask(task);
            }
        }

        protected void pingResult(String ip, SELLEZOResult result)
        {
            // Ping
            if (result.state != 2 || result.code != 0)
            {
                _results[ip] = "-4;Ping failed";
            }
            else
            {
                // Call GET QueryLicense
                rfResource service = new rfResource();
                service.otype = "#QueryLicense.QueryLicense";
                service.oid = "/redfish/v1/Managers/1/LicenseManager/QueryLicense";

                ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, service.oid, service.otypeUnversioned, credential, "");
                SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                SELLEZOQueue.AddTask(task);
            }
        }

        protected void httpResult(String ip, String method, String oid, SELLEZOResult result)
        {
            // Dispatches on the type echoed back in the result, which the commands were built from
            // via otypeUnversioned.
            switch (result.type)
            {
                case "#ServiceRoot.ServiceRoot":
                {
                    // Any non-200 status or unfinished state marks the service root as absent, and
                    // RMCP then decides the final status, giving "-2;Not Support" on RMCP success.
                    if (result.state != 2 || result.code != 200)
                    {
                        _serviceRoot[ip] = false;

                        // Call RMCP
                        ICommand cmd = CommmandFactory.GetRMCPCommand(ip, credential);
                        SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                        task.maxRetry = 1;
                        SELLEZOQueue.AddTask(task);
                    }
                    else
                    {
                        _serviceRoot[ip] = true;

                        // Call GET QueryLicense
                        rfResource license = new rfResource();
                        license.otype = "#QueryLicense.QueryLicense";
                        license.oid = "/redfish/v1/Managers/1/LicenseManager/QueryLicense";

                        ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, license.oid, license.otypeUnversioned, credential, "");
                        SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                        SELLEZOQueue.AddTask(task);
                    }
                }
                break;
                
                case "#QueryLicense.QueryLicense":
                // Both license resource types are parsed identically.
                case "#SellezoQueryLicense.SellezoQueryLicense":
                {
                    String license = "";

                    if (result.state == 2)
                    {
                        if (result.code == 200)
                        {
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            serializer.MaxJsonLength = Int32.MaxValue;

                            JsonObject json = new JsonObject(serializer.Deserialize<Object>(result.data));

                            if (json.ContainsKey("Licenses"))
                            {
                                // Each element of Licenses is itself a JSON string, so it is
                                // deserialized a second time; null or empty elements are skipped.
                                // Names are joined with ", ", so entries "A" and "B" give "A, B".
                                foreach (JsonObject item in json["Licenses"])
                                {
                                    String str = (String)item;
                                    if (str == null || str == "") continue;

                                    dynamic entry = serializer.Deserialize<Object>(str);
                                    if (entry.ContainsKey("ProductKey"))
                                    {
                                        if (entry["ProductKey"].ContainsKey("Node"))
                                        {
                                            if (entry["ProductKey"]["Node"].ContainsKey("LicenseName"))
                                            {
                                                if (license.Equals(""))
                                                    license += entry["ProductKey"]["Node"]["LicenseName"];
                                                else
                                                    license += ", " + entry["ProductKey"]["Node"]["LicenseName"];
                                            }
                                        }
                                    }
                                }
                            }

                            // This is a substring test, so any license name that contains the
                            // token qualifies.
                            if (license.Contains("SFT-DCMS-SINGLE"))
                            {
                                _results[ip] = "0;It's a valid Redfish host";
                            }
                            else
                            {
                                _results[ip] = "-1;No SFT-DCMS-SINGLE";
                            }
                        }
                        else if (result.code == 401)
                        {
                            // A 401 is final and is not retried over RMCP.
                            _results[ip] = "-1;Failed credential";
                        }
                        else
                        {
                            // Call RMCP
                            ICommand cmd = CommmandFactory.GetRMCPCommand(ip, credential);
                            SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                            task.maxRetry = 1;
                            SELLEZOQueue.AddTask(task);
                        }
                    }
                    else
                    {
                        // Call RMCP
                        ICommand cmd = CommmandFactory.GetRMCPCommand(ip, credential);
                        SELLEZOTask task = new SELLEZOTask(cmd, new SELLEZOTaskDoneCallback(OnResult), 1, -1);
                        task.maxRetry = 1;
                        SELLEZOQueue.AddTask(task);
                    }
                }
                break;
            }
        }

        protected void rmcpResult(String ip, SELLEZOResult result)
        {
            // A state other than 2 gives -4, regardless of the code.
            if (result.state != 2)
            {
                _results[ip] = "-4;RMCP failed";
            }
            else
            {
                if (result.code == 0)
                {
                    // RMCP success alone is not enough: the host is valid only if its service root
                    // had answered 200 earlier.
                    if (_serviceRoot[ip])
                    {
                        _results[ip] = "0;It's a valid Redfish host";
                    }
                    else
                    {
                        _results[ip] = "-2;Not Support";
                    }
                }
                else if (result.code == -1)
                {
                    _results[ip] = "-1;No SFT-DCMS-SINGLE";
                }
                else
                {
                    // Other codes are passed through unchanged with the result data as the
                    // message, for example code 5 with data "x" gives "5;x".
                    _results[ip] = result.code.ToString() + ";" + result.data;
                }
            }
        }

        public void OnResult(String key, SELLEZOResult result)
        {
            mut.WaitOne();
            try
            {
                // Keys are ';'-separated with the kind first and the IP second; HTTP keys also
                // carry the method and oid at positions 2 and 3. Unknown kinds are ignored.
                String[] splitKeys = Regex.Split(key, ";");

                switch (splitKeys[0])
                {
                    case "PING":
                    {
                        String ip = splitKeys[1];
                        pingResult(ip, result);
                    }
                    break;

                    case "HTTP":
                    {
                        String ip = splitKeys[1];
                        String method = splitKeys[2];
                        String oid = splitKeys[3];
                        httpResult(ip, method, oid, result);
                    }
                    break;

                    case "RMCP":
                    {
                        String ip = splitKeys[1];
                        rmcpResult(ip, result);
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                MyLog.writeLog("SELLEZODiscovery.OnResult", e.Message);
                // Any exception in a handler, including a key with too few fields or a missing
                // _serviceRoot entry, is logged and stored as a -4 status under the key's IP
                // field.
                _results[Regex.Split(key, ";")[1]] = "-4;" + e.Message;
            }
            finally { mut.ReleaseMutex(); }
        }
    }
}
