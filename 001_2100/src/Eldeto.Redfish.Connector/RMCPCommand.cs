/*
 * Queries a host through an external ipmiTest.exe in the install folder and sorts its printed
 * output into a result code and text. Execute resolves names to an address and starts the tool
 * with quoted arguments and the decrypted password. It then gathers the tool's output lines with
 * numbers and waits for the process to end before parsing. A "PK:" marker carries a key value or a
 * reason, an "Exception:" marker carries a failure text, and code 0 marks only the accepted key
 * case. A summary of the outcome is written to the cache folder in debug mode 1.
 */
using com.Eldeto.Log;
using com.Eldeto.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Eldeto.Redfish.Connector
{
    class RMCPCommand : ICommand
    {
        string _ip;
        string _usn;
        /// <summary>
        /// Encrypted; it is decrypted only while the argument line is built.
        /// </summary>
        string _psw;
        /// <summary>
        /// Seconds, passed to the tool as its last argument.
        /// </summary>
        int _timeout = 5;
        private SELLEZOResult _ret;

        public string ip()
        {
            return _ip;
        }

        public void setTimeout(int sec)
        {
            _timeout = sec;
        }

        public RMCPCommand(string ip, string usn, string psw)
        {
            _ip = ip;
            _usn = usn;
            _psw = psw;
        }

        public string key()
        {
            return "RMCP;" + _ip;
        }

        public string type()
        {
            return "RMCP";
        }

        public string cmd()
        {
            return "RMCP " + _ip;
        }

        public SELLEZOResult GetResult()
        {
            if (this._ret == null)
                Execute();

            return this._ret;
        }

        /// <summary>
        /// Unlike the HTTP command's summary file, this one is written in debug mode 1. A non-empty
        /// filter must also occur in the full cache path.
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

            if (mode == 1)
            {
                Directory.CreateDirectory(Path.Combine(MyLog.InstallPath, "cache" ));
                string filename = HttpUtility.UrlEncode(url);
                string cachePath = Path.Combine( MyLog.InstallPath, "cache\\" + filename + ".txt");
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

        /// <summary>
        /// Quotes one argument for standard Windows command-line parsing, where backslashes are
        /// literal unless they come before a quote. A run of n backslashes before a quote becomes
        /// 2n+1 backslashes plus the quote, and a trailing run is doubled before the closing quote.
        /// For example, a\"b gives "a\\\"b", c:\dir\ gives "c:\dir\\", and null gives two quote
        /// marks.
        /// </summary>
        static string QuoteArgument(string value)
        {
            if (value == null)
                value = "";

            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    // Backslashes are held back until the next character shows whether they must
                    // be doubled.
                    backslashes++;
                    continue;
                }

                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);

                backslashes = 0;
                quoted.Append(c);
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }


        public SELLEZOResult Execute()
        {
            _ret = new SELLEZOResult();
            try
            {
                _ret.state = (int)TaskState.Executing;
                _ret.type = "RMCP";

                // Literal addresses are used as given, and fqdn and hostname values are resolved.
                // Any other interface type leaves ip empty, and an empty quoted argument is
                // passed.
                string ip = "";
                string interfaceType = Utility.getInterfaceType(_ip);
                switch (interfaceType)
                {
                    case "v4":
                    case "v6":
                    case "unknown":
                        ip = this._ip;
                        break;
                    case "fqdn":
                    case "hostname":
                        ip = Utility.getIP(_ip);
                        break;

                }


                // Changed by the output handler; lines are numbered from 1 in the order they
                // arrive.
                int lineCount = 0;

                string ipmiPath = Path.Combine( MyLog.InstallPath, "ipmitool\\ipmiTest.exe");
                StringBuilder output = new StringBuilder();
                ProcessStartInfo proccessInfo = new ProcessStartInfo(ipmiPath);
                proccessInfo.CreateNoWindow = true;
                proccessInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proccessInfo.RedirectStandardError = true;
                proccessInfo.RedirectStandardInput = true;
                proccessInfo.RedirectStandardOutput = true;
                proccessInfo.UseShellExecute = false;

                Process process = new Process();

                process.StartInfo = proccessInfo;
                process.StartInfo.Arguments = QuoteArgument(ip) + " " + QuoteArgument(_usn) + " " + QuoteArgument(AEScrypto.Decrypt(_psw)) + " 1 " + _timeout.ToString();
                // Empty lines are skipped, and so is the null that marks the end of the stream, so
                // neither takes a number.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        lineCount++;
                        output.Append("\n" + "[" + lineCount + "]: " + e.Data);
                    }
                };

                process.Start();

                if (proccessInfo.RedirectStandardOutput)
                    process.BeginOutputReadLine();

                // The parameterless WaitForExit blocks until the tool ends and also waits for
                // redirected asynchronous output to finish, so output is complete before it is
                // parsed.
                process.WaitForExit();
                // Order matters: "PK:" is checked before "Exception:". Within it,
                // "SFT-DCMS-SINGLE" anywhere in the output wins over the NoProductKey, Unknown and
                // NotSupport markers. The data starts right after the first "PK:", e.g. "[2]:
                // PK:ABC" gives "ABC" plus any later lines.
                if (output.ToString().Contains("PK:"))
                {
                    if (output.ToString().Contains("SFT-DCMS-SINGLE"))
                    {
                        _ret.code = 0;
                        _ret.data = output.ToString().Substring(output.ToString().IndexOf("PK:") + 3);
                    }
                    else if (output.ToString().Contains("PK:NoProductKey"))
                    {
                        _ret.code = -1;
                        _ret.data = "No Product Key";
                    }
                    else if (output.ToString().Contains("PK:Unknown") || output.ToString().Contains("PK:NotSupport"))
                    {
                        _ret.code = -2;
                        _ret.data = "Not Support";
                    }
                    else
                    {
                        _ret.code = -1;
                        _ret.data = output.ToString().Substring(output.ToString().IndexOf("PK:") + 3);
                    }
                }
                else if (output.ToString().Contains("Exception:"))
                {
                    // 10 is the length of "Exception:". The text after the first such marker,
                    // including later lines, is matched against known credential failures.
                    string str = output.ToString().Substring(output.ToString().IndexOf("Exception:") + 10);
                    if (str.Contains("password invalid") 
                        || str.Contains("Unauthorized name") 
                        || str.Contains("Invalid role") 
                        || str.Contains("Unauthorized role or privilege level requested") 
                        || str.Contains("Invalid name length"))
                    {
                        _ret.code = -2;
                        _ret.data = "Failed credential check";
                    }
                    else if (str.Contains("Fail to read node product key ID 0, completion code = CC"))
                    {
                        _ret.code = -2;
                        _ret.data = "Not Support";
                    }
                    else
                    {
                        _ret.code = -2;
                        _ret.data = "Exception(" + str + ")";
                    }
                }
                else
                {
                    // Output with neither marker, including no output at all, is kept raw with
                    // code -2.
                    _ret.code = -2;
                    _ret.data = output.ToString();
                }
                _ret.state = (int)TaskState.Done;
            }
            catch (Exception e)
            {
                // Failures to start the tool or to resolve a name end here, with code -2 and the
                // message as data.
                _ret.code = -2;
                _ret.data = e.Message;
                _ret.state = (int)TaskState.Exception;
                _ret.errorMsg = e.Message;
            }
            finally
            {
                _ret.dt = DateTime.UtcNow;
            }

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

            // The "rmcp_" prefix keeps this summary file apart from the HTTP files for the same
            // host.
            SaveCacheFile("rmcp_"+_ip, msg);
            return _ret;
        }
    }
}
