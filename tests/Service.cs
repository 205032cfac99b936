using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Evritra.Vantage;
using Evritra.VantageService;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The service in this process, set going as VantageService.Start does it (add-in hosts and
    /// add-ins validated, event pump started, subscriptions registered), with a test add-in
    /// installed first. Calls go in as its RPC handler makes them: one MessageDispatcher each.
    /// </summary>
    public static class Service
    {
        public const string TestAddin = "Evritra.Vantage.TestAddin";
        public static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

        static Service()
        {
            SaveCloudConfig();
            InstallTestAddin();
            AddinHostValidator.ValidateAndLockAddinHosts();
            SubscriptionManager.ValidateAllAddins();
            Evritra.VantageService.EventPump.EventPump.Instance.TimedKickOff();
            Evritra.VantageService.EventPump.EventPump.Instance.Start();
            EventRegister.RegisterEvents(false);
        }

        public static Response Dispatch(string contract, string command, string payload = null, uint pid = 0)
        {
            using (var dispatcher = new MessageDispatcher(new ManualResetEventSlim(false), pid == 0 ? OwnPid : pid))
            {
                dispatcher.RequestMade(new Request { Id = Guid.NewGuid().ToString(), Contract = contract, Command = command, Payload = payload }.ToJson(), out var response);
                return Response.FromJson(response);
            }
        }

        /// <summary>
        /// Serves an endpoint with the dispatcher, for calls that report progress; with callerPid
        /// the calls count as that process's.
        /// </summary>
        public static RpcServer Serve(string endpoint, uint callerPid = 0)
        {
            var server = new RpcServer(endpoint);
            var cancel = new ManualResetEventSlim(false);
            server.Start((string request, out string response, uint pid) =>
            {
                using (var dispatcher = new MessageDispatcher(cancel, callerPid == 0 ? pid : callerPid))
                {
                    return dispatcher.RequestMade(request, out response);
                }
            });
            return server;
        }

        /// <summary>
        /// Whether the condition holds within five seconds.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string RepositoryPath(string relative)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", relative));
        }

        /// <summary>
        /// The cloud stand-in's config document, kept as a previous start would have kept it.
        /// </summary>
        private static void SaveCloudConfig()
        {
            var cache = Path.Combine(VantageConfigUtil.ConfigurationRoot, "SystemData", "ConfigService", "ConfigCache.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.WriteAllText(cache, new JObject { ["Cache"] = File.ReadAllText(RepositoryPath("stubs/cloud/files/config/Consumer.xml")) }.ToString());
        }

        /// <summary>
        /// The add-in of Xml.ManifestXml, installed as the installer leaves one: its manifest, its
        /// version folder with the package metadata, and named in the local subscription.xml.
        /// </summary>
        private static void InstallTestAddin()
        {
            var root = Path.Combine(VantageConfigUtil.AddinRootFolder, TestAddin);
            var package = Path.Combine(root, "1.0.0.0");
            Directory.CreateDirectory(package);
            var dll = Path.Combine(package, TestAddin + ".dll");
            File.Copy(typeof(Service).Assembly.Location, dll, true);
            string hash;
            using (var sha = SHA256.Create())
            {
                hash = Utils.BytesToHex(sha.ComputeHash(File.ReadAllBytes(dll)));
            }
            File.WriteAllText(Path.Combine(package, "PackageMetaData.xml"),
                $"<PackageMetadata><Assemblies><Assembly Name=\"{TestAddin}.dll\" Hash=\"{hash}\" /></Assemblies></PackageMetadata>");
            File.WriteAllText(Path.Combine(root, "AddinManifest.xml"), Xml.ManifestXml);
            Directory.CreateDirectory(VantageConfigUtil.ServiceConfigRoot);
            File.WriteAllText(Path.Combine(VantageConfigUtil.ServiceConfigRoot, "subscription.xml"),
                new VantageSubscription { Addins = new[] { new AddinManifest { Name = TestAddin } } }.ToXml());
        }
    }
}
