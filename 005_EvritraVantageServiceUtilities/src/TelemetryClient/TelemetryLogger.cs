using System;
using System.Threading.Tasks;
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    /// <summary>
    /// Hands events to the telemetry add-in through the Vantage.Telemetry contract on the service's
    /// own endpoint. Without that add-in an event is refused, and only that event is lost.
    /// </summary>
    public class TelemetryLogger
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private const string Contract = "Vantage.Telemetry";
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

        private readonly string _appName;
        private readonly string _appVersion;
        private readonly string _instanceId;

        public TelemetryLogger(string appName, string appVersion, string instanceId)
        {
            _appName = appName;
            _appVersion = appVersion;
            _instanceId = instanceId;
        }

        /// <summary>
        /// Answers whether the add-in accepted the event; no answer within 30 seconds (a service
        /// that cannot serve yet) counts as refused.
        /// </summary>
        public Task<bool> LogEvent(string eventName, object data, object reserved)
        {
            var payload = JsonConvert.SerializeObject(new
            {
                AppName = _appName,
                AppVersion = _appVersion,
                InstanceId = _instanceId,
                EventName = eventName,
                Data = data
            });
            var send = Task.Run(() => Send("LogEvent", payload));
            return Task.WhenAny(send, Task.Delay(AnswerTimeout)).ContinueWith(first => first.Result == send && send.Result);
        }

        /// <summary>
        /// Asks the add-in to send what it has accepted.
        /// </summary>
        public void ActivateUploading()
        {
            Send("ActivateUploading", string.Empty);
        }

        private static bool Send(string command, string payload)
        {
            try
            {
                var request = new Request { Contract = Contract, Command = command, Payload = payload };
                var response = Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson()));
                if (response.ErrorCode == 0)
                {
                    return true;
                }
                LogUtil.Logger.Info($"Telemetry {command} refused: {response.ErrorCode} {response.ErrorDesc}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Telemetry " + command + " failed. " + ex.Message);
            }
            return false;
        }
    }
}
