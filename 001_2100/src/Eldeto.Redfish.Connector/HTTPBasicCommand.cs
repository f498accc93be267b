/*
 * Sends one HTTPS request with Basic authentication to a host and records the outcome in a
 * SELLEZOResult. The constructor stores the target, verb, resource path, expected OData type, body
 * and credentials. GetResult runs Execute on first use and then returns the stored result. Execute
 * builds the URL from the form of the address, sends the request, and for a 200 reply compares the
 * body's "@odata.type" with the expected type. Errors may be written to a debug folder, and a text
 * summary of the final state is written when the configured debug mode is 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using com.Eldeto.JsonObject;
using System.Web;
using com.Eldeto.Utilities;
using com.Eldeto.Log;
using System.Web.Script.Serialization;


namespace Eldeto.Redfish.Connector
{
    class HTTPBasicCommand : ICommand
    {
        /// <summary>
        /// Seconds; Execute multiplies this by 1000 because HttpWebRequest.Timeout takes
        /// milliseconds.
        /// </summary>
        int _timeout = 10;
        string _method = "GET";
        string _oid = "";
        string _otype = "";
        string _payload = "";
        string _ip;
        string _usn = "";
        /// <summary>
        /// Held encrypted; it is decrypted only while the Authorization header is built.
        /// </summary>
        string _psw = "";
        /// <summary>
        /// When non-empty, it is appended as a path segment after a trailing slash has been
        /// removed.
        /// </summary>
        string _param = "";
        /// <summary>
        /// Null until Execute runs; GetResult uses the null to decide whether to execute.
        /// </summary>
        private SELLEZOResult _ret;

        public string ip()
        {
            return _ip;
        }

        public void setTimeout(int sec)
        {
            _timeout = sec;
        }

        public HTTPBasicCommand(string ip, string method, string oid, string otype, string payload, string usn, string psw, string param="")
        {
            _ip = ip;
            _method = method;
            _oid = oid;
            _otype = otype;
            _payload = payload;
            _usn = usn;
            _psw = psw;
            _param = param;
        }

        public string key()
        {
            string delimiter = ";";
            return "HTTP" + delimiter + _ip + delimiter + _method + delimiter +_oid;
        }

        public string type()
        {
            return "HTTP";
        }

        public string cmd()
        {
            return _method + " " + _oid;
        }

        /// <summary>
        /// Executes at most once through this method. Calling Execute directly runs the request
        /// again and replaces the stored result.
        /// </summary>
        public SELLEZOResult GetResult()
        {
            if (this._ret == null)
                Execute();

            return this._ret;
        }

        /// <summary>
        /// Writes the error text only when the "debug" ini value parses to 1; a missing or
        /// non-numeric value counts as mode 0. The file name is the URL-encoded URL, then
        /// "_HttpCommand_", then the postfix.
        /// </summary>
        void SaveErrorFile(string url, string content, string postfix)
        {
            //filter cache, write current file for debug filter
            int mode = 0;
            string filter = "";

            bool filterMode = Int32.TryParse(MyLog.ReadIni("Config", "debug"), out mode);
            if (!filterMode)
                mode = 0;


            if (mode == 1)
            {
                Directory.CreateDirectory(Path.Combine( MyLog.InstallPath, "cache" ));
                // URL-encoding turns the colons and slashes of the URL into percent codes, so the
                // whole URL fits into one file name.
                string filename = HttpUtility.UrlEncode(url);
                string cachePath = Path.Combine( MyLog.InstallPath, "cache\\" + filename + "_HttpCommand_" + postfix + ".txt");
                byte[] data = System.Text.Encoding.UTF8.GetBytes(content);

                filter = MyLog.ReadIni("Config", "filter");
                // An empty filter writes nothing, so a file needs both the right mode and a filter
                // string that occurs somewhere in the full cache path.
                if (filter != "")
                {
                    if (cachePath.Contains(filter))
                    {
                        File.WriteAllBytes(cachePath, data);
                    }
                }
            }
        }


        /// <summary>
        /// Uses the same gating as SaveErrorFile, but for mode 2 and without a postfix. Each URL
        /// therefore keeps one summary file, and every later run overwrites it.
        /// </summary>
        void SaveCacheFile(string url, string content)
        {
            //filter cache
            string filter = "";

            //write current file for debug filter
            int mode = 0;
            bool filterMode = Int32.TryParse(MyLog.ReadIni("Config", "debug"), out mode);
            if (!filterMode)
                mode = 0;

            if (mode == 2)
            {
                Directory.CreateDirectory(Path.Combine( MyLog.InstallPath, "cache" ));
                string filename = HttpUtility.UrlEncode(url);
                string cachePath = Path.Combine( MyLog.InstallPath,"cache\\" +  filename + ".txt");
                byte[] data = System.Text.Encoding.UTF8.GetBytes(content);

                filter = MyLog.ReadIni("Config", "filter");
                if (filter != "")
                {
                    if (cachePath.Contains(filter))
                    {
                        File.WriteAllBytes(cachePath, data);
                    }
                }

            }
        }

        public SELLEZOResult Execute()
        {
            // With maxRetry at 0 the loop body runs exactly once. A higher value gives extra
            // attempts; each one rebuilds the request but writes into the same result object.
            int maxRetry = 0;
            int retryCount = 0;

            string url = "";

            // The form of the address decides the host part of the URL. IPv6 literals need square
            // brackets, and names are first resolved to an address through Utility.getIP.
            string interfaceType = Utility.getInterfaceType(_ip);
            // For any value that matches no case, url stays empty, and reading its last character
            // below throws outside the try block.
            switch (interfaceType)
            {
                case "v4":
                case "unknown":
                    url = "https://" + _ip + _oid;
                    break;
                case "v6":
                    url = "https://[" + _ip + "]" + _oid;
                    break;
                case "fqdn":
                case "hostname":
                    url = "https://" + Utility.getIP(_ip) + _oid;
                    break;
                
            }

            //REMOVE SLASH
            string slash = url[url.Length - 1].ToString();
           
            if (slash == "/") 
            {
                url = url.Remove(url.Length - 1);
            }

            if (_param != "")
            {
                url = url + "/" + _param;
            }

            // Each Execute call starts from a fresh result, replacing any earlier one.
            _ret = new SELLEZOResult();
            string[] odataArray;
            string odataVersion, odataType;

            while(retryCount <= maxRetry)
            { 
                try
                {
                    _ret.state = (int)TaskState.Executing;
                    _ret.type = this._otype;
                    string result = "";

                    // This is a process-wide ServicePointManager setting, so the body goes out
                    // without waiting for a 100 Continue reply, and other requests in the process
                    // are affected too.
                    ServicePointManager.Expect100Continue = false;
                    var request = (HttpWebRequest)WebRequest.Create(Utility.validateURL(url));
                    request.ServerCertificateValidationCallback = delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return true; };
                    request.Method= _method;
                    request.KeepAlive = false;
                    request.UserAgent = "Mozilla/4.0";
                    request.ContentType = "application/json; charset=utf-8";
                    request.Accept = "application/json";
                    // The Basic credential string is "user:password", with the password decrypted
                    // at this point, and is then Base64-encoded.
                    request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.ASCIIEncoding.Default.GetBytes(_usn + ":" + AEScrypto.Decrypt(_psw))));
                    request.Timeout = _timeout * 1000;
                    // Only a non-empty payload opens the request stream. The factory's GET and
                    // DELETE builders pass "", so those requests send no body.
                    if (!_payload.Equals(""))
                    {
                        using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                        {
                            writer.Write(_payload);
                            writer.Flush();
                        }
                    }


                    // GetResponse throws a WebException for error statuses. A reply such as 204
                    // that doesn't throw reaches the else branch, which stores its code with empty
                    // data.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            using (Stream stream = response.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                result = reader.ReadToEnd();
                                _ret.code = (int)response.StatusCode;
                                _ret.data = result;

                                var serializer = new JavaScriptSerializer();
                                serializer.MaxJsonLength = Int32.MaxValue;
                                // Any JSON value is wrapped here. A body that isn't valid JSON
                                // throws and is caught below, so the state becomes Exception even
                                // though code and data were already set.
                                JsonObject jbody = new JsonObject(serializer.Deserialize<object>(_ret.data));

                                if (jbody.ContainsKey("@odata.type"))
                                {
                                    //odataVersion and odataType
                                    odataType = (string)jbody["@odata.type"];
                                    // "#ComputerSystem.v1_5_0.ComputerSystem" splits into three
                                    // parts and gives the check string
                                    // "#ComputerSystem.ComputerSystem". A two-part value is
                                    // rebuilt unchanged. Any other part count gives the whole
                                    // value followed by a dot.
                                    odataArray = odataType.Split('.');
                                    if (odataArray.Length == 3)
                                    {
                                        odataVersion = odataArray[0];
                                        odataType = odataArray[2];
                                    }
                                    else if (odataArray.Length == 2)
                                    {
                                        odataVersion = odataArray[0];
                                        odataType = odataArray[1];
                                    }
                                    else
                                    {
                                        odataVersion = (string)jbody["@odata.type"];
                                        odataType = "";
                                    }

                                    string checkString = odataVersion + "." + odataType;

                                    // A mismatch fails only when the reply is
                                    // "#QueryLicense.QueryLicense" and the expected type isn't
                                    // "#SellezoQueryLicense.SellezoQueryLicense". Every other
                                    // mismatch ends as Done.
                                    if (!_ret.type.Equals(checkString))
                                    {
                                        if (checkString.Equals("#QueryLicense.QueryLicense"))
                                        {
                                            if (!_ret.type.Equals("#SellezoQueryLicense.SellezoQueryLicense"))
                                            {
                                                if (checkString.Equals("#QueryLicense.QueryLicense"))
                                                {
                                                    throw new Exception("odata mismatch.");
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A 200 body without "@odata.type" counts as a failure,
                                    // although the data has already been stored.
                                    throw new Exception("odata type not found.");
                                }


                            }
                        }
                        else
                        {
                            _ret.code = (int)response.StatusCode;
                            _ret.data = result;
                        }
                    }
                    // Reached whenever no exception was raised, including the non-200 replies
                    // handled above.
                    _ret.state = (int)TaskState.Done;
                }
                catch (WebException e)
                {
                    // A protocol error carries the HTTP response, whose status code becomes part
                    // of the error file name, e.g. "WebException_401". The response is closed so
                    // its connection is released.
                    if (e.Status == WebExceptionStatus.ProtocolError && e.Response != null)
                    {
                        var resp = (HttpWebResponse)e.Response;
                        _ret.errorMsg = url + " " + e.Message;
                        SaveErrorFile(url, _ret.errorMsg, "WebException_" + ((int)resp.StatusCode).ToString());
                        resp.Close();

                    }
                    else
                    {
                        _ret.errorMsg = url + " " + e.Message;

                        // A timeout on the service root, with or without a trailing slash, leaves
                        // the loop at once. The break skips the error file and the state
                        // assignment below, so the result keeps the Executing state; the finally
                        // block still sets the time.
                        if(e.Status == WebExceptionStatus.Timeout)
                        {
                            if (_oid.Equals("/redfish/v1"))
                                break;

                            if (_oid.Equals("/redfish/v1/"))
                                break;
                        }

                        SaveErrorFile(url, _ret.errorMsg, "WebException");
                    }
                    _ret.state = (int)TaskState.Exception;
                }
                catch (Exception e)
                {
                    _ret.state = (int)TaskState.Exception;
                    _ret.errorMsg = url + " " + e.Message;
                    SaveErrorFile(url, _ret.errorMsg, "Exception");
                }
                finally
                {
                    // Runs on every attempt, so the timestamp is set whether the attempt succeeded
                    // or failed.
                    _ret.dt = DateTime.UtcNow;
                }
                retryCount++;
            }

            // The summary uses the last attempt's result. Only Done, Exception and NotStart add
            // state lines, so any other state gives just the type and the time.
            string msg = "";
            msg += "task type: " + _ret.type + Environment.NewLine;
            switch (_ret.state)
            {
                case (int)TaskState.Done:
                    msg += "state: DONE" + Environment.NewLine;
                    msg += "return code: " + _ret.code.ToString() + Environment.NewLine;
                    msg += "===================================================" + Environment.NewLine;
                    msg += _ret.data + Environment.NewLine;
                    msg += "===================================================" + Environment.NewLine;
                    break;
                case (int)TaskState.Exception:
                    msg += "state: EXCEPTION" + " (" + _ret.errorMsg + ")" + Environment.NewLine;
                    break;
                case (int)TaskState.NotStart:
                    msg += "state: Not start" + Environment.NewLine;
                    break;
            }
            msg += "datetime: " + DateTime.UtcNow.ToString() + Environment.NewLine;
            msg += Environment.NewLine;

            // Written only in debug mode 2 with a matching filter, under the URL-encoded URL as
            // the file name.
            SaveCacheFile(url, msg);
            return _ret;
        }
    }
}
