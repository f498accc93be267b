/*
 * Crawls a Redfish service over HTTPS and records the resources and action targets it reaches.
 * Execute seeds _resourceStack with the root path and pops paths one at a time. discoverURI
 * fetches each path with an authenticated GET and stores its @odata.type. It then uses findLinks
 * and findActions to push unseen links and register action targets. _resourceStack, _resources and
 * _actions are shared by these methods and are reset at the start of each Execute. When the stack
 * empties, SaveResourcesFile writes both maps as encrypted JSON files named after the host, and
 * GetResult runs Execute lazily on its first call.
 */
using com.Eldeto.JsonObject;
using Eldeto.Redfish;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace Eldeto.Redfish.Connector
{

    /// <summary>
    /// _ret is created by Execute and also receives error messages written by discoverURI, so
    /// discoverURI expects Execute to have created it first.
    /// </summary>
    internal class DEEPCommand : ICommand
    {
        private string _ip;
        private SELLEZOResult _ret;


        public string ip() { return _ip; }
        /// <summary>
        /// The value is in seconds; discoverURI multiplies it by 1000 for each request's
        /// millisecond timeout.
        /// </summary>
        public void setTimeout(int sec) { _timeout = sec; }

        private string _usn = "";
        private string _psw = "";
        /// <summary>
        /// The crawl starts here, and a failed fetch of this path is the only one that aborts
        /// Execute.
        /// </summary>
        private string _root = "/redfish/v1";
        private int _timeout = 10;

        /// <summary>
        /// The stack is LIFO, so the crawl runs depth-first. A path can be pushed more than once
        /// before it is popped; Execute drops such repeats when it pops them.
        /// </summary>
        private Stack<string> _resourceStack = new Stack<string>();
        /// <summary>
        /// Keyed by path. An entry is added before its fetch, so it marks the path as visited even
        /// when the fetch fails.
        /// </summary>
        private Dictionary<string, rfResource> _resources = new Dictionary<string, rfResource>();
        /// <summary>
        /// Keyed by action target. Each value's otype holds the action's name from the JSON, not an
        /// OData type.
        /// </summary>
        private Dictionary<string, rfResource> _actions = new Dictionary<string, rfResource>();
        
        public DEEPCommand(string ip, string usn, string psw) { 
            _ip = ip;
            _usn = usn;
            _psw = psw;
        }
        public string key()
        {
            // The key joins the type tag and the host with Constants.CMD_SEP, so each host gets
            // its own key.
            return "DEEP" + Constants.CMD_SEP + _ip;
        }
        public string type() { return "DEEP"; }
        public string cmd() { return "DEEP " + _ip; }
        /// <summary>
        /// Execute runs only when no result exists yet. Later calls return the cached result,
        /// including a failed one, until Execute is called again.
        /// </summary>
        public SELLEZOResult GetResult()
        {
            if (_ret == null)
                Execute();
            return _ret;
        }


        /// <summary>
        /// Reads only the resource's top-level "Actions" object. Each entry that is an object with
        /// a "target" maps that target to the entry's name. Entries under "Oem" sit one level
        /// deeper, so their inner names are used instead. A target already in acts makes Add throw,
        /// and discoverURI's generic catch records that as an Exception result.
        /// </summary>
        public void findActions(JsonObject dic, Dictionary<string, string> acts)
        {
            if (dic.ContainsKey("Actions"))
            {
                // The type checks below skip arrays and scalars, since only deserialized
                // dictionaries can carry a "target" key.
                foreach (var s in dic["Actions"].toDynamic())
                {
                    var kv = (KeyValuePair<string, dynamic>)s;
                    if (kv.Key.Equals("Oem"))
                    {

                        var oem = kv.Value;
                        foreach (var si in oem)
                        {
                            var kvoem = (KeyValuePair<string, dynamic>)si;
                            if (kvoem.Value.GetType() == typeof(Dictionary<string, dynamic>))
                            {
                                if (kvoem.Value.ContainsKey("target"))
                                {
                                    acts.Add(kvoem.Value["target"], kvoem.Key);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (kv.Value.GetType() == typeof(Dictionary<string, dynamic>))
                        {
                            if (kv.Value.ContainsKey("target"))
                            {                                
                                acts.Add(kv.Value["target"], kv.Key);
                            }
                        }
                    }
                }
            }
        }

        public void findLinks(JsonObject dic, List<string> links)
        {
            List<string> ss = new List<string>();

            foreach (var s in dic.toDynamic())
            {
                var kv = (KeyValuePair<string, dynamic>)s;
                if (kv.Key.Equals("@odata.id"))
                {
                    string val = (string)kv.Value;

                    int ind = val.LastIndexOf('#');
                    val = (ind > -1) ? val.Substring(0, ind) : val;

                    string lastc = val[val.Length - 1].ToString();
                    if (lastc == "/")
                    {
                        val = val.Substring(0, val.Length - 1);
                    }
                    // These are substring matches made after normalisation, so everything below
                    // each listed path is skipped too.
                    if (val.Contains("/redfish/v1/EventService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Registries"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/SessionService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/TelemetryService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/TaskService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/UpdateService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/CertificateService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/AccountService"))
                    {
                        continue;
                    }
                    // These entries name manager "1" and system "1" literally, so the same paths
                    // under other ids still pass.
                    if (val.Contains("/redfish/v1/Managers/1/LicenseManager/ActivateLicense"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Managers/1/LicenseManager/ClearLicense"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Managers/1/Oem/Eldeto/MouseMode"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Managers/1/VirtualMedia"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Managers/1/ClearConfig"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Oem/Eldeto/DumpService"))
                    {
                        continue;
                    }
                    if (val.Contains("/redfish/v1/Systems/1/Oem/Eldeto/NodeManager"))
                    {
                        continue;
                    }


                    // The resource's own top-level id is collected as well. discoverURI does not
                    // push it again, because Execute adds the path to _resources before fetching
                    // it.
                    links.Add(val);
                }

                // An id's string value fails both type tests below, so only nested objects and
                // arrays are descended.
                if (kv.Value != null)
                {
                    if (kv.Value.GetType() == typeof(Dictionary<string, dynamic>))
                    {
                        findLinks(new JsonObject(kv.Value), links);
                    }
                    else if (kv.Value.GetType() == typeof(ArrayList))
                    {
                        // Only dictionary elements of an array are searched; nulls are skipped,
                        // and arrays nested directly inside arrays are not searched.
                        for (int i = 0; i < kv.Value.Count; i++)
                        {
                            if (kv.Value[i] == null)
                                continue;
                            if (kv.Value[i].GetType() == typeof(Dictionary<string, dynamic>))
                            {
                                findLinks(new JsonObject(kv.Value[i]), links);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes only when the ini value Config/debug is exactly 1. The file goes under
        /// InstallPath\cache, named from the URL-encoded url, "_DeepCommand_" and the postfix, and
        /// it overwrites any earlier file of that name.
        /// </summary>
        private void SaveErrorFile(string url, string content, string postfix)
        {
            //get config from ini
            int debug = 0;
            // A missing or non-numeric setting counts as 0 and disables the write.
            if(!int.TryParse(com.Eldeto.Log.MyLog.ReadIni("Config", "debug"), out debug))
                debug = 0;
            if (debug != 1)
                return;

            Directory.CreateDirectory(Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache"));
            string eurl = HttpUtility.UrlEncode(url);
            string fn = Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache\\" + eurl + "_DeepCommand_" + postfix + ".txt");
            byte[] bcontent = Encoding.UTF8.GetBytes(content);
            File.WriteAllBytes(fn, bcontent);
        }

        /// <summary>
        /// Writes only when Config/debug is 2, so this file and the error files are never written
        /// in the same run. The name is the URL-encoded url plus ".txt".
        /// </summary>
        private void SaveCacheFile(string url, string content)
        {
            //get config from ini 
            int debug = 0;
            if (!int.TryParse(com.Eldeto.Log.MyLog.ReadIni("Config", "debug"), out debug))
                debug = 0;
            if (debug != 2)
                return;

            Directory.CreateDirectory(Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache"));
            string eurl = HttpUtility.UrlEncode(url);
            string fn = Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache\\" + eurl + ".txt");
            byte[] bcontent = Encoding.UTF8.GetBytes(content);
            File.WriteAllBytes(fn, bcontent);
        }

        /// <summary>
        /// Saves two maps as encrypted JSON: path to otype, and action target to action name. For
        /// failed fetches otype holds text such as "StatusCode.204" or "WebException...", and those
        /// entries are saved as they are.
        /// </summary>
        private void SaveResourcesFile()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (var r in _resources)
            {
                d.Add(r.Value.oid, r.Value.otype);
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            string jsonstring = js.Serialize(d);
            string filename = Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(_ip.Replace('.', '_')) + ".resources");
            // Both files are first written under a ".discovering" name and renamed only
            // afterwards, so the final files are not replaced until both encrypted writes have
            // finished.
            com.Eldeto.Utilities.AEScrypto.EncryptThenSaveToFile(filename + ".discovering", jsonstring);

            Dictionary<string, string> d2 = new Dictionary<string, string>();
            foreach (var r in _actions)
            {
                d2.Add(r.Value.oid, r.Value.otype);
            }
            string jsonstring2 = js.Serialize(d2);
            string filename2 = Path.Combine(com.Eldeto.Log.MyLog.InstallPath, "cache\\" + HttpUtility.UrlEncode(_ip.Replace('.', '_')) + ".actions");
            com.Eldeto.Utilities.AEScrypto.EncryptThenSaveToFile(filename2 + ".discovering", jsonstring2);

            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(filename2))
                File.Delete(filename2);
            File.Move(filename2 + ".discovering", filename2);


            if (File.Exists(filename))
                File.Delete(filename);
            File.Move(filename + ".discovering", filename);

        }

        /// <summary>
        /// Fetches one resource, fills res.otype, res.links and res.acts, and queues unseen links
        /// on _resourceStack. It returns true only when the request finished and otype is not
        /// "N/A".
        /// </summary>
        public bool discoverURI(rfResource res)
        {
            // With retryTimes at 0 the body runs once, so each continue below ends the loop; a
            // larger value would turn those continues into retries.
            int retryTimes = 0;

            string prefix = "";
            // IPv6 addresses need brackets in a URL, and names are resolved through Utility.getIP
            // first. Any other interface type leaves prefix empty, so WebRequest.Create throws and
            // the generic catch records it.
            switch(Utility.getInterfaceType(_ip))
            {
                case "v4":
                case "unknown":
                    prefix = "https://" + _ip + res.oid;
                    break;
                case "v6":
                    prefix = "https://[" + _ip + "]" + res.oid;
                    break;
                case "fqdn":
                case "hostname":
                    prefix = "https://" + Utility.getIP(_ip) + res.oid;
                    break;
                default:
                    break;
            }


            // ret holds the HTTP status. retState is 0 when not started, 2 when done and -1 after
            // an exception; it drives both the debug text and the return value.
            int ret = -1;
            int retState = 0;
            string jsonstr = "";
            for (int retryCounter = 0; retryCounter <= retryTimes; retryCounter++)
            {
                try
                {
                    jsonstr = "";
                    System.Net.ServicePointManager.Expect100Continue = false;
                    var request = (HttpWebRequest)WebRequest.Create(prefix);
                    request.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => true;
                    request.Method = "GET";
                    request.KeepAlive = false;
                    request.UserAgent = "Mozilla/4.0";
                    request.ContentType = "application/json; charset=utf-8";
                    request.Accept = "application/json";
                    // Basic authentication: base64 of user name, a colon and the decrypted
                    // password, encoded with Encoding.Default.
                    request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(_usn + ":" + com.Eldeto.Utilities.AEScrypto.Decrypt(_psw))));
                    request.Timeout = _timeout * 1000;                    

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Only 200 is parsed. Other codes that GetResponse returns without
                        // throwing give an otype such as "StatusCode.204" and still count as done.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            using (Stream stream = response.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                jsonstr = reader.ReadToEnd();
                                ret = (int)response.StatusCode;
                            }

                            JavaScriptSerializer json = new JavaScriptSerializer();
                            json.MaxJsonLength = int.MaxValue;
                            // JavaScriptSerializer yields nested Dictionary<string, dynamic> and
                            // ArrayList values, and findLinks and findActions test for exactly
                            // these types.
                            Dictionary<string, dynamic> jsonData = json.Deserialize<Dictionary<string, dynamic>>(jsonstr);
                            var obj = new JsonObject(jsonData);
                            res.otype = obj["@odata.type"];

                            // Links and actions of a log entry collection are not followed from
                            // here.
                            if (!res.otypeUnversioned.Equals("#LogEntryCollection.LogEntryCollection"))
                            {
                                findLinks(obj, res.links);
                                foreach (var l in res.links)
                                {
                                    // Only paths not yet in _resources are queued; the same path
                                    // may still be queued twice before it is popped.
                                    if (!_resources.ContainsKey(l))
                                    {
                                        _resourceStack.Push(l);
                                    }
                                }
                                findActions(obj, res.acts);
                                foreach (KeyValuePair<string, string> kv in res.acts)
                                {
                                    rfResource ares = new rfResource();
                                    ares.oid = kv.Key;
                                    ares.otype = kv.Value;
                                    // A target already registered by another resource makes Add
                                    // throw, and the generic catch records that for this resource.
                                    _actions.Add(kv.Key, ares);
                                }
                            }
                        }
                        else
                        {
                            ret = (int)response.StatusCode;

                            res.otype = "StatusCode." + ret.ToString();
                        }
                    }

                    // Reached both for 200 and for other non-throwing status codes.
                    retState = 2;
                }
                catch (WebException e)
                {
                    // A protocol error carrying a response means the server answered with an error
                    // status.
                    if (e.Status == WebExceptionStatus.ProtocolError && e.Response != null)
                    {
                        using (var resp = (HttpWebResponse)e.Response)
                        {
                            res.otype = "WebException." + resp.StatusCode.ToString() + "." + e.Message;
                            _ret.errorMsg = prefix + " " + e.Message;

                            // A trailing '/' is added to prefix here; because the cache file name
                            // below also uses prefix, it changes that name too.
                            var lastc = prefix[prefix.Length - 1].ToString();
                            if (lastc != "/")
                            {
                                prefix += "/";
                            }
                            SaveErrorFile(prefix, _ret.errorMsg, "WebException_" + ((int)resp.StatusCode));

                            // For 4xx the break leaves the loop before retState is set to -1. It
                            // stays 0, so the debug text reads "Not start" and the method returns
                            // false.
                            if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        res.otype = "WebException." + e.Status.ToString() + "." + e.Message;
                        _ret.errorMsg = prefix + " " + e.Message;

                        // A timeout on the root path writes no error file.
                        if (e.Status == WebExceptionStatus.Timeout && (res.oid.Equals("/redfish/v1") || res.oid.Equals("/redfish/v1/")))
                        {
                            continue;
                        }
                        else
                        {
                            SaveErrorFile(prefix, _ret.errorMsg, "WebException");
                        }
                    }
                    retState = -1;
                    continue;
                }
                catch (Exception e)
                {
                    // The otype records the exception's HResult and message.
                    res.otype = "Exception." + e.HResult.ToString() + "." + e.Message;
                    _ret.errorMsg = prefix + " " + e.Message;
                    retState = -1;

                    SaveErrorFile(prefix, _ret.errorMsg, "Exception");
                    continue;
                }
                // Success leaves the loop without further attempts.
                break;
            }

            string debugMsg = "";

            SELLEZOResult retFile = new SELLEZOResult();

            debugMsg += "task type: " + res.otype  + Environment.NewLine;

            // The debug text includes the full response body only when the request finished.
            switch (retState)
            {                
                case 2:
                    debugMsg += "state: DONE" + Environment.NewLine;
                    debugMsg += "return code: " + ret.ToString() + Environment.NewLine;
                    debugMsg += "===================================================" + Environment.NewLine;
                    debugMsg += jsonstr + Environment.NewLine;
                    debugMsg += "===================================================" + Environment.NewLine;
                    break;
                case -1:
                    debugMsg += "state: EXCEPTION (" + _ret.errorMsg + ")" + Environment.NewLine;
                    break;
                case 0:
                    debugMsg += "state: Not start" + Environment.NewLine;
                    break;
            }

            debugMsg += "datetime: " + DateTime.UtcNow.ToString() + Environment.NewLine;
            debugMsg += Environment.NewLine; //save for diff

            SaveCacheFile(prefix, debugMsg);

            // Execute uses this result only for the root path; other failures just leave the error
            // text in otype.
            return (retState == 2 && !res.otype.Equals("N/A")) ? true : false;
        }


        /// <summary>
        /// Runs the whole crawl, sets state to 1 while running, 2 on success and -1 on failure, and
        /// stamps dt in every case.
        /// </summary>
        public SELLEZOResult Execute()
        {
            // Each run starts a fresh result, so errors written by discoverURI belong to this run.
            _ret = new SELLEZOResult();
            try
            {
                _ret.state = 1;
                _ret.type = "DEEP";

                // Clearing these makes each run a full crawl from the root.
                _resourceStack.Clear();
                _resources.Clear();
                _actions.Clear();

                _resourceStack.Push(_root);

                while (_resourceStack.Count > 0)
                {
                    string oid = _resourceStack.Pop();

                // ignore the schema files here
                if (oid.Contains("JsonSchemas"))
                    {
                        continue;
                    }
                    // A path popped again after being visited is skipped here.
                    if (_resources.ContainsKey(oid) == false)
                    {
                        rfResource ores = new rfResource();
                        ores.links = new List<string>();
                        ores.acts = new Dictionary<string, string>();
                        ores.oid = oid;
                        // Registered before the fetch, so the resource's own id is not queued
                        // again and a failed path is not retried.
                        _resources.Add(ores.oid, ores);
                        // A root failure throws with the message discoverURI stored, which the
                        // catch turns into state -1.
                        if (!discoverURI(ores) && oid.Equals(_root))
                            throw new Exception(_ret.errorMsg);
                    }
                }

                // Reached only when the crawl finishes, so an aborted run leaves the previous
                // resource files in place.
                SaveResourcesFile();
                _ret.state = 2;

            }
            catch (Exception e)
            {
                _ret.state = -1;
                _ret.errorMsg = e.Message;
            }
            finally
            {
                // dt is set whether the crawl succeeded or failed.
                _ret.dt = DateTime.UtcNow;
            }
            return _ret;

        }


    }
}
