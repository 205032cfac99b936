/*
 * Routes add-in lifecycle commands from a Request to per-command handlers and returns a Response.
 * Each handler resolves the caller's process id to an add-in name and compares it with the
 * payload, so an add-in can act only on itself; a mismatch gets a 403. Accepted calls queue the
 * add-in operation on the thread pool and return an empty Response at once, so success means the
 * request was accepted, not that the add-in changed state.
 */
using System;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.AddinEnvironment
{
    class AddinEnvironmentHandler
    {

        public static Response Handle(Request request)
        {
            var method = request.Command;
            // Command matching is exact and case-sensitive; any other string, including null,
            // falls to the default branch and yields error 404 with "NotSupportedCommand".
            switch (method)
            {
                case "Keep-Alive":
                    return HandleKeepAlive(request);
                // "Exit" has no handler of its own; it goes to the idle handler, which calls
                // SetIdle on the add-in.
                case "Exit":
                    return HandleAddinIdleEvent(request);
                case "Cancel-Alive":
                    return HandleCancelAlive(request);
                default:
                    var response = new Response
                    {
                        ErrorDesc = "NotSupportedCommand",
                        ErrorCode = 404
                    };

                    return response;
            }
        }

        private static Response HandleCancelAlive(Request request)
        {
            var param = request.Payload;

            var name = AddinHostManager.GetAddinNameByPid(request.CallerPid);
            // The payload names the target add-in; the comparison is ordinal, so a name that
            // differs only in case is refused.
            if (name != param)
            {
                LogUtil.Logger.Warn($"{name} is requesting cancel alive for {param}, and that's illegal!");
                return new Response()
                {
                    ErrorCode = 403,
                    ErrorDesc = "not allowed to set alive for Other Addins"
                };
            }

            // The task is discarded and not awaited; its exceptions are only logged, and the
            // caller never learns of them.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var addin = AddinHostManager.GetRunningAddin(param);
                    // If no running add-in has that name, nothing happens and the response is
                    // still a success.
                    addin?.CancelAlive();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });

            return new Response();
        }
        private static Response HandleAddinIdleEvent(Request request)
        {
            var param = request.Payload;

            var name = AddinHostManager.GetAddinNameByPid(request.CallerPid);
            if (name != param)
            {
                LogUtil.Logger.Warn($"{name} is requesting cancel alive for {param}, and that's illegal!");
                return new Response()
                {
                    ErrorCode = 403,
                    ErrorDesc = "not allowed to set alive for Other Addins"
                };
            }

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var addin = AddinHostManager.GetRunningAddin(param);
                    // Same flow as cancel-alive, but the queued action is SetIdle.
                    addin?.SetIdle();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });

            return new Response();
        }
        private static Response HandleKeepAlive(Request request)
        {
            var param = request.Payload;

            var name = AddinHostManager.GetAddinNameByPid(request.CallerPid);
            if (name != param)
            {
                LogUtil.Logger.Warn($"{name} is requesting keep alive for {param}, and that's illegal!");
                return new Response()
                {
                    ErrorCode = 403,
                    ErrorDesc = "not allowed to set alive for Other Addins"
                };
            }

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var addin = AddinHostManager.GetRunningAddin(param);
                    addin?.KeepAlive();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });

            return new Response();
        }
    }
}
