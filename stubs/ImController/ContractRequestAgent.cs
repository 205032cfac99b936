// Stand-in for the client library of the ImController broker (Evritra.Vantage.ImClient), the
// program that serves the contracts neither an add-in nor the service answers. There is no broker
// on this machine: a request is kept until asked for, and its final response says that no broker
// plugin serves its contract and command.
using System;
using System.Collections.Concurrent;
using Evritra.Vantage.ImClient.Models;

namespace Evritra.Vantage.ImClient
{
    public static class ContractRequestAgent
    {
        private const int NoPlugin = 404;

        private static readonly ConcurrentDictionary<Guid, ContractRequest> Pending = new ConcurrentDictionary<Guid, ContractRequest>();

        public static Guid CreateBrokerRequest(ContractRequest request)
        {
            var id = Guid.NewGuid();
            Pending[id] = request;
            return id;
        }

        /// <summary>
        /// Reports the request's completion through onProgress and returns the final response;
        /// null for a request that is not pending.
        /// </summary>
        public static BrokerResponse GetRequestResponse(Guid requestId, Action<BrokerResponseTask> onProgress, Action onIdle)
        {
            if (!Pending.TryRemove(requestId, out var request))
            {
                return null;
            }
            var task = new BrokerResponseTask { IsComplete = true, PercentageComplete = 100 };
            onProgress?.Invoke(task);
            return new BrokerResponse
            {
                Task = task,
                Error = new BrokerResponseError
                {
                    ResultCode = NoPlugin,
                    ResultDescription = $"No broker plugin serves contract {request.Name}, command {request.Command?.Name}"
                }
            };
        }

        public static void CancelRequest(Guid requestId)
        {
            Pending.TryRemove(requestId, out _);
        }

        /// <summary>
        /// The broker's driver is not on this machine.
        /// </summary>
        public static bool IsImDriverRunning()
        {
            return false;
        }
    }
}

namespace Evritra.Vantage.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }

        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }

        public string Parameter { get; set; }

        public string RequestType { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerResponseTask Task { get; set; }

        public BrokerResponseError Error { get; set; }
    }

    public class BrokerResponseError
    {
        public string ResultDescription { get; set; }

        public int ResultCode { get; set; }
    }

    public class BrokerResponseTask
    {
        public bool IsComplete { get; set; }

        public int PercentageComplete { get; set; }

        public ContractResponse ContractResponse { get; set; }
    }

    public class ContractResponse
    {
        public ContractResponseData Response { get; set; }
    }

    public class ContractResponseData
    {
        public string Data { get; set; }
    }
}
