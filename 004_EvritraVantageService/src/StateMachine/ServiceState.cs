/*
 * Lists service states from Init = 0 to Stopping = 6.
 */
namespace Evritra.VantageService.StateMachine
{
    public enum ServiceState
    {
        Init = 0,
        Idle,
        Busy,
        InUpdateSession,
        WaitingMaintain,
        Maintaining,
        Stopping,
    }
}
