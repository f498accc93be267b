/*
 * Shared constants: a command separator, result codes for IPC calls and tasks, and two task
 * priority levels.
 */
namespace Eldeto.Redfish.Connector
{
    internal static class Constants
    {
        public const string CMD_SEP = ";";

        /// <summary>
        /// Negative values mark an exception in both code sets, and zero means success or no task.
        /// </summary>
        public const int IPC_EXCEPTION=-1;
        public const int IPC_OK = 0;
        public const int IPC_NOT_FOUND = 1;
        public const int IPC_WRONG_USN_PSW = 2;
        public const int IPC_DUPLICATE = 3;

        public const int TASK_EXCEPTION=-1;
        public const int TASK_NONE=0;
        public const int TASK_RUNNING=1;
        public const int TASK_DONE=2;

        public const int TASK_PRIORITY_LOW=0;
        public const int TASK_PRIORITY_HIGH=1;
    }
}
