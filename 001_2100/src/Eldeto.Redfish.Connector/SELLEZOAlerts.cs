/*
 * Keeps a per-host list of alert messages behind one mutex. Readers get a copy of the list while
 * add, del and clear change it. Each alert stamps its own id and UTC time when it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Eldeto.Redfish.Connector
{    
    public class SELLEZOAlert
    {
        /// <summary>
        /// A fresh Guid per alert is the only key that del matches against, through its string
        /// form.
        /// </summary>
        Guid _guid = Guid.NewGuid();
        DateTime _dt = DateTime.UtcNow;

        public string guid { get { return _guid.ToString(); } }
        string _message;
        public string message { get { return _message; } }


        public DateTime dt { get { return _dt; } }

        public SELLEZOAlert(string message)
        {
            _message = message;

        }
    }

    public class SELLEZOAlerts
    {
        /// <summary>
        /// Every access to _alerts takes this mutex first and releases it in finally, so an
        /// exception inside never leaves the mutex held.
        /// </summary>
        public Mutex mut = new Mutex();
        List<SELLEZOAlert> _alerts = new List<SELLEZOAlert>();

        public List<SELLEZOAlert> alerts
        {
            get {
                mut.WaitOne();
                try
                {
                    // Returns a snapshot, so callers can iterate it while other threads add or
                    // delete.
                    return new List<SELLEZOAlert>(_alerts);
                }
                finally
                {
                    mut.ReleaseMutex();
                }
            }
        }

        public void add(string message)
        {
            mut.WaitOne();
            try
            {
                SELLEZOAlert alert = new SELLEZOAlert(message);
                _alerts.Add(alert);
            }
            finally
            {
                mut.ReleaseMutex();
            }

        }

        public void del(string guid)
        {

            mut.WaitOne();
            try
            {
                // Matches are collected first and removed afterwards, because removing from
                // _alerts while Where enumerates it would throw. An unknown guid removes nothing.
                List<SELLEZOAlert> dels = _alerts.Where(res => res.guid.Equals(guid)).ToList();
                foreach (SELLEZOAlert del in dels) { _alerts.Remove(del); }

            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void clear()
        {
            mut.WaitOne();
            try
            {
                _alerts.Clear();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

    }
}
