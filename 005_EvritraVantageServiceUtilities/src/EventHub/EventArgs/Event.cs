using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// An event by name; its arguments are the JSON of the matching *EventArgs type.
    /// </summary>
    public class Event : Serialization<Event>
    {
        public string Name { get; set; }

        public string EventArgs { get; set; }
    }

    public class ScheduleEventArgs : Serialization<ScheduleEventArgs>
    {
        public string TaskName { get; set; }
    }
}
