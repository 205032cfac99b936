/*
 * Lists triggers from HandleRequest = 0 to Maintain = 5.
 */
namespace Evritra.VantageService.StateMachine
{
    public enum ServiceStateTrigger
    {
        HandleRequest,
        Idle,
        Stop,
        DetectUpdate,
        NoUpdates,
        Maintain,
    }
}
