/*
 * Checks whether an address answers an ICMP echo and records the outcome in a SELLEZOResult.
 * GetResult runs Execute on first use and then returns the stored result. Code 0 means the echo
 * succeeded and -1 means any other reply status. A failure to parse the address or to send the
 * echo gives the Exception state instead.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Eldeto.Redfish.Connector
{
    class PINGCommand : ICommand
    {
        string _ip;
        /// <summary>
        /// Seconds; Execute multiplies this by 1000 because Ping.Send takes milliseconds.
        /// </summary>
        int _timeout = 1;
        private SELLEZOResult _ret;

        public string ip()
        {
            return _ip;
        }

        public void setTimeout(int sec)
        {
            _timeout = sec;
        }

        public PINGCommand(string ip)
        {
            _ip = ip;
        }

        public string key()
        {
            // The key is the fixed prefix plus the address, so two ping commands for one address
            // share a key.
            return "PING;" + _ip;
        }

        public string type()
        {
            return "PING";
        }

        public string cmd()
        {
            return "PING " + _ip;
        }

        public SELLEZOResult GetResult()
        {
            if (this._ret == null)
                Execute();

            return this._ret;
        }

        public SELLEZOResult Execute()
        {
            _ret = new SELLEZOResult();
            try
            {
                _ret.state = (int)TaskState.Executing;
                _ret.type = "PING";

                // Only a literal IPv4 or IPv6 address parses. A host name throws FormatException
                // here and ends in the Exception state.
                IPAddress ipAddress = IPAddress.Parse(_ip);
                using(var p = new Ping())
                {
                    PingReply result = p.Send(ipAddress, _timeout * 1000);
                    if (result.Status == IPStatus.Success)
                        _ret.code = 0;
                    else
                        _ret.code = -1;
                }
                // Done is set on any reply, successful or not; the code is what tells them apart.
                _ret.state = (int)TaskState.Done;

            }
            catch (Exception e)
            {
                _ret.state = (int)TaskState.Exception;
                _ret.errorMsg = e.Message;
            }
            finally
            {
                _ret.dt = DateTime.UtcNow;
            }

            return _ret;
        }
    }
}
