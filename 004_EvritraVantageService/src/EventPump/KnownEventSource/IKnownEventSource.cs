/*
 * Declares a start and stop pair that an event source can implement.
 */
namespace Evritra.VantageService.EventPump.KnownEventSource
{
    interface IKnownEventSource
    {
        void Start();
        void Stop();
    }
}
