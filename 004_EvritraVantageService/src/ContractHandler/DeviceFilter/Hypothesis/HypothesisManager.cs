/*
 * Keeps one group per hypothesis for this device. The constructor starts a background thread that
 * fetches the hypothesis XML, using the stored ETag, and parses it into HypothesisDocument. Update
 * compares the result with the groups that Load reads from groups.json, and it writes the new map
 * when the two differ. A change then makes FilterDataSource refresh. Load is static, so it reads
 * the saved groups without an instance. Dispose only signals the thread's wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.ConfigService.Algorithm.Roll;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis
{
    /// <summary>
    /// Keeps this device's group of each hypothesis in the trusted document at
    /// CloudLinks.HypothesisLocation. A group is rolled once by its percent and kept while the
    /// hypothesis still has it; the document is fetched again every eight hours until Dispose.
    /// </summary>
    public class HypothesisManager : IDisposable
    {
        /// <summary>
        /// 8 h × 60 min × 60 s × 1000 ms = 28,800,000 ms, the wait between fetches.
        /// </summary>
        private const int EightHours = 28800000;
        /// <summary>
        /// Update writes this JSON map and Load reads it; each key is a hypothesis name and each
        /// value is the group rolled for it.
        /// </summary>
        private static readonly string GroupsPath = VantageConfigUtil.ServiceConfigRoot + @"\SystemData\Hypothesis\groups.json";
        private readonly ManualResetEvent _exit = new ManualResetEvent(false);
        /// <summary>
        /// Passed by reference to every fetch, which may replace it; only the update thread touches
        /// it.
        /// </summary>
        private string _eTag;

        public HypothesisManager()
        {
            // A background thread does not keep the service process alive, and no code waits for
            // it to end.
            new Thread(UpdateThread) { Name = "HypothesisUpdateThread", IsBackground = true }.Start();
        }

        /// <summary>
        /// The device's group by hypothesis name; empty before the first document arrives.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            try
            {
                // Both a missing file and an unreadable one give an empty map. When the map is
                // empty, Update rolls every hypothesis afresh.
                return File.Exists(GroupsPath)
                    ? Serialization<Dictionary<string, string>>.FromJson(File.ReadAllText(GroupsPath))
                    : new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load hypothesis groups: " + e.Message);
                return new Dictionary<string, string>();
            }
        }

        public void Dispose()
        {
            // Wakes the wait early, so the loop ends once any fetch in progress has finished.
            _exit.Set();
        }

        private void UpdateThread()
        {
            // The check comes after the body, so the first fetch runs at construction. WaitOne
            // returns true only when Dispose has set _exit.
            do
            {
                try
                {
                    // A null result is neither parsed nor compared, so the saved groups stay as
                    // they are.
                    var xml = HttpHelper.GetXmlString(CloudLinks.HypothesisLocation, ref _eTag);
                    if (xml != null && Update(Serialization<HypothesisDocument>.FromXml(xml)))
                    {
                        FilterDataSource.GetInstance().ForceUpdate();
                    }
                }
                catch (Exception e)
                {
                    // A failed fetch, parse or write is logged, and the next try comes after the
                    // next wait.
                    LogUtil.Logger.Warn("failed to update hypothesis groups: " + e.Message);
                }
            } while (!_exit.WaitOne(EightHours));
        }

        /// <summary>
        /// True when the device's groups changed.
        /// </summary>
        private static bool Update(HypothesisDocument document)
        {
            var previous = Load();
            var groups = new Dictionary<string, string>();
            foreach (var hypothesis in document.Hypotheses ?? new List<Hypothesis>())
            {
                var names = hypothesis.Groups?.Select(group => group.Name).ToList() ?? new List<string>();
                // An earlier group survives while the document still lists it. For example,
                // previous group "B" with groups A and B is kept, but if only A and C remain, the
                // hypothesis is rolled again.
                if (previous.TryGetValue(hypothesis.Name, out var kept) && names.Contains(kept))
                {
                    groups[hypothesis.Name] = kept;
                    continue;
                }
                var dice = new Dice(100);
                foreach (var group in hypothesis.Groups ?? new List<HypothesisGroup>())
                {
                    dice.AddChoice(group.Name, group.Percent);
                }
                var rolled = DiceBox.Roll(dice);
                // A null roll stores no entry, so this hypothesis is rolled again with the next
                // document.
                if (rolled != null)
                {
                    groups[hypothesis.Name] = rolled;
                }
            }
            // Equal counts and no pair missing from previous mean the maps are equal. For example,
            // previous {H1:A, H2:B} against new {H1:A} differs in count and is written.
            if (groups.Count == previous.Count && !groups.Except(previous).Any())
            {
                return false;
            }
            var folder = Path.GetDirectoryName(GroupsPath);
            if (folder != null && FileSystemUtil.SystemSecureFolder.CreateFolder(folder))
            {
                File.WriteAllText(GroupsPath, Newtonsoft.Json.JsonConvert.SerializeObject(groups));
            }
            return true;
        }

        /// <summary>
        /// HypothesisGroups.xml: each hypothesis with its groups and their percents.
        /// </summary>
        [XmlRoot("HypothesisGroups")]
        public class HypothesisDocument
        {
            [XmlElement("Hypothesis")]
            public List<Hypothesis> Hypotheses { get; set; }
        }

        public class Hypothesis
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlElement("Group")]
            public List<HypothesisGroup> Groups { get; set; }
        }

        public class HypothesisGroup
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public int Percent { get; set; }
        }
    }
}
