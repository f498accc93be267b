/*
 * Builds command objects for a target address. The ping command needs only the address. Each other
 * builder first looks up a stored credential by name and copies its user name and password into
 * the new command. It then disposes the credential in a finally block, so the credential is
 * released whether construction returns or throws. The HTTP builders differ only in the verb they
 * pass and in whether a payload or an extra URL segment goes through.
 */
namespace Eldeto.Redfish.Connector
{
    class CommmandFactory
    {
        public static PINGCommand GetPingCommand(string ip)
        {
            return new PINGCommand(ip);
        }

        public static RMCPCommand GetRMCPCommand(string ip, string credential)
        {
            // The credential name is only a lookup key; the command receives the password exactly
            // as the credential object holds it.
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                // RMCPCommand passes this password through AEScrypto.Decrypt before use, so it is
                // stored here in that undecrypted form.
                return new RMCPCommand(ip, cred.Username, cred.Password);
            }
            finally
            {
                cred.Dispose();
            }
        }

        public static DEEPCommand GetDEEPCommand(string ip, string credential)
        {
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                return new DEEPCommand(ip, cred.Username, cred.Password);
            }
            finally
            {
                cred.Dispose();
            }
        }

        /// <summary>
        /// GET passes an empty payload, so the command opens no request stream. A non-empty param
        /// becomes one extra path segment at the end of the URL.
        /// </summary>
        public static HTTPBasicCommand HttpGetBasicCommand(string ip, string oid, string otype, string credential, string param = "")
        {
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                return new HTTPBasicCommand(ip, "GET", oid, otype, "", cred.Username, cred.Password, param);
            }
            finally
            {
                cred.Dispose();
            }
        }

        public static HTTPBasicCommand HttpPostBasicCommand(string ip, string oid, string otype, string payload, string credential)
        {
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                // POST sends the payload as the request body and adds no extra URL segment.
                return new HTTPBasicCommand(ip, "POST", oid, otype, payload, cred.Username, cred.Password, "");
            }
            finally
            {
                cred.Dispose();
            }
        }

        public static HTTPBasicCommand HttpPatchBasicCommand(string ip, string oid, string otype, string payload, string credential)
        {
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                return new HTTPBasicCommand(ip, "PATCH", oid, otype, payload, cred.Username, cred.Password, "");
            }
            finally
            {
                cred.Dispose();
            }
        }

        public static HTTPBasicCommand HttpDeleteBasicCommand(string ip, string oid, string otype, string payload, string credential)
        {
            CredentialManagement.Credential cred = CredentialManager.getCredential(credential);
            try
            {
                return new HTTPBasicCommand(ip, "DELETE", oid, otype, "", cred.Username, cred.Password, "");
            }
            finally
            {
                cred.Dispose();
            }
        }
    }
}
