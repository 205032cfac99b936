namespace Evritra.VantageService.Utilities.EventHub
{
    public enum KnownEvents
    {
        InitializeEvent,
        DeInitializeEvent,
        SessionChange,
        UnDelayedSessionChangeEvent,
        NetworkChangeEvent,
        AppxDeployment,
        RegistryChangeEvent,
        /// <summary>
        /// The subscription that owns a scheduled task; it hears ScheduledTaskTimeUp of its task.
        /// </summary>
        SchedulerTaskEvent,
        /// <summary>
        /// Fired by ScheduleEventAction when a scheduled task runs.
        /// </summary>
        ScheduledTaskTimeUp
    }
}
