namespace Eldeto.Redfish.Connector
{
    public delegate void SELLEZOTaskDoneCallback(string key, SELLEZOResult result);
}
