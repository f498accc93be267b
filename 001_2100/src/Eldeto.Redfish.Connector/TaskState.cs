/*
 * Numeric task states, with -1 marking failure and 2 completion, plus the basic command OK code,
 * also 2.
 */
namespace Eldeto.Redfish.Connector
{
    public enum TaskState
    {
        Exception = -1,
        NotStart = 0,
        Executing = 1,
        Done = 2
    }

    public enum BASIC_COMMAND_ERRORS
    {
        RESULT_OK = 2
    }
}
