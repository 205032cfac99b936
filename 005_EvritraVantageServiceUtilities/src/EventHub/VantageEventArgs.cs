namespace Evritra.VantageService.Utilities.EventHub
{
    /// <summary>
    /// An event as the pump raises it, with its hash (EventSubArgs.GetEventHash).
    /// </summary>
    public class VantageEventArgs
    {
        public string EventHash { get; set; }

        public EventArgs.Event Event { get; set; }
    }
}
