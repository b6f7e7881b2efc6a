using SSHCommonAPI.Transport;
using SSHServerAPI.Transport;
using UtilAPI;
using SSHServerAPI.SCP;

namespace SSHServerAPI.SCP
{
    public enum SCPState
    {
        IDLE,
        EXEC_RECEIVED,
        TIME_SENT,
        SIZE_SENT,
        TRANSFERRING,
        FINISHED,
    }
}
