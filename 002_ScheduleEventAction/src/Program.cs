/*
 * Builds a request that fires the ScheduledTaskTimeUp event for the task named by the first
 * command-line argument, then sends it through an RpcClient.
 */
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace ScheduleEventAction
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Only args[0] is read, so with no arguments there is no task name and nothing is
            // sent.
            if (args.Length == 0)
            {
                return;
            }
            // The event args and payload are each converted with ToJson before nesting.
            var request = new Request
            {
                Command = "FireEvent",
                Contract = "Evritra.Vantage.EventHub",
                Payload = new Event
                {
                    Name = KnownEvents.ScheduledTaskTimeUp.ToString(),
                    EventArgs = new ScheduleEventArgs
                    {
                        TaskName = args[0]
                    }.ToJson()
                }.ToJson()
            };
            new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson(), null, null);
        }
    }
}
