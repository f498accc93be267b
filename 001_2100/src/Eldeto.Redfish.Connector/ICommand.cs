/*
 * Contract for a command that targets an IP, runs, and reports a SELLEZOResult.
 */
namespace Eldeto.Redfish.Connector
{
    public interface ICommand
    {
        string ip();
        string key();
        string type();
        string cmd();
        void setTimeout(int sec);
        SELLEZOResult Execute();
        SELLEZOResult GetResult();
    }
}
