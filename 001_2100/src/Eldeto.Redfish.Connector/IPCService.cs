/*
 * Declares the WCF contract through which clients query and manage the connector. It covers host
 * state, results, actions and event log tables per IP, as well as hosts, discoveries, scheduled
 * task keys and stored credentials. Sessions are required, and each client supplies a callback
 * channel through which the service can push text messages.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Eldeto.Redfish.Connector
{
    /// <summary>
    /// With SessionMode.Required, only bindings that support sessions can host this contract, and
    /// the callback contract needs a duplex binding.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPCServiceCallback))]
    public interface IPCService
    {
        [OperationContract]
        void RegisterMe();
        [OperationContract]
        void UnregisterMe();

        [OperationContract]
        string getState(string ip);
        [OperationContract]
        string getDeepResult(string ip);
        [OperationContract]
        string getResources(string ip);
        [OperationContract]
        string getActions(string ip);
        [OperationContract]
        string getResult(string ip, string key);
        [OperationContract]
        string getHostState(string ip);
        [OperationContract]
        string execute(string ip, string cmd);
        [OperationContract]
        string getMELTable(string ip, int page, int perPage);
        [OperationContract]
        string getHELTable(string ip, int page, int perPage);
        [OperationContract]
        int addHost(string key, string ip);
        [OperationContract]
        string getHosts();
        [OperationContract]
        int removeHost(string key);
        [OperationContract]
        int addDiscovery(string param);
        [OperationContract]
        int updDiscovery(string key, string param);
        [OperationContract]
        int delDiscovery(string key);
        [OperationContract]
        string getDiscoveries();
        [OperationContract]
        Dictionary<string,string> getDiscoveryResult(string key);
        [OperationContract]
        List<string> getScheduledTaskKeys();
        [OperationContract]
        List<string> getResultKeys(string ip);
        [OperationContract]
        string getWorkerTaskCount();

        [OperationContract]
        int addCredential(string name, string desc, string username, string password);
        [OperationContract]
        string getCredentialNames();
        /// <summary>
        /// Takes the old username and password next to the new ones, in the same way that
        /// delCredential takes the old pair.
        /// </summary>
        [OperationContract]
        int updCredential(string name, string desc, string old_username, string old_password, string username, string password);
        [OperationContract]
        int delCredential(string name, string old_username, string old_password);
    }

    public interface IPCServiceCallback
    {
        /// <summary>
        /// Because the call is one-way, the service does not wait for the client to handle the
        /// message, and the callback can return neither a value nor a fault.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void onServiceCallback(string message);
    }
}
