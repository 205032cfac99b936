/*
 * Forwards registry-change subscriptions over an RpcClient addressed by a fixed identifier string.
 * Register and Unregister each wrap the JSON subscription arguments in a Request with the
 * RegistryEvent contract and a subscribe or unsubscribe command, serialize it and send it. Unlike
 * the other sources here, it is public, does not implement IKnownEventSource and keeps no state.
 */
using System;
using Evritra.Vantage;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    public class RegistryChangeEventSource
    {
        private static readonly Lazy<RegistryChangeEventSource> InstanceLazy =
            new Lazy<RegistryChangeEventSource>(() => new RegistryChangeEventSource());

        private RegistryChangeEventSource() { }

        public static RegistryChangeEventSource Instance => InstanceLazy.Value;

        /// <summary>
        /// Builds a new RpcClient for every call and ignores the result of MakeRequest, so the
        /// caller gets no confirmation; exceptions from the client propagate.
        /// </summary>
        public void Register(RegistryChangeEventSubArgs subArg)
        {
            var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            var request = new Utilities.Contract.Request()
            {
                Contract = "Evritra.Vantage.RegistryEvent",
                Command = "SubscribeRegChange",
                Payload = subArg.ToJson()
            }.ToJson();
        
            rpcClient.MakeRequest(request);
        }

        /// <summary>
        /// Mirrors Register and differs only in the command name.
        /// </summary>
        public void Unregister(RegistryChangeEventSubArgs subArg)
        {
            var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            var request = new Utilities.Contract.Request()
            {
                Contract = "Evritra.Vantage.RegistryEvent",
                Command = "UnSubscribeRegChange",
                Payload = subArg.ToJson()
            }.ToJson();
        
            rpcClient.MakeRequest(request);
        }
    }
}
