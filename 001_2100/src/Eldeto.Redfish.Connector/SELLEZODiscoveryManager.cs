/*
 * Keeps a process-wide map from address to the discovery run that covered it. One static mutex
 * guards all access, so adding and lookups never interleave. addDiscovery builds a run from its
 * parameter string, maps each of the run's result keys to it, and calls run while still holding
 * the mutex, so lookups wait at least until run returns. Lookups fall back to the most recently
 * added run when a key is not in the map.
 */
using System.Collections.Generic;
using System.Threading;
using com.Eldeto.JsonObject;
using System.Web;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using com.Eldeto.Utilities;

namespace Eldeto.Redfish.Connector
{
    class SELLEZODiscoveryManager
    {
        private static Mutex mut = new Mutex();
        private static Dictionary<string, SELLEZODiscovery> _list = new Dictionary<string, SELLEZODiscovery>();

        /// <summary>
        /// The most recently added run; it is used as the fallback for unknown keys.
        /// </summary>
        private static SELLEZODiscovery disc;
        public static void addDiscovery(string param)
        {
            mut.WaitOne();
            try
            {
                disc= new SELLEZODiscovery(param);
                // Keys are read before run is called. A later run that lists the same address
                // replaces the earlier mapping.
                foreach (string ip in disc.results.Keys)
                    _list[ip] = disc;
                disc.run();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }
        public static string getDiscoveryCredential(string key)
        {
            mut.WaitOne();
            try
            {
                // An unknown key returns the latest run's credential, so this fallback needs at
                // least one addDiscovery call first.
                return _list.ContainsKey(key) ? _list[key].credential : disc.credential;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }


        public static Dictionary<string, string> getDiscoveryResult(string key)
        {
            mut.WaitOne();
            try
            {
                if (_list.ContainsKey(key))
                    return _list[key].results;
                // With no run added yet an empty dictionary is returned, unlike
                // getDiscoveryCredential, which has no such case.
                if (disc == null)
                    return new Dictionary<string, string>();
                else
                    return disc.results;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

    }
}
