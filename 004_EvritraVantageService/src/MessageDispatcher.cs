/*
 * Handles RPC requests for one client process: RequestMade parses the JSON request, routes it by
 * contract, and always returns true with the JSON response in its out value. AddinEnvironment is
 * answered locally. Any other contract goes first to the add-in host registered for it; when there
 * is none, or it answers 404, it goes to a built-in responder or else to IMC. The IMC call runs on
 * a long-running task that feeds progress into a queue, while the calling thread relays that
 * progress and sends heartbeats. A client cancel, a failed relay or the shared cancel event stops
 * the IMC request.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Addin;
using Evritra.VantageService.ContractHandler.AddinEnvironment;
using Evritra.VantageService.ContractHandler.AddinSetting;
using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
using Evritra.VantageService.ContractHandler.DependencyHandler;
using Evritra.VantageService.ContractHandler.DeviceFilter;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.ContractHandler.RegistryQuery;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService
{
    internal class MessageDispatcher : IDisposable
    {
        /// <summary>
        /// The client's process id, stamped on every request and passed to the dependency and event
        /// responders.
        /// </summary>
        private readonly uint _requestPid;
        /// <summary>
        /// Owned by the caller; while it is set, every heartbeat answers Cancel.
        /// </summary>
        private readonly ManualResetEventSlim _requestCancelEvent;
        /// <summary>
        /// Overwritten by each RequestMade call; the callbacks and IMC helpers read this field
        /// rather than a parameter.
        /// </summary>
        private Request _request;

        public MessageDispatcher(ManualResetEventSlim manualResetEvent, uint requestPid)
        {
            _requestCancelEvent = manualResetEvent;
            _requestPid = requestPid;
        }

        /// <summary>
        /// Returns the RPC server's heartbeat result unless the cancel event is set; Wait(0) only
        /// tests the event without blocking. Any exception also yields Cancel, so a broken channel
        /// stops the work it paces.
        /// </summary>
        public RpcCallbackResult HeartBeat()
        {
            RpcCallbackResult result = RpcCallbackResult.Cancel;
            try
            {
                result = RpcServer.MakeHeartBeat();
                Logger.Debug()?.Invoke(_request?.Id + " Invoked HeartBeat");
                if (_requestCancelEvent.Wait(0))
                {
                    result = RpcCallbackResult.Cancel;
                }
            }
            catch (Exception e)
            {
                Logger.Warn("ReportProgress Failed, message:" + e.Message);
            }

            return result;
        }

        public bool RequestMade(string request, out string response)
        {
            Stopwatch sw = Stopwatch.StartNew();
            response = null;
            try
            {
                this._request = Request.FromJson(request);
                this._request.CallerPid = _requestPid;
                // For example, "SystemUtilities.Registry" with "Get-KeyChildren" becomes
                // "SystemUtilities.Registry-Get-KeyChildren". That name is used for the add-in
                // lookup and matches the built-in case below; other registry commands keep the
                // plain contract.
                if (this._request.Contract.Equals("SystemUtilities.Registry") && this._request.Command.Equals("Get-KeyChildren"))
                {
                    this._request.Contract = this._request.Contract + "-" + this._request.Command;
                }

                Logger.Debug()?.Invoke("Request Received: " + JsonUtil.Prettify(_request.ToJson()));

                Response result;
                switch (this._request.Contract)
                {
                    case "AddinEnvironment":
                        result = AddinEnvironmentHandler.Handle(_request);
                        break;
                    default:
                    {
                        // With no host for the contract, addinHost is null, so addinResponse is
                        // null and the built-in responders are tried.
                        var addinHost = AddinHostManager.GetByContract(this._request.Contract);
                        var addinResponse =
                            addinHost?.ForwardRequest(_request, ReportProgress, HeartBeat);
                        Logger.Debug()?.Invoke("response from Addin for " + _request.Id + " is " +
                                               JsonUtil.Prettify(addinResponse?.ToJson()) + " " + (addinResponse?.ErrorCode == 404
                                                   ? ", 404 from " + addinHost.Name + ", will forward to Imc now!"
                                                   : string.Empty));
                        // A 404 from the add-in sends the request on to built-in handling; any
                        // other error code is returned to the client as is.
                        if (addinResponse != null && addinResponse.ErrorCode != 404)
                        {
                            result = addinResponse;
                        }
                        else
                        {
                            switch (this._request.Contract)
                            {
                                case "Vantage.Telemetry":
                                    // Thrown rather than forwarded; the catch below turns it into
                                    // an error response described as "TelemetryAddinMissing".
                                    throw new NotSupportedException("TelemetryAddinMissing");
                                case "VantageService.DeviceInfo":
                                    result = DeviceInfoResponder.HandleCommand(_request.Command,
                                        _request.Payload, ReportProgress);
                                    break;
                                case "Utilities.DeviceFilter":
                                    result = DeviceFilterResponder.HandleContract(this._request.Command,
                                        this._request.Payload);
                                    break;
                                case "SystemUtilities.Registry-Get-KeyChildren":
                                    result = RegistryQueryResponsder.RequestKeyChildren(this._request.Payload);
                                    break;
                                case "Dependency":
                                    result = DependencyContractResponder.HandleContract(_request.Command,
                                        _request.Payload, _requestPid);
                                    break;
                                case "CustomerInfo.SelfSelect":
                                    result = SelfSelectResponder.HandleContract(_request.Command, _request.Payload);
                                    break;
                                case "Evritra.Vantage.EventHub":
                                    result = EventResponder.HandleCommand(_request.Command, _request.Payload, _requestPid,
                                        HeartBeat);
                                    break;
                                case "VantageService.UPE":
                                    result = UpeResponder.HandleContract(_request.Command, _request.Payload);
                                    break;
                                case "Evritra.Vantage.AddinSetting":
                                    result = AddinSettingResponder.HandleCommand(_request.Command, _request.Payload);
                                    break;
                                default:
                                    result = ForwardCallToImc(_request);
                                    break;
                            }
                        }

                        break;
                    }
                }

                sw.Stop();

                // A null result leaves response null, and the method still returns true.
                if (result != null)
                {
                    // The elapsed time covers parsing, add-in forwarding and any IMC round trip.
                    result.SetPerformanceData("service", sw.ElapsedMilliseconds.ToString());
                    response = result.ToJson();
                }
            }
            catch (Exception e)
            {
                Logger.Warn(_request?.Id ?? "");
                Logger.Warn($"{e}");
                // Failures, including malformed JSON, become a final response carrying the
                // exception's HResult. The inner exception's message is preferred, so a cancelled
                // IMC task reports its cancellation message rather than the aggregate one.
                response = new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.InnerException == null ? e.Message : e.InnerException.Message,
                    Payload = null,
                    Type = ResponseType.Final
                }.ToJson();
            }

            // The response body is prettified into the log only when Logger.Debug() is non-null.
            Logger.Info()?.Invoke(string.Format("{0} time cost {1} ms", _request?.Id, sw.ElapsedMilliseconds) +
                                  "，Response: " + (Logger.Debug() == null ? null : JsonUtil.Prettify(response)));
            return true;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Relays a progress payload to the RPC client and returns its answer; an exception yields
        /// Cancel.
        /// </summary>
        private RpcCallbackResult ReportProgress(string data)
        {
            RpcCallbackResult result = RpcCallbackResult.Cancel;
            try
            {
                result = RpcServer.ReportProgress(data);
                Logger.Debug()?.Invoke(_request?.Id + " Invoked Callback: " + JsonUtil.Prettify(data));
            }
            catch (Exception e)
            {
                Logger.Warn(_request?.Id + " ReportProgress Failed, message:" + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Converts the JSON payload to XML when the converter knows a request type for this
        /// contract and command; otherwise it passes the payload unchanged, and a blank payload is
        /// sent as an empty string. Reply data is converted back the same way, and its error code
        /// and description are copied into a final response. A null broker response, such as when
        /// no broker request could be created, is thrown so RequestMade reports it.
        /// </summary>
        private Response ForwardCallToImc(Request requestMessage)
        {
            var requestData = string.Empty;
            if (!string.IsNullOrWhiteSpace(requestMessage.Payload))
            {
                var requestType = ImController.Contracts.ImcContractConverter.GetRequestDataType(
                    requestMessage.Contract,
                    requestMessage.Command);
                if (requestType != null)
                {
                    requestData = ImController.Contracts.ImcContractConverter.ConvertJsonToXml(requestType,
                        requestMessage.Payload);
                }
                else
                {
                    requestData = requestMessage.Payload;
                }
            }

            var response = MakeImcRequest(requestData);

            if (response == null)
            {
                throw new Exception("null Response get from ImClient.");
            }

            var responseData = response.Task?.ContractResponse?.Response?.Data;
            string payload = null;
            if (!string.IsNullOrEmpty(responseData))
            {
                var returnType =
                    ImController.Contracts.ImcContractConverter.GetResponseDataType(requestMessage.Contract,
                        requestMessage.Command);
                if (returnType == null)
                {
                    payload = responseData;          
                }
                else
                {
                    payload = ImController.Contracts.ImcContractConverter.ConvertXmlToJson(returnType,
                        responseData);                    
                }                
            }


            return new Response
            {
                Payload = payload, ErrorDesc = response.Error.ResultDescription,
                ErrorCode = response.Error.ResultCode, Type = ResponseType.Final
            };
        }

        /// <summary>
        /// Given to TryDequeue as its callback; a Cancel heartbeat cancels the token that the IMC
        /// callbacks check.
        /// </summary>
        private void IntervalAction(CancellationTokenSource cancellation)
        {
            if (HeartBeat() == RpcCallbackResult.Cancel)
            {
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Runs TryHandleImcRequest on a long-running task. The calling thread dequeues its
        /// progress, with a 3000 argument, until TryDequeue fails or a Final item arrives, relaying
        /// each Updated item to the client. task.Wait then waits for the IMC call and rethrows its
        /// failure wrapped in an AggregateException, which RequestMade turns into an error
        /// response.
        /// </summary>
        private Vantage.ImClient.Models.BrokerResponse MakeImcRequest(string requestXml)
        {
            Vantage.ImClient.Models.BrokerResponse response = null;
            using (EventDrivenQueue<Response> responseQueue = new EventDrivenQueue<Response>())
            {
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    using (var task = new Task(() =>
                        {
                            response = TryHandleImcRequest(requestXml, responseQueue, cancellation.Token);
                        }, TaskCreationOptions.LongRunning))
                    {
                        task.Start();

                        // The Final marker from TryHandleImcRequest ends this loop even when the
                        // IMC call returned null or threw.
                        while (responseQueue.TryDequeue(out Response progress, () => IntervalAction(cancellation),
                                   3000)
                               && progress.Type != ResponseType.Final)
                        {
                            try
                            {
                                if (RpcServer.ReportProgress(progress.ToJson()) == RpcCallbackResult.Cancel)
                                {
                                    cancellation.Cancel();
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Warn(_request?.Id + " Client might exit, error:" + e.Message);
                                cancellation.Cancel(); // break wait
                            }
                        }

                        task.Wait();
                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a synchronous broker request for the current contract and command, with req as
        /// its parameter. It returns the broker's response, or null when no request id was
        /// obtained. Once the token is cancelled, both callbacks cancel the broker request and
        /// throw OperationCanceledException, so the task ends faulted.
        /// </summary>
        private Vantage.ImClient.Models.BrokerResponse TryHandleImcRequest(string req,
            EventDrivenQueue<Response> responseQueue,
            CancellationToken cancellationToken)
        {
            // Its lambda enqueues the Final marker that ends MakeImcRequest's loop; tying it to
            // this using covers returns and exceptions alike.
            using (new DisposeAction(() => { responseQueue.Enqueue(new Response {Type = ResponseType.Final}); }))
            {
                var request = new Vantage.ImClient.Models.ContractRequest
                {
                    Name = _request.Contract,
                    Command = new Vantage.ImClient.Models.ContractCommandRequest
                    {
                        Name = _request.Command,
                        Parameter = req,
                        RequestType = "sync"
                    }
                };

                var brokerRequestGuid = Vantage.ImClient.ContractRequestAgent.CreateBrokerRequest(request);
                if (brokerRequestGuid == Guid.Empty)
                {
                    return null;
                }

                return Vantage.ImClient.ContractRequestAgent.GetRequestResponse(
                    brokerRequestGuid,
                    (interResponse) =>
                    {
                        // Progress is queued before the cancel check, so an update that arrives
                        // with a cancel is still queued.
                        var response = ParseIntermediateResponse(interResponse);
                        if (response != null)
                        {
                            responseQueue.Enqueue(response);
                        }


                        if (cancellationToken.IsCancellationRequested)
                        {
                            Vantage.ImClient.ContractRequestAgent.CancelRequest(brokerRequestGuid);
                            throw new OperationCanceledException(
                                "the Client has requested to cancel the request.");
                        }
                    },
                    () =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Vantage.ImClient.ContractRequestAgent.CancelRequest(brokerRequestGuid);
                            throw new OperationCanceledException(
                                "the Client has requested to cancel the request.");
                        }
                    });
            }
        }

        /// <summary>
        /// Turns an unfinished broker task's data into an Updated response with its percentage.
        /// Completed tasks, tasks without a contract response and empty data yield null, which the
        /// caller skips. Data is converted to JSON only when the converter names a type for it.
        /// </summary>
        private Response ParseIntermediateResponse(Vantage.ImClient.Models.BrokerResponseTask arg)
        {
            if (arg.IsComplete || arg.ContractResponse == null)
            {
                return null;
            }

            var intermediateResponseData = arg.ContractResponse.Response?.Data;
            var dataType =
                ImController.Contracts.ImcContractConverter.GetIntermideatResponseDataType(
                    _request.Contract, _request.Command, intermediateResponseData);

            if (!string.IsNullOrEmpty(intermediateResponseData))
            {
                string progress;
                if (!string.IsNullOrEmpty(dataType))
                {
                    progress = ImController.Contracts.ImcContractConverter.ConvertXmlToJson(dataType,
                        intermediateResponseData);
                }
                else
                {
                    progress = intermediateResponseData;
                }

                return new Response
                    {Payload = progress, ErrorCode = 0, Type = ResponseType.Updated, Percentage = arg.PercentageComplete};
            }

            return null;
        }
    }
}
