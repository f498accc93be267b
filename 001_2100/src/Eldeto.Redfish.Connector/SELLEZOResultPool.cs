/*
 * Keeps the latest command result for each key behind a mutex, so results can be stored while
 * other threads read them. pool hands out a copy of the whole map, and get returns a single entry
 * or null.
 */
using System.Collections.Generic;
using System.Threading;

namespace Eldeto.Redfish.Connector
{
    public class SELLEZOResultPool
    {
        Mutex mut = new Mutex();
        Dictionary<string, SELLEZOResult> _pool = new Dictionary<string, SELLEZOResult>();

        public Dictionary<string, SELLEZOResult> pool
        {
            get
            {
                mut.WaitOne();
                try
                {
                    // Copies the map but not the results: callers see the same result objects but
                    // cannot add or remove pool entries through it.
                    return new Dictionary<string, SELLEZOResult>(_pool);
                }
                finally
                {
                    mut.ReleaseMutex();
                }
            }
        }

        //-- keeps the newest result per key
        public void add(string key, SELLEZOResult result)
        {
            mut.WaitOne();
            try
            {
                // The indexer replaces an existing entry instead of throwing on a duplicate key.
                _pool[key] = result;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public SELLEZOResult get(string key)
        {
            mut.WaitOne();
            try
            {
                SELLEZOResult result;
                // A missing key gives null, not an exception.
                return _pool.TryGetValue(key, out result) ? result : null;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }
    }
}
