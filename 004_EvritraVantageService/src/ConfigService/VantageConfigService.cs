/*
 * Keeps the service's rolled-out configuration. A singleton loads the last saved cache file,
 * fetches the cloud XML config, and for each component keeps a chosen version in a per-section
 * dictionary that UpdateRoll re-rolls as the offered versions and percentages change. After an
 * update, the choices and raw XML are written back to the cache file, and LoadConfig rebuilds the
 * public properties by reading that file. A background thread repeats the update every eight
 * hours, or sooner when FilterDataSource reports changed self-select data or a logon or
 * self-select session change arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Evritra.VantageService.ConfigService.Algorithm;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Windows.Management.Deployment;

namespace Evritra.VantageService.ConfigService
{
  public class VantageConfigService : IVantageConfigService, IDisposable
  {
    /// <summary>
    /// Wait in milliseconds before the next update after a normal attempt, including one that
    /// threw; the next constant is the shorter retry used when impersonation fails.
    /// </summary>
    private const int EightHours = 28800000; // 8 hours
    private const int TenMinutes = 600000; // 10 minutes
    private readonly bool _exit;
    /// <summary>
    /// Order matters here: the cache is loaded first, so Update(true) can re-roll against the
    /// cached XML without a network call before the thread starts fetching.
    /// </summary>
    private VantageConfigService()
    {
      FilterDataSource.GetInstance().OnDataSourceChanged += OnFilterDataSourceChanged;
      InServiceEventAgent.Instance.SessionChangeEvent += OnSessionChangeEvent;
      LoadConfig();
      Update(true);
      // A background thread, so it does not keep the process alive on its own.
      var myThread = new Thread(UpdateThread) { Name = "ConfigServiceUpdateThread", IsBackground = true };
      myThread.Start();
    }

    public VantageSubscription Subscription { get; protected set; }
    public Dictionary<string, string> FrontComponents { get; protected set; }
    public Dictionary<string, string> Settings { get; protected set; }
    public List<string> Features { get; protected set; }
    public VantageServiceCloudConfig CloudConfig { get; protected set; }
    /// <summary>
    /// Starts signaled, so the thread's first wait returns at once and a second update runs
    /// straight after the first. Each Set wakes one pending wait, and several Sets before that wait
    /// collapse into a single wake-up.
    /// </summary>
    private readonly AutoResetEvent _updateEvent = new AutoResetEvent(true);

    /// <summary>
    /// Choice maps keyed by component name, holding the version picked for this device; they are
    /// persisted by Save and restored by LoadConfig, so a roll survives restarts.
    /// </summary>
    private Dictionary<string, string> _subscriptionChoices = new Dictionary<string, string>();
    private Dictionary<string, string> _frontComponents = new Dictionary<string, string>();
    private Dictionary<string, string> _settings = new Dictionary<string, string>();
    private Dictionary<string, bool> _feature = new Dictionary<string, bool>();
    private string _lastETag;
    private VantageConfigCache _cache;
    private static readonly string CacheConfigLocation = VantageConfigUtil.ConfigurationRoot + @"\SystemData\ConfigService\ConfigCache.json";
    /// <summary>
    /// Static initializers run in textual order, so CacheConfigLocation is already set when this
    /// constructor calls LoadConfig; declaring Instance above it would leave the path null.
    /// </summary>
    public static VantageConfigService Instance { get; } = new VantageConfigService();

    public void Dispose()
    {
      _updateEvent?.Dispose();
    }

    private string GetConfigUrl()
    {
      var clientType = "Default";
      var packageManager = new PackageManager();
      // The consumer check runs second, so with both packages installed the type ends as
      // "Consumer", and in S mode the URL ends in "ConsumerSMode.xml"; the null branch adds
      // nothing to the string.
      if (packageManager.FindPackages(Constants.CommercialVantagePfn).Any())
      {
        clientType = "Commercial";
      }

      if (packageManager.FindPackages(Constants.ConsumerVantagePfn).Any())
      {
        clientType = "Consumer";
      }

      return CloudLinks.ConfigLocation + clientType + (Utilities.WinRTHelper.WinRtUtil.IsSmode() ? "SMode" : null) + ".xml";
    }

    private void OnFilterDataSourceChanged()
    {
      _updateEvent.Set();
    }

    private void OnSessionChangeEvent(object sender, Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeEventArgs e)
    {
      switch (e.Trigger)
      {
        case Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.SelfSelectStateChanged:
        case Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.LogonStateChanged:
          _updateEvent.Set();
          break;
        default:
          return;
      }
    }

    private void LoadConfig() {
        try
        {
            var vantageCache = Serialization<VantageConfigCache>.FromJson(File.ReadAllText(CacheConfigLocation));
            // An untrusted cached XML throws into the catch below, leaving every field and
            // property as it was.
            if (!Vantage.Utilities.CVHelper.Validation.CvHelper.IsXmlStringTrusted(vantageCache.Cache, out var vrfErrorMessage))
                throw new Exception(vrfErrorMessage);
            _cache = vantageCache;
            _lastETag = _cache.ETag;
            // Each section replaces the working map only when the cache holds one; otherwise the
            // current map is kept.
            _frontComponents = _cache.MicroFrontEnd ?? _frontComponents;
            _settings = _cache.Settings ?? _settings;
            _feature = _cache.Feature ?? _feature;
            _subscriptionChoices = _cache.Subscription ?? _subscriptionChoices;
            
            CloudConfig = GetVantageServiceCloudConfig();
            var subscription = GenerateSubscription(Serialization<VantageConfig>.FromXml(_cache.Cache));
            // Compares serialized XML, so the Subscription reference is swapped only when its
            // content actually differs.
            if (Subscription?.ToXml() != subscription.ToXml())
            {
                Subscription = subscription;
            }

            FrontComponents = _frontComponents;
            Settings = _settings;
            // Only toggles whose value is true are exposed as feature names.
            Features = _feature.Where(it => it.Value).Select(it => it.Key).ToList();
        }
        catch (Exception e)
        {
            //fine, continue
            LogUtil.Logger.Warn($"failed to load Config: {e.Message}");
        }
    }

    private VantageServiceCloudConfig GetVantageServiceCloudConfig()
    {
      try
      {
        if (_settings.ContainsKey("VantageServiceSettings"))
          return Serialization<VantageServiceCloudConfig>.FromJson(_settings["VantageServiceSettings"]) ?? VantageServiceCloudConfig.Default;
      }
      catch (Exception e)
      {
          LogUtil.Logger.Warn(e.Message);
      }

      return VantageServiceCloudConfig.Default;
    }

    private VantageSubscription GenerateSubscription(VantageConfig vantageCfg) {
        var subscription = new VantageSubscription();
        var subscriptions = vantageCfg.GetSubscription();
        LogUtil.Logger.Debug()?.Invoke(JsonConvert.SerializeObject(subscriptions, Formatting.Indented) ?? "");
        // The service entry comes from its fixed key. Every other key is treated as an add-in, and
        // entries that GetAddin drops as missing, disabled or without choices are filtered out. A
        // stored version absent from the offered list falls back to the first listed choice.
        if (_subscriptionChoices.TryGetValue("Evritra Vantage Service", out var v))
        {
            subscription.Service = subscriptions.GetService(v);
        }

        subscription.Addins = _subscriptionChoices.Where(it => it.Key != "Evritra Vantage Service").Select(it => subscriptions.GetAddin(it.Key, it.Value)).Where(it=>it!=null).ToArray();
        return subscription;
    }

    private void UpdateThread()
    {
      // Set six hours back so the first loop pass logs the metric; after that it is logged at most
      // once per six hours.
      var lastActiveTime = DateTime.Now.AddHours(-6);
      while (!_exit)
      {
        EventPump.EventPump.Instance.GainExecutionPermission();
        LogUtil.Logger.Trace("Updating from Internet.");
        // The returned period, in milliseconds, decides how long the wait below lasts unless a
        // change event cuts it short.
        var period = Update();

        AutoUpdate.UpdateManager.Activate();
        if (lastActiveTime.AddHours(6) < DateTime.Now)
        {
          lastActiveTime = DateTime.Now;
          Evritra.VantageService.Metrics.MetricsAgent.LogGenericAction("UpdateConfiguration");
        }

        _updateEvent.WaitOne(period);
      }
    }

    private int Update(bool useCache = false)
    {
      try
      {
        using (var impersonateHelper = new ImpersonateHelper())
        {
          // If impersonation fails, nothing is fetched or changed, and the retry comes after ten
          // minutes instead of eight hours.
          if (!impersonateHelper.SuccefullyImpersonated)
          {
            LogUtil.Logger.Info("Not time to update the config since cannot impersonate succefully");
            return TenMinutes;
          }
        }

        var eTag = _lastETag;
        // The ETag is passed by reference and stored only after the choices are updated. If the
        // fetch yields null, the cached XML is reused, so the roll still runs against the last
        // known config.
        var latestContent = useCache ? _cache?.Cache : HttpHelper.GetXmlString(GetConfigUrl(), ref eTag) ?? _cache?.Cache;
        var newConfig = Serialization<VantageConfig>.FromXml(latestContent);
        // With no cache, oldConfig is null, and each section is rolled as if every component were
        // new.
        var oldConfig = _cache?.Cache != null ? Serialization<VantageConfig>.FromXml(_cache.Cache) : null;
        // Each section update catches its own exceptions, so a failure in one does not stop the
        // others, the save, or the reload.
        UpdateSubscription(newConfig, oldConfig);
        UpdateMicroFrontend(newConfig, oldConfig);
        UpdateSettings(newConfig, oldConfig);
        UpdateFeatureToggle(newConfig, oldConfig);
        _lastETag = eTag;
        Save(latestContent);
        // Reloading from the file just written rebuilds the public properties from the updated
        // choice maps and XML.
        LoadConfig();
      }
      catch (Exception e)
      {
        LogUtil.Logger.Warn(e.Message);
      }

      return EightHours;
    }

    private void Save(string latestContent)
    {
      try
      {
          var config = new VantageConfigCache
          {
              Cache = latestContent,
              Subscription = _subscriptionChoices,
              Feature = _feature,
              MicroFrontEnd = _frontComponents,
              Settings = _settings,
              ETag = _lastETag
          };
       
        var dir = new FileInfo(CacheConfigLocation).Directory;
        // The file is written only when the folder exists or can be created; otherwise the
        // previous cache stays on disk.
        if (dir != null && SystemSecureFolder.CreateFolder(dir.FullName))
        {
            File.WriteAllText(CacheConfigLocation, config.ToIntentedJson());
        }
      }
      catch (Exception e)
      {
        LogUtil.Logger.Warn(e.Message);
      }
    }

    private void UpdateMicroFrontend(VantageConfig newConfig, VantageConfig oldConfig)
    {
          try
          {
              var newVal = newConfig.GetFrontEnd();
              var oldVal = oldConfig.GetFrontEnd();
              // UpdateRoll changes _frontComponents in place. It drops removed components, rolls
              // new ones, and re-rolls modified ones against their previous pick. It then re-rolls
              // any pick that no longer passes IsValidChoice, for example a version not offered
              // any more.
              newVal.UpdateRoll(oldVal, _frontComponents);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
    }

    private void UpdateSettings(VantageConfig newConfig, VantageConfig oldConfig)
    {
          try
          {
              var newVal = newConfig.GetSettings();
              var oldVal = oldConfig.GetSettings();
              newVal.UpdateRoll(oldVal, _settings);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
    }

    private void UpdateFeatureToggle(VantageConfig newConfig, VantageConfig oldConfig)
    {
          try
          {
              var newVal = newConfig.GetFeatures();
              var oldVal = oldConfig.GetFeatures();
              newVal.UpdateRoll(oldVal, _feature);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
    }

    /// <summary>
    /// A component offering A at 60% and B at 40% keeps B through IsValidChoice because 100 - 60 =
    /// 40 &gt; 0. A version not in the list reaches 100 - 60 - 40 = 0 and is re-rolled.
    /// </summary>
    private void UpdateSubscription(VantageConfig newConfig, VantageConfig oldConfig)
    {
          try
          {
              var newVal = newConfig.GetSubscription();
              var oldVal = oldConfig.GetSubscription();
              newVal.UpdateRoll(oldVal, _subscriptionChoices);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
    }
  }

  /// <summary>
  /// Singleton that supplies self-select and tag data, and raises OnDataSourceChanged so the config
  /// service wakes and updates.
  /// </summary>
  class FilterDataSource : DefaultFilterData {
      private readonly IUpeAgent _upeAgent;
      private SelfSelectConfig _selfSelectConfig;
      private static readonly string CachePath = VantageConfigUtil.ServiceConfigRoot + @"\SystemData\SelfSelect\cache.json";

      public event Action OnDataSourceChanged;
      private static readonly FilterDataSource Instance = new FilterDataSource();

      /// <summary>
      /// HypothesisManager.Load runs on every read of this property.
      /// </summary>
      public Dictionary<string, string> HypothesisGroups => HypothesisManager.Load();
      public string SmbRole => _selfSelectConfig?.SmbRole;
      public string Segment => _selfSelectConfig?.Segment;
      /// <summary>
      /// Null when no self-select config is loaded, or when it has no custom tags.
      /// </summary>
      public string[] CustomTags => _selfSelectConfig?.CustomTags?.Split(',');
      public string[] UpeTags => _upeAgent.Tags;

      public static FilterDataSource GetInstance()
      {
          return Instance;
      }

      /// <summary>
      /// Raises the change event without altering any data, which forces a config update.
      /// </summary>
      public void ForceUpdate()
      {
          OnDataSourceChanged?.Invoke();
      }

      private FilterDataSource()
      {
          _upeAgent = UpeAgent.Instance;
          // The cache is loaded before subscribing, so a change event arriving afterwards replaces
          // the cached config.
          LoadCache();
          InServiceEventAgent.Instance.SelfSelectChangeEvent += OnSelfSelectChangeEvent;
      }

      private void OnSelfSelectChangeEvent(object sender, SelfSelectConfig config)
      {
          LogUtil.Logger.Debug()?.Invoke($"ConfigChanged: previousConfig {_selfSelectConfig?.ToIntentedJson()}\n newConfig {config?.ToIntentedJson()}");
          // The new config is cached to disk before listeners are notified, so a restart sees the
          // same data.
          _selfSelectConfig = config;
          CacheConfig();
          OnDataSourceChanged?.Invoke();
      }

      private void CacheConfig()
      {
          try
          {
              var f = new FileInfo(CachePath);
              SystemSecureFolder.CreateFolder(f.DirectoryName);
              // A null config writes nothing; the JSON is saved as UTF-8, matching how LoadCache
              // reads it.
              File.WriteAllText(CachePath, _selfSelectConfig?.ToIntentedJson(), Encoding.UTF8);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
      }

      private void LoadCache()
      {
          try
          {
              var content = File.ReadAllText(CachePath, Encoding.UTF8);
              _selfSelectConfig = Serialization<SelfSelectConfig>.FromJson(content);
          }
          catch (Exception e)
          {
              LogUtil.Logger.Warn(e.Message);
          }
      }
  }
}
