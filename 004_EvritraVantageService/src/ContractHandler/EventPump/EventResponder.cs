/*
 * Handles the event hub contract for RPC clients: firing events, registering, unregistering and
 * listing subscriptions, computing a next run time, and holding a Listen call open to stream
 * events. Each request first resolves the caller's EventAgent from its process id, then dispatches
 * on the command name. Errors from any step become code 498 with the exception message. Listen
 * subscribes to the agent's EventFired, queues incoming events and forwards each one through
 * RpcServer.ReportProgress until the stream is cancelled or fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    public class EventResponder
    {
        /// <summary>
        /// The agent is resolved before the switch, so even commands that never use it, such as
        /// FireEvent and GetNextRunTime, fail with 498 if that lookup throws.
        /// </summary>
        public static Response HandleCommand(string command, string payload, uint requestPid, Func<RpcCallbackResult> heartBeat = null)
        {
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = $"Request for {command} handled by EventHubResponder successfully",
                Payload = string.Empty,
                Type = ResponseType.Response
            };

            try
            {
                var agent = GetEventAgent(requestPid);

                switch (command)
                {
                    case "FireEvent":
                        var clientEvent = payload.FromJson<Utilities.EventHub.EventArgs.Event>();
                        Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(clientEvent);
                        break;

                    case "RegisterEvent":
                        var subscription = payload.FromJson<EventSubscription>();

                        // A subscription without parsed arguments is rejected here; the throw
                        // lands in the catch below as error 498.
                        if (subscription.EventSubArgs == null)
                        {
                            throw new InvalidDataException("wrong subscription args");
                        }

                        agent.RegisterEvent(subscription);
                        // Register, unregister and GetEventSubscription all answer with the
                        // agent's full current subscription set, not just the change.
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;

                    case "Listen":
                        return HandleMonitorCommand(agent, heartBeat);

                    case "GetEventSubscription":
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;

                    case "GetNextRunTime":
                        var dateTime = EventAgent.GetNextRunTime(payload);
                        // Formatted with the invariant culture as year-month-day and 24-hour time,
                        // independent of the service locale.
                        response.Payload = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        break;

                    case "UnRegisterEvent":
                        var unregister = payload.FromJson<EventSubscription>();
                        agent.UnRegisterEvent(unregister);
                        response.Payload = agent.GetFullEventSubscription().ToJson();
                        break;

                    default:
                        response.ErrorCode = 404;
                        response.ErrorDesc = "CommandNotSupported";
                        break;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 498;
                response.ErrorDesc = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Keeps one client RPC call open as an event stream, and add-in agents get 403 instead.
        /// Every end of the stream returns 499, whether the client cancels, a progress report fails
        /// or the heartbeat reports cancellation.
        /// </summary>
        private static Response HandleMonitorCommand(EventAgent agent, Func<RpcCallbackResult> heartBeat)
        {
            // Monitor command only supported for client.
            if (agent is AddinEventAgent)
            {
                return new Response
                {
                    ErrorCode = 403,
                    ErrorDesc = "You are already listening events now!",
                    Type = ResponseType.Response
                };
            }

            // Events raised on the agent are only queued by the handler; this thread dequeues them
            // and sends them to the client.
            using (var eventQueue = new EventDrivenQueue<Utilities.EventHub.EventArgs.Event>())
            {
                EventHandler<Utilities.EventHub.EventArgs.Event> onEventFired = (sender, ev) => { eventQueue.Enqueue(ev); };
                agent.EventFired += onEventFired;

                try
                {
                    // Unsubscribing is tied to this disposal, so the handler is removed on every
                    // exit path before the queue itself is disposed.
                    using (new DisposeAction(() => { agent.EventFired -= onEventFired; }))
                    {
                        // The callback passed along with the 3000 value polls heartBeat and throws
                        // OperationCanceledException on Cancel, which the outer catch turns into
                        // the 499 response. The loop also ends when TryDequeue returns false.
                        while (eventQueue.TryDequeue(out var clientEvent, () =>
                        {
                            if (heartBeat?.Invoke() == RpcCallbackResult.Cancel)
                                throw new OperationCanceledException("Canceled by Client");
                        }, 3000))
                        {
                            var clientResponse = new Response
                            {
                                ErrorCode = 0,
                                ErrorDesc = "Succeed",
                                Payload = clientEvent.ToJson(),
                                Type = ResponseType.Progress
                            };

                            // Both a Cancel result and an exception from ReportProgress end the
                            // stream, and neither is rethrown.
                            try
                            {
                                // Block until App respond. we will cancel listen when it fails or calls RPC.CancelCall().
                                if (Evritra.Vantage.RpcServer.ReportProgress(clientResponse.ToJson()) == RpcCallbackResult.Cancel)
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Logger.Warn("Client might have exited, " + ex.Message);
                                // Client process might have exited, break
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Client canceled or timed out or unregistered event.
                }

                return new Response
                {
                    ErrorCode = 499,
                    ErrorDesc = "Listen Canceled by User",
                    Type = ResponseType.Response
                };
            }
        }

        /// <summary>
        /// Names the agent after the add-in that owns requestPid, or after the pid's digits when no
        /// add-in matches, so pid 4242 gives "4242". A request from this service's own process uses
        /// "this", the name InServiceEventAgent passes to its base.
        /// </summary>
        private static EventAgent GetEventAgent(uint requestPid)
        {
            var addinName = AddinHostManager.GetAddinNameByPid(requestPid) ?? requestPid.ToString();

            if (requestPid == Process.GetCurrentProcess().Id)
            {
                addinName = "this";
            }

            return EventAgent.GetAgent(addinName);
        }
    }
}
