//-- Stand-in for the CredentialManagement package, which wraps the Windows Credential Manager.
//-- Generic credentials are kept in credentials.json beside this assembly, so they outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CredentialManagement
{
    /// <summary>
    /// Only LocalComputer is defined here, while the package's enum also has Session and
    /// Enterprise.
    /// </summary>
    public enum PersistanceType
    {
        LocalComputer = 2
    }

    /// <summary>
    /// Only Generic is defined here; the package's enum also has the other Windows credential
    /// kinds, such as domain passwords.
    /// </summary>
    public enum CredentialType
    {
        Generic = 1
    }

    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        public PersistanceType PersistanceType { get; set; }
        public CredentialType Type { get; set; }

        static readonly object _lock = new object();
        static string StoreFile = Path.Combine(Path.GetDirectoryName(typeof(Credential).Assembly.Location), "credentials.json");

        internal static Dictionary<string, Credential> readStore()
        {
            if (!File.Exists(StoreFile))
                return new Dictionary<string, Credential>();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, Credential>>(File.ReadAllText(StoreFile));
        }

        static void writeStore(Dictionary<string, Credential> store)
        {
            File.WriteAllText(StoreFile, new JavaScriptSerializer().Serialize(store));
        }

        //-- fills the fields of the stored credential named Target; false (Username left null) when there is none
        public bool Load()
        {
            lock (_lock)
            {
                Credential stored;
                if (!readStore().TryGetValue(Target, out stored))
                    return false;
                Username = stored.Username;
                Password = stored.Password;
                Description = stored.Description;
                PersistanceType = stored.PersistanceType;
                Type = stored.Type;
                return true;
            }
        }

        /// <summary>
        /// This stub always returns true, while the package returns false when the Windows
        /// credential write fails.
        /// </summary>
        public bool Save()
        {
            lock (_lock)
            {
                Dictionary<string, Credential> store = readStore();
                store[Target] = this;
                writeStore(store);
                return true;
            }
        }

        public bool Delete()
        {
            lock (_lock)
            {
                Dictionary<string, Credential> store = readStore();
                bool removed = store.Remove(Target);
                writeStore(store);
                return removed;
            }
        }

        public void Dispose()
        {
        }
    }

    public class CredentialSet : List<Credential>, IDisposable
    {
        public CredentialSet Load()
        {
            Clear();
            foreach (KeyValuePair<string, Credential> pair in Credential.readStore())
            {
                pair.Value.Target = pair.Key;
                Add(pair.Value);
            }
            return this;
        }

        public void Dispose()
        {
        }
    }
}
