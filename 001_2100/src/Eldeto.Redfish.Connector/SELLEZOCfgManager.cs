/*
 * Holds the static list of host configurations and one running SELLEZOHost per entry. The list is
 * persisted as encrypted JSON in the log library's config file. load replaces the list from that
 * file, renames each entry to its connection string, saves it back and restarts every host. add
 * and del change the list and the running hosts together. Address checks go through
 * Utility.getInterfaceType, which may do a DNS lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Eldeto.Redfish.Connector
{
    public class SELLEZOCfgManager
    {

        private static string cfgfile = com.Eldeto.Log.MyLog.CfgFile;
        public static List<HostConfig> hostCfgs = new List<HostConfig>();
        static Dictionary<string, SELLEZOHost> _hosts = new Dictionary<string, SELLEZOHost>();
        /// <summary>
        /// Returns a shallow copy of the map, so callers can enumerate it while add, del or rebuild
        /// change _hosts. The host objects themselves are shared.
        /// </summary>
        public static Dictionary<string, SELLEZOHost> hosts { get { return new Dictionary<string, SELLEZOHost>(_hosts); } }


        /// <summary>
        /// Linear search by name that returns the first match, or null when nothing matches.
        /// </summary>
        public static HostConfig get(string key)
        {
            foreach (HostConfig cfg in hostCfgs)
            {
                if (cfg.name.Equals(key))
                {
                    return cfg;
                }
            }

            return null;
        }

        /// <summary>
        /// Changes only the stored entry. A running host holds this same HostConfig object, so
        /// commands it builds afterwards read the new values. Returns false when the address
        /// classifies as unknown or the name is not present.
        /// </summary>
        public static bool update(string key, string ip, string credential)
        {
            string ifType = Utility.getInterfaceType(ip);
            if (ifType.Equals("unknown")) return false;

            HostConfig cfg = get(key);
            if (cfg != null)
            {

                cfg.connectionInterface = Utility.getInterfaceType(ip);
                cfg.connectionString = ip;
                cfg.credential = credential;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects unknown addresses and names already in the list. It then registers the config
        /// and starts its host through monitor, which moves it to CheckRFServiceState.
        /// </summary>
        public static bool add(string key, string ip, string credential)
        {
            string ifType = Utility.getInterfaceType(ip);
            if (ifType.Equals("unknown")) return false;

            HostConfig cfg = get(key);
            if (cfg != null)
            {
                return false;
            }

            HostConfig newcfg = new HostConfig();
            newcfg.name = key;
            newcfg.connectionInterface = Utility.getInterfaceType(ip);
            newcfg.connectionString = ip;
            newcfg.credential = credential;
            hostCfgs.Add(newcfg);

            if (_hosts.ContainsKey(key) == false)
            {
                SELLEZOHost host = new SELLEZOHost(newcfg);
                _hosts.Add(key, host);
                host.monitor();
            }

            return true;
        }

        public static void del(string key)
        {
            HostConfig cfg = get(key);
            if (cfg != null)
            {
                hostCfgs.Remove(cfg);

                if (_hosts.ContainsKey(key))
                {
                    // maintenance cancels the host's current state, so results still queued for
                    // that state are dropped.
                    _hosts[key].maintenance();

                    _hosts.Remove(key);
                }
            }
            return;
        }

        public static void save()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Lifts the serializer's default length cap so a large list still serializes.
            serializer.MaxJsonLength = Int32.MaxValue;
            string jsonString = serializer.Serialize(hostCfgs);

            //-- encrypt then save to file
            com.Eldeto.Utilities.AEScrypto.EncryptThenSaveToFile(cfgfile, jsonString);
        }

        /// <summary>
        /// Stops every running host before clearing the map. It then builds one host per config,
        /// keyed by connectionString, which matches name after load.
        /// </summary>
        private static void rebuild()
        {
            //-- stop all
            foreach (KeyValuePair<string, SELLEZOHost> pair in _hosts) { pair.Value.maintenance(); }
            _hosts.Clear();

            //-- load to host
            foreach (HostConfig cfg in hostCfgs)
            {
                SELLEZOHost host = new SELLEZOHost(cfg);
                _hosts.Add(cfg.connectionString, host);
                host.monitor();
            }
        }

        public static void load()
        {
            if (File.Exists(cfgfile) == true)
            {
                //-- load then decrypt from file
                MemoryStream output;
                com.Eldeto.Utilities.AEScrypto.LoadFileAndDecrypt(cfgfile, out output);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                StreamReader sr = new StreamReader(output);
                string json = sr.ReadToEnd();


                // Replaces the whole list. With no file, the current list is kept and is still
                // saved and rebuilt below.
                hostCfgs = serializer.Deserialize<List<HostConfig>>(json);

            }

            //-- remove original host's name, and set name by connectionString
            foreach (HostConfig hostpair in hostCfgs)
            {
                hostpair.name = hostpair.connectionString;
            }

            save();
            rebuild();
        }

        public static string toString()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return serializer.Serialize(hostCfgs);
        }

    }
}
