/*
 * Serves one named-pipe endpoint. Start first probes whether another server already holds the
 * name, then creates the first pipe instance and starts ListenAsync. That loop waits for a client,
 * hands the connected instance to its own thread running Serve, and creates the next instance.
 * Serve reads one request, sets the thread-static _currentCall so the static ReportProgress and
 * MakeHeartBeat, when called from the handler on that thread, reach that client, then writes the
 * response. Stop cancels the pending wait and disposes the waiting instance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.RpcCommon;
using Microsoft.Win32.SafeHandles;

namespace Evritra.Vantage
{
    /// <summary>
    /// The handler gets the request and the calling process's id, and fills response, which is sent
    /// back as the call's result.
    /// </summary>
    public delegate bool RequestMadeCallback(string request, out string response, uint clientPid);

    /// <summary>
    /// Serves an endpoint as a named pipe, each call on its own thread. While a handler runs,
    /// ReportProgress and MakeHeartBeat reach the client of that handler's call.
    /// </summary>
    public class RpcServer
    {
        private const int ProbeTimeoutMs = 200;

        /// <summary>
        /// Each serving thread sees only its own call. On any other thread, including threads a
        /// handler starts, this is null and the static helpers answer Cancel.
        /// </summary>
        [ThreadStatic]
        private static RpcConnection _currentCall;

        private readonly string _endpoint;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private RequestMadeCallback _onRequest;
        /// <summary>
        /// The instance currently waiting for a client, kept so Stop can dispose it.
        /// </summary>
        private NamedPipeServerStream _waiting;

        public RpcServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Returns false when the endpoint is already served.
        /// </summary>
        public bool Start(RequestMadeCallback onRequest)
        {
            // Connecting as a client succeeds only if some server already listens on the name.
            if (IsServed())
            {
                return false;
            }
            _onRequest = onRequest;
            NamedPipeServerStream first;
            try
            {
                first = CreatePipe();
            }
            catch (IOException ex)
            {
                LogUtil.Logger.Error("Cannot serve " + _endpoint + ". " + ex.Message);
                return false;
            }
            // The loop runs on the thread pool; since the first instance already exists, clients
            // can connect as soon as Start returns.
            Task.Run(() => ListenAsync(first));
            LogUtil.Logger.Info("RPC endpoint " + _endpoint + " served");
            return true;
        }

        public void Stop()
        {
            // Cancelling first lets the loop see IsCancellationRequested and end without logging
            // an error.
            _stop.Cancel();
            _waiting?.Dispose();
        }

        /// <summary>
        /// Asks the heartbeat callback of the current call's client.
        /// </summary>
        public static RpcCallbackResult MakeHeartBeat()
        {
            // Without a current call on this thread the answer is Cancel.
            return _currentCall?.Ask(RpcConnection.FrameKind.HeartBeat, string.Empty) ?? RpcCallbackResult.Cancel;
        }

        /// <summary>
        /// Sends data to the current call's client and returns what its progress callback answered.
        /// </summary>
        public static RpcCallbackResult ReportProgress(string data)
        {
            return _currentCall?.Ask(RpcConnection.FrameKind.Progress, data) ?? RpcCallbackResult.Cancel;
        }

        private bool IsServed()
        {
            try
            {
                using (var probe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    probe.Connect(ProbeTimeoutMs);
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // The maximum instance count lets calls overlap on separate instances, and the
            // asynchronous option lets the wait take a cancellation token.
            return new NamedPipeServerStream(_endpoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task ListenAsync(NamedPipeServerStream pipe)
        {
            while (true)
            {
                _waiting = pipe;
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any failed wait ends the loop; it is logged as an error only when Stop did
                    // not ask for it.
                    pipe.Dispose();
                    if (!_stop.IsCancellationRequested)
                    {
                        LogUtil.Logger.Error("RPC endpoint " + _endpoint + " stopped. " + ex.Message);
                    }
                    return;
                }
                // A separate local is captured, so the serving thread keeps this instance while
                // pipe is reassigned below.
                var connected = pipe;
                // A background thread does not keep the process alive when a call is still
                // running.
                new Thread(() => Serve(connected)) { IsBackground = true, Name = "RPC " + _endpoint }.Start();
                pipe = CreatePipe();
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            using (var connection = new RpcConnection(pipe))
            {
                try
                {
                    // The first frame must be a request; anything else closes the pipe without a
                    // response.
                    if (!connection.TryRead(out var kind, out var request) || kind != RpcConnection.FrameKind.Request)
                    {
                        return;
                    }
                    NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid);
                    // Set before the handler runs, so progress and heartbeat questions during it
                    // reach this client.
                    _currentCall = connection;
                    _onRequest(request, out var response, clientPid);
                    connection.Write(RpcConnection.FrameKind.Response, response);
                }
                catch (Exception ex)
                {
                    // A failing handler or pipe is only logged; the client then finds the pipe
                    // closed and RpcClient returns its 1722 response.
                    LogUtil.Logger.Warn("RPC call on " + _endpoint + " failed. " + ex.Message);
                }
                finally
                {
                    // Cleared before the using block disposes the connection, so the static
                    // helpers never reach a closed call from this thread.
                    _currentCall = null;
                }
            }
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
        }
    }
}
