/*
 * Stores, lists, updates and deletes generic Windows credentials whose target names carry a fixed
 * prefix, and returns Constants status codes. Every lookup goes through getCredential, which adds
 * the prefix and loads the entry. An entry counts as absent when its loaded Username is null or
 * empty. Passwords pass through AEScrypto.Encrypt before saving and are compared after Decrypt.
 * Update and delete therefore need the current username and plain password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CredentialManagement;

namespace Eldeto.Redfish.Connector
{
    /// <summary>
    /// Entry name with the prefix removed, plus its description, as produced by getCredentialList.
    /// </summary>
    public class CredentialItem
    {
        public String name;
        public String desc;
    }

    public class CredentialManager
    {
        /// <summary>
        /// Tags entries as belonging to this code. For example, name "srv1" is stored under target
        /// "Eldeto_SCOM-Plugin_srv1".
        /// </summary>
        private static string target_prefix = "Eldeto_SCOM-Plugin_";

        /// <summary>
        /// Returns IPC_DUPLICATE without writing when the name already has a username; otherwise
        /// saves a new local-computer entry.
        /// </summary>
        public static int addCredential(String name, String desc, String username, String password)
        {
            Credential cred = CredentialManager.getCredential(name);
            try
            {
                if (cred.Username != null && !cred.Username.Equals(""))
                {
                    return Constants.IPC_DUPLICATE;
                }
            }
            finally
            {
                // Disposed even on the duplicate return, before a separate Credential is built for
                // saving.
                cred.Dispose();
            }

            PersistanceType persist = PersistanceType.LocalComputer;
            CredentialType type = CredentialType.Generic;

            Credential credential = new Credential();
            try
            {
                credential.Target = target_prefix + name;
                credential.Username = username;
                credential.Password = com.Eldeto.Utilities.AEScrypto.Encrypt(password);
                credential.Description = desc;
                credential.PersistanceType = persist;
                credential.Type = type;
                credential.Save();
            }
            finally
            {
                credential.Dispose();
            }
            return Constants.IPC_OK;
        }

        /// <summary>
        /// The target is kept, so only username, password and description change; the name itself
        /// cannot be renamed here.
        /// </summary>
        public static int updCredential(String name, String desc, string old_username, string old_password, string username, string password)
        {
            Credential cred = CredentialManager.getCredential(name);
            try
            {
                if (cred.Username == null || cred.Username.Equals(""))
                {
                    return Constants.IPC_NOT_FOUND;
                }
                // Both checks return the same code, so a caller cannot tell whether the username
                // or the password failed.
                if (!cred.Username.Equals(old_username)) return Constants.IPC_WRONG_USN_PSW;
                if (!com.Eldeto.Utilities.AEScrypto.Decrypt(cred.Password).Equals(old_password)) return Constants.IPC_WRONG_USN_PSW;

                cred.Username = username;
                cred.Password = com.Eldeto.Utilities.AEScrypto.Encrypt(password);
                cred.Description = desc;
                cred.Save();
                return Constants.IPC_OK;
            }
            finally
            {
                cred.Dispose();
            }
        }

        public static List<CredentialItem> getCredentialList()
        {
            List<CredentialItem> list = new List<CredentialItem>();
            CredentialSet credSet = new CredentialSet();
            try
            {
                credSet.Load();
                foreach (Credential cred in credSet)
                {
                    // Entries without the prefix are skipped, so other programs' credentials never
                    // appear in the list.
                    if (cred.Target.StartsWith(target_prefix))
                    {
                        CredentialItem item = new CredentialItem();
                        item.name = cred.Target.Substring(target_prefix.Length);
                        item.desc = cred.Description;
                        list.Add(item);
                    }
                }
            }
            finally
            {
                credSet.Dispose();
            }
            return list;
        }

        /// <summary>
        /// The caller owns the returned Credential and must dispose it, as every method here does
        /// in finally.
        /// </summary>
        public static Credential getCredential(String name)
        {
            Credential cred = new Credential();
            cred.Target = target_prefix + name;
            cred.Load();
            return cred;
        }

        public static int delCredential(string name, string old_username, string old_password)
        {
            Credential cred = CredentialManager.getCredential(name);
            try
            {
                if (cred.Username == null || cred.Username.Equals(""))
                {
                    return Constants.IPC_NOT_FOUND;
                }
                // The entry is deleted only after both the username and the decrypted password
                // match.
                if (!cred.Username.Equals(old_username)) return Constants.IPC_WRONG_USN_PSW;
                if (!com.Eldeto.Utilities.AEScrypto.Decrypt(cred.Password).Equals(old_password)) return Constants.IPC_WRONG_USN_PSW;

                cred.Delete();
                return Constants.IPC_OK;
            }
            finally
            {
                cred.Dispose();
            }
        }

    }
}
