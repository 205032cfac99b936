/*
 * Turns AppX deployment log entries into AppxDeployment events for a chosen set of package family
 * names. The singleton's constructor makes sure the deployment operational log is enabled and
 * builds a disabled watcher on it. Start first replays records written after the bookmark stored
 * in the registry, then enables live watching. Replayed and live records both go through
 * ProcessRecord, which parses the record, drops it unless its family is in the static PfnList
 * filled by MonitorApps, fires the event through EventPump and stores the record's bookmark.
 * PfnList is shared between callers and the watcher callback under RwLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.WinRTHelper;
using Windows.Management.Deployment;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class AppxDeploymentEventSource : IKnownEventSource, IDisposable
    {
        private const int NoError = 0;
        private const int ErrorInsufficientBuffer = 122;
        private const string AppxDeploymentEventLogSource = "Microsoft-Windows-AppXDeploymentServer/Operational";

        /// <summary>
        /// The live watcher and the replay reader both use this one query, so the two paths see the
        /// same provider and event ID.
        /// </summary>
        private const string AppxDeploymentEventLogQuery =
            "*[System[Provider[@Name='Microsoft-Windows-AppXDeployment-Server'] and EventID=400]]";

        private static readonly Lazy<AppxDeploymentEventSource> InstanceLazy
            = new Lazy<AppxDeploymentEventSource>(() => new AppxDeploymentEventSource());

        /// <summary>
        /// Holds the family names to report. It is static and only ever grows, so the watcher
        /// callback, the replay path and MonitorApps callers all see one set.
        /// </summary>
        private static readonly HashSet<string> PfnList = new HashSet<string>();
        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private readonly EventLogWatcher _eventWatcher;
        private readonly EventLogQuery _elQuery;

        private AppxDeploymentEventSource()
        {
            try
            {
                using (var session = new EventLogSession())
                using (var config = new EventLogConfiguration(AppxDeploymentEventLogSource, session))
                {
                    // A disabled channel records nothing, so the watcher would never fire; turning
                    // it on and saving the change is done once, before the watcher is built.
                    if (!config.IsEnabled)
                    {
                        config.IsEnabled = true;
                        config.SaveChanges();
                    }
                }

                _elQuery = new EventLogQuery(AppxDeploymentEventLogSource, PathType.LogName,
                    AppxDeploymentEventLogQuery);
                // The watcher starts disabled and only Start turns it on. If anything in this
                // constructor throws, the fields stay null, and Start and Stop skip the watcher.
                _eventWatcher = new EventLogWatcher(_elQuery) { Enabled = false };

                _eventWatcher.EventRecordWritten += OnEventRecordWritten;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public static AppxDeploymentEventSource Instance => InstanceLazy.Value;

        /// <summary>
        /// Adds to the monitored set and never removes from it; duplicates merge in the HashSet and
        /// null is ignored. Families added later are not back-filled, because records seen earlier
        /// were already bookmarked past.
        /// </summary>
        public static void MonitorApps(IEnumerable<string> pfn)
        {
            if (pfn == null)
            {
                return;
            }

            using (new DisposeAction(() => RwLock.ExitWriteLock()))
            {
                RwLock.EnterWriteLock();
                PfnList.UnionWith(pfn);
            }
        }

        public void Start()
        {
            // Replays records written since the saved bookmark before live watching begins, so
            // installs made while the service was stopped are still reported. A failed replay is
            // only logged, so live watching still begins.
            try
            {
                RefreshAppxStatus();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("failed to replay AppxDeployment events, " + ex.Message);
            }

            if (_eventWatcher != null)
            {
                _eventWatcher.Enabled = true;
            }
        }

        public void Stop()
        {
            if (_eventWatcher != null)
            {
                _eventWatcher.Enabled = false;
            }
        }

        public void Dispose()
        {
            _eventWatcher?.Dispose();
        }

        /// <summary>
        /// Without a stored bookmark, on a first run or after a failed load, nothing is replayed;
        /// the first processed record then stores one. Each replayed record saves its own bookmark,
        /// so progress survives an exception partway through.
        /// </summary>
        protected void RefreshAppxStatus()
        {
            var bookMark = LoadBookmark();
            if (bookMark == null)
                return;

            using (var reader = new EventLogReader(_elQuery, bookMark))
            {
                // ReadEvent returns null both at the end of the log and when the 10 ms timeout
                // passes, and either case ends the loop.
                var record = reader.ReadEvent(TimeSpan.FromMilliseconds(10));

                while (record != null)
                {
                    ProcessRecord(record);
                    record = reader.ReadEvent(TimeSpan.FromMilliseconds(10));
                }
            }
        }

        private static void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                ProcessRecord(e.EventRecord);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("failed to handle AppxDeployment event, " + ex.Message);
            }
        }

        /// <summary>
        /// Returns without firing for unmonitored families and for operations other than Add,
        /// Register and Remove. Exceptions propagate to the caller: the live handler logs them and
        /// Start's replay catch logs them.
        /// </summary>
        private static void ProcessRecord(EventRecord eventRecord)
        {
            var args = AppxDeploymentStopArgs.FromEventLogProperties(eventRecord.Properties);

            var pfn = WinRtUtil.PackageFamilyNameFromFullName(args.PackageFullName);
            var bookMark = eventRecord.Bookmark;
            // Saving the bookmark is tied to leaving this block, so it also happens on the early
            // return for unmonitored families and when firing throws. A record that fails to parse
            // above leaves the stored bookmark unchanged, so a later replay meets that record
            // again.
            using (new DisposeAction(() =>
            {
                SaveBookmark(bookMark);
            }))
            {
                // The read lock covers only the membership check, and the early return still
                // releases it. The event is built and fired outside the lock.
                using (new DisposeAction(() => RwLock.ExitReadLock()))
                {
                    RwLock.EnterReadLock();
                    if (!PfnList.Contains(pfn))
                    {
                        return;
                    }
                }

                // Remove maps to Removed, while Add and Register both map to Installed. Any other
                // operation fires nothing, but the bookmark still advances past it.
                if (args.Operation == DeploymentOperation.Remove || args.Operation == DeploymentOperation.Add ||
                    args.Operation == DeploymentOperation.Register)
                {
                    var eventArg = new AppxDeploymentEventArgs
                    {
                        User = SidToAccountName(eventRecord.UserId),
                        Trigger = args.Operation == DeploymentOperation.Remove
                            ? AppxDeploymentTrigger.Removed
                            : AppxDeploymentTrigger.Installed,
                        AppxPfn = pfn,
                        HasAllUserUninstalled = HasAllUserUninstalled(args.PackageFullName)
                    };

                    var @event = new Event
                    {
                        Name = KnownEvents.AppxDeployment.ToString(),
                        EventArgs = eventArg.ToJson()
                    };

                    EventPump.Instance.FireEvent(@event);
                }
            }
        }

        /// <summary>
        /// Writes to the 32-bit registry view under HKLM and opens an existing key for writing. If
        /// the key is missing, nothing is stored, so later starts have no bookmark and skip replay.
        /// </summary>
        private static void SaveBookmark(EventBookmark bookMark)
        {
            var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new System.IO.MemoryStream())
            {
                binaryFormatter.Serialize(ms, bookMark);
                using (var baseKey = Microsoft.Win32.RegistryKey
                    .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry32))
                using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\EVRITRA\VantageService", true))
                {
                    if (subKey == null)
                        return;

                    subKey.SetValue("AppxDeployMark", ms.ToArray(), Microsoft.Win32.RegistryValueKind.Binary);
                }
            }
        }

        /// <summary>
        /// Any failure, such as a missing key, unreadable data or a rejected type, is logged and
        /// yields null, which turns replay off for that start.
        /// </summary>
        private static EventBookmark LoadBookmark()
        {
            EventBookmark bookMark = null;

            try
            {
                var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter
                {
                    Binder = new BookmarkBinder()
                };
                using (var baseKey = Microsoft.Win32.RegistryKey
                    .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry32))
                using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\EVRITRA\VantageService"))
                {
                    // The second argument is the default returned when the value is absent; that
                    // default is not a byte[], so the pattern match fails and no deserialization
                    // is tried.
                    if (subKey?.GetValue("AppxDeployMark", Microsoft.Win32.RegistryValueKind.Binary) is byte[] buffer)
                    {
                        using (var ms = new System.IO.MemoryStream())
                        {
                            ms.Write(buffer, 0, buffer.Length);
                            ms.Seek(0, System.IO.SeekOrigin.Begin);
                            bookMark = binaryFormatter.Deserialize(ms) as EventBookmark;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return bookMark;
        }

        /// <summary>
        /// Returns true when FindUsers gives null, when it gives no users (All is true on an empty
        /// sequence), or when every listed user has the one SID compared. For example, users
        /// [S-1-5-18] gives true, and [S-1-5-18, any other SID] gives false.
        /// </summary>
        private static bool HasAllUserUninstalled(string packageFullName)
        {
            var pkgs = new PackageManager().FindUsers(packageFullName);

            return pkgs?.All(usr => usr.UserSecurityId == "S-1-5-18") ?? true;
        }

        #region P/Invoke

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(
            string lpSystemName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sid,
            StringBuilder lpName,
            ref uint cchName,
            StringBuilder referencedDomainName,
            ref uint cchReferencedDomainName,
            out SidNameUse peUse);

        #endregion

        private static string SidToAccountName(SecurityIdentifier sid)
        {
            var lpName = new StringBuilder(260);
            var cchName = Convert.ToUInt32(lpName.Capacity);
            var referencedDomainName = new StringBuilder(260);
            var cchReferencedDomainName = Convert.ToUInt32(referencedDomainName.Capacity);

            var array = new byte[sid.BinaryLength];
            sid.GetBinaryForm(array, 0);

            if (!LookupAccountSid(null, array, lpName, ref cchName, referencedDomainName, ref cchReferencedDomainName,
                out _))
            {
                return null;
            }

            return $"{referencedDomainName}\\{lpName}";
        }

        /// <summary>
        /// Deserialization can only produce the type whose full name matches EventBookmark; any
        /// other name throws, and LoadBookmark turns that into a logged error and a null bookmark.
        /// </summary>
        private sealed class BookmarkBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(EventBookmark).FullName)
                {
                    return typeof(EventBookmark);
                }

                throw new System.Runtime.Serialization.SerializationException("unexpected type in bookmark: " + typeName);
            }
        }
    }
}
