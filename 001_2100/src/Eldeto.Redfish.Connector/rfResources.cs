/*
 * Loads an encrypted JSON object that maps resource paths to type names, builds one rfResource per
 * entry and answers lookups by unversioned type. The list is built outside the lock, then swapped
 * in under it together with the raw JSON, so readers see either the old pair or the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Eldeto.Redfish.Connector
{
    //-- oid -> @odata.type map crawled by DEEPCommand
    public class rfResources
    {
        Mutex mut = new Mutex();
        string _rawdata = "";
        List<rfResource> _list = new List<rfResource>();

        public string rawdata
        {
            get
            {
                mut.WaitOne();
                try
                {
                    return _rawdata;
                }
                finally
                {
                    mut.ReleaseMutex();
                }
            }
        }

        public void load(string file)
        {
            string json;
            com.Eldeto.Utilities.AEScrypto.LoadFileAndDecrypt(file, out json);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Lifts the serializer's default length limit, so a large map file is not refused for
            // its size.
            serializer.MaxJsonLength = Int32.MaxValue;
            // Every value must be a string; JSON that is not a flat object of strings makes
            // Deserialize throw before any field is replaced.
            Dictionary<string, string> map = serializer.Deserialize<Dictionary<string, string>>(json);

            List<rfResource> list = new List<rfResource>();
            foreach (KeyValuePair<string, string> pair in map)
            {
                rfResource r = new rfResource();
                r.oid = pair.Key;
                // The setter splits the type string into its parts; see rfResource.otype.
                r.otype = pair.Value;
                list.Add(r);
            }

            mut.WaitOne();
            try
            {
                _rawdata = json;
                _list = list;
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public List<rfResource> getResources(string otype)
        {
            mut.WaitOne();
            try
            {
                // Compares against the unversioned form, so "#ComputerSystem.ComputerSystem" finds
                // "#ComputerSystem.v1_10_0.ComputerSystem". Case must match exactly, and the
                // result is a new list, empty when nothing matches.
                return _list.Where(r => r.otypeUnversioned.Equals(otype)).ToList();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }
    }
}
