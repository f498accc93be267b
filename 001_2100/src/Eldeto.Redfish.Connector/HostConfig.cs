/*
 * Holds one host's name, connection address, interface type and credential.
 */
namespace Eldeto.Redfish.Connector
{
    public class HostConfig
    {
        public string name;
        public string connectionInterface;
        public string connectionString;
        public string credential;
    }
}
