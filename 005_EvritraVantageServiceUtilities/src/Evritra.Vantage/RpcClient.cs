using System;
using System.IO;
using System.IO.Pipes;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.Vantage
{
    /// <summary>
    /// Makes one call to an endpoint served by RpcServer and answers its progress reports and
    /// heartbeats through the callbacks, on the calling thread.
    /// </summary>
    public class RpcClient
    {
        /// <summary>
        /// RPC_S_SERVER_UNAVAILABLE: callers read it as "the host is gone".
        /// </summary>
        public const int ServerUnavailable = 1722;
        private const int ConnectTimeoutMs = 3000;

        private readonly string _endpoint;

        public RpcClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Returns the handler's response, or a response with error code 1722 when no server
        /// answers or the call breaks off.
        /// </summary>
        public string MakeRequest(string request, Func<string, RpcCallbackResult> progressCallback = null,
            HeartBeatCallBack heartBeat = null)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    pipe.Connect(ConnectTimeoutMs);
                    using (var connection = new RpcConnection(pipe))
                    {
                        connection.Write(RpcConnection.FrameKind.Request, request);
                        while (connection.TryRead(out var kind, out var text))
                        {
                            RpcCallbackResult answer;
                            switch (kind)
                            {
                                case RpcConnection.FrameKind.Response:
                                    return text;
                                case RpcConnection.FrameKind.Progress:
                                    answer = progressCallback?.Invoke(text) ?? RpcCallbackResult.Continue;
                                    break;
                                case RpcConnection.FrameKind.HeartBeat:
                                    answer = heartBeat?.Invoke() ?? RpcCallbackResult.Continue;
                                    break;
                                default:
                                    throw new InvalidDataException("unexpected frame " + kind);
                            }
                            connection.Write(RpcConnection.FrameKind.Answer, ((int)answer).ToString());
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                LogUtil.Logger.Warn("RPC to " + _endpoint + " failed. " + ex.Message);
            }
            return new Response
            {
                ErrorCode = ServerUnavailable,
                ErrorDesc = "RPC server " + _endpoint + " is unavailable",
                Type = ResponseType.Response
            }.ToJson();
        }
    }
}
