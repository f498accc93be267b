/*
 * Keeps a keyed set of Host objects behind a JavaScript asset table and turns each host's events
 * into script calls that update rows in the page. The public methods that add, remove, select or
 * act on a host all take one mutex and look the host up by key. The per-host actions do nothing
 * when the key is unknown. Host events run through handlers that build escaped script strings and
 * send them through runJS. Resource updates are passed on to IP-based modules registered in
 * ModManager. The selected IP, column and tab decide which single host is kept refreshing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using com.Eldeto.Log;
using Eldeto.Redfish.Connector;

using System.Web.Script.Serialization;

namespace ObreNia
{
    public class ModAssetList: ModBase
    {
        /// <summary>
        /// Column and tab last given to the selected host by setRefreshing; passing -1 there keeps
        /// these values.
        /// </summary>
        public int _colIndex = 0;
        public int _tabIndex = 0;
        JavaScriptSerializer jss = new JavaScriptSerializer();
        /// <summary>
        /// Hosts keyed by the key given to addHost; the public methods change it under mut, but the
        /// event handlers below do not take the mutex.
        /// </summary>
        public Dictionary<string, Host> hosts = new Dictionary<string, Host>();
        /// <summary>
        /// Serializes the public methods that touch hosts and the selection fields.
        /// </summary>
        private Mutex mut = new Mutex();
        /// <summary>
        /// Key of the host currently set refreshing; empty until the first selection.
        /// </summary>
        private string _prevSelectedIP = "";
        /// <summary>
        /// Compared with each registered IP-based module's name in H_OnResourceUpdated to choose
        /// which modules receive resource updates.
        /// </summary>
        public string modname = "";
        public ModAssetList(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "ASSETLIST") :
            base(runJSCallback, target,name,jsModel)
        {
            // Lifts the serializer's default length limit so large asset objects serialize in
            // addHost instead of throwing.
            jss.MaxJsonLength = Int32.MaxValue;
        }

        /// <summary>
        /// Asks the page-side object to recompute its paging after rows change.
        /// </summary>
        public void doPaging()
        {
            string script = name + ".doPaging();";
            runJS("runJS", script);
        }

        /// <summary>
        /// Returns false without creating a host when the target element is missing. It also
        /// returns false when hosts.Add throws on a duplicate key, and the exception message then
        /// goes to debugMessage. Pass paging as false when adding many hosts, then call doPaging
        /// once.
        /// </summary>
        public bool addHost( string key, string ip, bool paging = true )
        {
            mut.WaitOne();
            try
            {
                if (!targetExists) { return false; }
                Host h = new Host(ip);
                h.OnStateChanged += H_OnStateChanged;
                h.OnCellChanged += H_OnCellChanged;
                h.OnDebugMessage += H_OnDebugMessage;
                h.OnResourceUpdated += H_OnResourceUpdated;
                hosts.Add(key, h);
                // The new row is seeded with the host's asset serialized to JSON; key and JSON are
                // escaped because they sit inside single-quoted script literals.
                string json = jss.Serialize(hosts[key].asset);
                string script = name + ".insertRow('" + escapeJS(key) + "','" + escapeJS(json) + "');";
                runJS("runJS", script);
                if( paging ) doPaging();
                return true;
            }
            catch (Exception ex)
            {
                debugMessage(ex.Message);
                return false;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }
        /// <summary>
        /// Calls maintenance on the host before dropping it. It sends removeRow to the page even
        /// when the key is unknown, and always returns true.
        /// </summary>
        public bool removeHost(string key)
        {
            mut.WaitOne();
            try {
                if (hosts.ContainsKey(key))
                {
                    hosts[key].maintenance();
                    hosts.Remove(key);
                }
                string script = name + ".removeRow('" + escapeJS(key) + "');";
                runJS("runJS", script);
            }
            finally
            {
                mut.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// An empty IP or a -1 index keeps the previous value, and the call returns early if
        /// nothing changed. Otherwise the old host stops refreshing and the new one starts with the
        /// merged indices. Example: after ("a", 2, 0), a call with ("b") turns off "a" and calls
        /// setRefreshing(true, 2, 0) on "b". The IP is used directly as a hosts key.
        /// </summary>
        public void setRefreshing( string selectedIP = "", int colIndex= -1, int tabIndex = -1)
        {
            mut.WaitOne();
            try
            {
                string _selectedIP = !selectedIP.Equals("") ? selectedIP : _prevSelectedIP;
                int newColIndex = !colIndex.Equals(-1) ? colIndex : _colIndex;
                int newTabIndex = !tabIndex.Equals(-1) ? tabIndex : _tabIndex;
                if (_prevSelectedIP.Equals(_selectedIP) && _colIndex.Equals(newColIndex) && _tabIndex.Equals(newTabIndex))
                {
                    return;
                }
                // Only a previously selected host that is still in hosts is switched off.
                if (!_prevSelectedIP.Equals("") && hosts.ContainsKey(_prevSelectedIP))
                {
                    hosts[_prevSelectedIP].setRefreshing(false, -1, -1);
                }
                _prevSelectedIP = _selectedIP;
                _colIndex = newColIndex;
                _tabIndex = newTabIndex;
                if (hosts.ContainsKey(_selectedIP))
                    hosts[_selectedIP].setRefreshing(true, _colIndex, _tabIndex);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Forwards to the host under the mutex and ignores an unknown key; the action methods
        /// below follow the same pattern.
        /// </summary>
        public void addResource(string key, string oid,string otype)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].addResource(oid,otype);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void addAction(string key, string oid, string otype)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].addAction(oid,otype);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void setFanMode(string key, string mode)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].setFanMode(mode);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// onoff is passed unchanged to the host's locateUID.
        /// </summary>
        public void uidLocate(string key, string onoff)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].locateUID(onoff);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void intrusionReset(string key)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].resetIntrusion();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void bmcColdReset(string key)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].bmcColdReset();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void deep(string key)
        {
            mut.WaitOne();
            try
            {
                if (!hosts.ContainsKey(key)) return;
                hosts[key].deep();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Scans every registered IP-based module and calls onUpdated on those whose name equals
        /// modname, passing the sending host's IP and the result's type. Each module then decides
        /// whether to re-render.
        /// </summary>
        private void H_OnResourceUpdated(object sender, SELLEZOResult result)
        {
            foreach(var item in ModManager.ipmods.Values)
            {
                if (item.name == modname)
                {
                    item.onUpdated((sender as Host).ip,result.type);
                }
            }            
        }

        private void H_OnDebugMessage(object sender, string e)
        {
            debugMessage(e);
        }


        /// <summary>
        /// Pushes the host's status, health and message to the row keyed by the state's IP.
        /// </summary>
        private void H_OnStateChanged(object sender, State e)
        {
            string script = name + ".setState('" + escapeJS(e.ip) + "','" + escapeJS(e.status) + "','" + escapeJS(e.health) + "','" + escapeJS(e.message) + "');";
            runJS("runJS", script);
        }

        /// <summary>
        /// HOSTNAME, UID and INTRUSION have their own page setters. SKU, IP and PKs go through the
        /// generic setCell, with the cell name as the column. Any other name sends nothing.
        /// </summary>
        private void H_OnCellChanged(object sender, CellRecord e)
        {
            string script = "";
            switch (e.name)
            {
                case "HOSTNAME":
                    script = name + ".setHostname('" + escapeJS(e.ip) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
                case "UID":
                    script = name + ".setUID('" + escapeJS(e.ip) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
                case "INTRUSION":
                    script = name + ".setIntrusion('" + escapeJS(e.ip) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
                case "SKU":
                    script = name + ".setCell('" + escapeJS(e.ip) + "','" + escapeJS(e.name) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
                case "IP":
                    script = name + ".setCell('" + escapeJS(e.ip) + "','" + escapeJS(e.name) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
                case "PKs":
                    script = name + ".setCell('" + escapeJS(e.ip) + "','" + escapeJS(e.name) + "','" + escapeJS(e.value) + "');";
                    runJS("runJS", script);
                    break;
            }
        }

    }
}
