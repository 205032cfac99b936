/*
 * Keeps this device's UPE identity and API key current and periodically downloads its tag list. On
 * construction the agent loads cached tags and starts a background loop. Each pass of the loop
 * runs only when the consumer package is installed. It registers or reuses the current essential
 * and fetches tags once the cached ones are over eight hours old. On Unauthorized it re-registers
 * and retries the fetch. On failure it waits for connectivity to return. Every read and
 * registration of the shared current essential runs under one async lock, so public requests and
 * the loop never register at the same time.
 */
using System;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Windows.Management.Deployment;
using Windows.Networking.Connectivity;
using System.Threading;
using System.Globalization;
using Evritra.VantageService.EventPump;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    /// <summary>
    /// Contract used by the responder: tags from the last fetch, a registration that takes the
    /// caller's view of the essential, and a lookup that registers when no usable key is held.
    /// </summary>
    interface IUpeAgent : IDisposable
    {
        string[] Tags { get; }
        Task<UpeEssential> HandleRegisterDeviceRequest(UpeEssential upeEssential);
        Task<UpeEssential> HandleGetUpeEssentialRequest();
    }

    /// <summary>
    /// Process-wide singleton. Every method returns null early when UpeEssentialHelper.IsDidValid()
    /// fails, and in that case the constructor skips helper creation and the update loop.
    /// </summary>
    class UpeAgent : IUpeAgent
    {
        public static IUpeAgent Instance { get; } = new UpeAgent();

        /// <summary>
        /// Milliseconds, as passed to SemaphoreSlim.WaitAsync.
        /// </summary>
        private const int OneHour = 60 * 60 * 1000;
        private readonly UpeAgentHelper _upeAgentHelper;
        /// <summary>
        /// Async lock around _curUpeEssential, held across the network call during registration, so
        /// concurrent requests queue instead of registering twice.
        /// </summary>
        private readonly SemaphoreSlim _essentialLockSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at zero, so the loop sleeps for the full hour unless Dispose or a network
        /// recovery releases it. The maximum of 1 makes a second Release before a wait throw
        /// SemaphoreFullException, which the releasers pass over: the loop is woken already.
        /// </summary>
        private readonly SemaphoreSlim _refreshTagsSemaphore = new SemaphoreSlim(0, 1);

        private UpeTagsModel _upeTagsModel = new UpeTagsModel();
        /// <summary>
        /// Starts with a null DeviceId, which tells the first locked call to load the essential
        /// from stored credentials.
        /// </summary>
        private UpeEssential _curUpeEssential = new UpeEssential();
        /// <summary>
        /// Read only at the end of each loop pass, so a pass already running finishes before the
        /// loop stops.
        /// </summary>
        private bool _exit;

        private UpeAgent()
        {
            if (!UpeEssentialHelper.IsDidValid())
            {
                return;
            }
            _upeAgentHelper = new UpeAgentHelper();
            // Init
            Init();
        }

        /// <summary>
        /// Null until tags are loaded from the cache or fetched.
        /// </summary>
        public string[] Tags => _upeTagsModel.Tags;

        public async Task<UpeEssential> HandleRegisterDeviceRequest(UpeEssential upeEssential)
        {
            if (!UpeEssentialHelper.IsDidValid())
            {
                return null;
            }
            LogUtil.Logger.Info("start to Handle Register Device Request");
            var result = await SafeRegisterDevice(upeEssential);
            return result;
        }

        public async Task<UpeEssential> HandleGetUpeEssentialRequest()
        {
            if (!UpeEssentialHelper.IsDidValid())
            {
                return null;
            }
            LogUtil.Logger.Info("start to Handle Get Upe Essential Request");
            var result = await SafeGetUpeEssential();
            // SafeGetUpeEssential yields null whenever no key is available, so this passes null. A
            // null argument makes SafeRegisterDevice register unconditionally.
            if (result?.ApiKey == null)
            {
                result = await SafeRegisterDevice(result);
            }
            return result;
        }

        public void Dispose()
        {
            _exit = true;
            try
            {
                _refreshTagsSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
                // Released already: the loop wakes all the same.
            }
        }

        private static bool IsConsumerVantageInstalled()
        {
            // Looks the package up by family name, and any match counts as installed.
            return new PackageManager().FindPackages(Constants.ConsumerVantagePfn).Any();
        }

        private async Task<UpeEssential> SafeGetUpeEssential()
        {
            await _essentialLockSemaphore.WaitAsync();
            using (new DisposeAction(() =>
            {
                _essentialLockSemaphore.Release();
            }))
            {
                if (_curUpeEssential.DeviceId == null)
                {
                    _curUpeEssential = new UpeEssentialHelper().GetEssentialFromCred();
                };
                // After a successful registration the stored essential is a plain clone with a
                // null Cnonce. An essential that still has a Cnonce, or has no key, therefore
                // yields null. The plain Clone also strips time and nonce from the copy handed
                // out.
                return (_curUpeEssential.ApiKey == null || (_curUpeEssential.Cnonce != null)) ? null : _curUpeEssential.Clone();
            }
        }

        #region private method
        private void Init()
        {
            LogUtil.Logger.Info("start init upe");

            // Load tags configs from file.
            var tagModel = _upeAgentHelper.LoadTagConfig();
            if (tagModel != null)
            {
                _upeTagsModel = tagModel;
            }

            // start update thread to update tag
            RunUpdateThread();
        }

        private void RunUpdateThread()
        {
            Task.Run(async () =>
            {
                do
                {
                    Evritra.VantageService.EventPump.EventPump.Instance.GainExecutionPermission();

                    // Do not operate upe server in non Vantage Consumer.
                    if (IsConsumerVantageInstalled())
                    {
                        UpeEssential upeEssential = null;
                        // A null LastUpdate means no tags were ever cached, so registration is
                        // forced before the first fetch.
                        if (_upeTagsModel.LastUpdate == null)
                        {
                            upeEssential = await SafeRegisterDevice(null);
                        }
                        if (upeEssential == null)
                        {
                            upeEssential = await SafeGetUpeEssential();
                        }

                        TimeSpan ts = Utils.GetTimeSpanByNow(_upeTagsModel.LastUpdate, new TimeSpan(365, 0, 0));

                        // A stamp ten hours old gives 10 > 8 and fetches, while one five hours old
                        // waits for a later pass. A negative span, from a timestamp ahead of the
                        // clock, also fetches.
                        if (ts.TotalHours > 8 || ts.TotalHours < 0)
                        {
                            var response = await _upeAgentHelper.FetchUpeTagsAsync(upeEssential);
                            if (response != null)
                            {
                                // Re-registering with the same essential forces a new registration
                                // while it still matches the current one, and the fetch is then
                                // retried once.
                                if (response.Item2 == HttpStatusCode.Unauthorized)
                                {
                                    upeEssential = await SafeRegisterDevice(upeEssential);
                                    if (upeEssential != null)
                                    {
                                        response = await _upeAgentHelper.FetchUpeTagsAsync(upeEssential);
                                    }
                                    else
                                    {
                                        // Registration failed, so this pass is handled like a
                                        // failed fetch.
                                        response = null;
                                    }
                                }
                            }

                            // Any missing body subscribes to network changes, so connectivity
                            // coming back can wake the loop before the hour is up.
                            if (response?.Item1 != null)
                            {
                                UpdateUpeTags(response);
                            }
                            else
                            {
                                // Retry query tags when the network status changes.
                                NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
                            }
                        }
                    }

                    // Returns after an hour, or earlier on a Release from Dispose or the network
                    // handler. The handler is removed either way, so each pass subscribes at most
                    // once.
                    await _refreshTagsSemaphore.WaitAsync(OneHour);
                    NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                } while (!_exit);
            });

        }
        #endregion

        private async Task<UpeEssential> SafeRegisterDevice(UpeEssential oldEssential)
        {
            await _essentialLockSemaphore.WaitAsync();
            using (new DisposeAction(() =>
            {
                _essentialLockSemaphore.Release();
            }))
            {
                UpeEssential result = null;
                if (_curUpeEssential.DeviceId == null)
                {
                    _curUpeEssential = new UpeEssentialHelper().GetEssentialFromCred();
                };
                // A null oldEssential, or one equal to the current essential in its three identity
                // fields, means the caller holds the latest values and a new registration runs. A
                // differing one means another caller has registered already, so the current copy
                // is returned instead.
                if (oldEssential == null || oldEssential.Equal(_curUpeEssential))
                {
                    try
                    {
                        var registerUpeEssential = await RegisterDevice();
                        if (registerUpeEssential != null)
                        {
                            _curUpeEssential = registerUpeEssential.Clone();
                            // Two separate clones keep the stored object and the returned object
                            // independent of each other.
                            result = registerUpeEssential.Clone();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is only logged and the result stays null, so callers see a
                        // failed registration.
                        LogUtil.Logger.Warn("[UPE]Register device failed, " + ex.Message);
                    }
                }
                else
                {
                    result = _curUpeEssential.Clone();
                }

                return result;
            }
        }

        /// <summary>
        /// Reads and replaces _curUpeEssential, so it is called only from SafeRegisterDevice while
        /// the lock is held.
        /// </summary>
        private async Task<UpeEssential> RegisterDevice()
        {

            // The key is refreshed unless the current essential's time lies within the last 30
            // minutes.
            if (NeedRefreshKey(_curUpeEssential.UtcTime))
            {
                new UpeEssentialHelper().RefreshApiKey(_curUpeEssential);
            }

            var cloudUpeessential = await _upeAgentHelper.PostRegisterDevice(_curUpeEssential);

            var credentialHelper = new CredentialHelper();
            // A successful registration stores its key, and a failed one deletes any stored key,
            // so no earlier key remains on disk.
            if (cloudUpeessential != null)
            {
                credentialHelper.SetCredential(CredentialHelper.CredNameUpeapiKey, cloudUpeessential.ApiKey);
            }
            else if (credentialHelper.GetCredential(CredentialHelper.CredNameUpeapiKey) != null)
            {
                credentialHelper.RemoveCredential(CredentialHelper.CredNameUpeapiKey);
            }

            return cloudUpeessential;
        }

        private void OnNetworkStatusChanged(object sender)
        {
            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
            // Only a profile with full internet access counts. The handler unsubscribes itself, so
            // it wakes the loop at most once per subscription.
            if (connections != null && connections.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess)
            {
                NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                _ = Task.Run(async () =>
                {
                    // The wake comes five seconds after connectivity returns.
                    await Task.Delay(5000);
                    try
                    {
                        _refreshTagsSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                        // Released already: the loop wakes all the same.
                    }
                });
            }
        }

        /// <summary>
        /// A time 10 minutes ago gives false. A time 45 minutes ago, a future time or the default
        /// DateTime gives true, as does any exception, which leaves result at true.
        /// </summary>
        private bool NeedRefreshKey(DateTime utcTime)
        {
            var result = true;
            try
            {
                var diff = DateTime.UtcNow - utcTime;
                if (diff.TotalMinutes > 0 && diff.TotalMinutes < 30)
                {
                    result = false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("[UPE]Fefresh api key failed, " + e.Message);
            }
            return result;
        }

        private void UpdateUpeTags(Tuple<string, System.Net.HttpStatusCode> response)
        {
            // Save to local cache file.
            UpeTagsModel newUpeModel = null;
            try
            {
                // A parse failure is logged and leaves the current tags and cache file in place.
                newUpeModel = UpeTagsModel.FromJson(response.Item1);
            }
            catch (Exception)
            {
                LogUtil.Logger.Warn("deserialize the tag response failed " + response.Item1);
            }

            if (newUpeModel != null)
            {
                // Stamped with local time in an en culture format, so the loop's age check treats
                // these tags as fresh for the next eight hours.
                newUpeModel.LastUpdate = DateTime.Now.ToString(new CultureInfo("en"));
                _upeTagsModel = newUpeModel;
                _upeAgentHelper.SaveTagConfig(newUpeModel);
            }
        }
    }
}
