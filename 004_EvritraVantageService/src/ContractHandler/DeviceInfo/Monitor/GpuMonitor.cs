/*
 * Reports GPU utilization as a percentage from the "GPU Engine" performance counters on the query
 * supplied by CollectionMonitor. The constructor takes a first sample as a baseline, and each
 * Update takes another, sums the per-instance values that share the same text from "luid_" onward,
 * and returns the largest sum capped at 100.
 */
namespace Evritra.VantageService.ContractHandler.DeviceInfo.Monitor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32.SafeHandles;
    using Vanara.PInvoke;

    internal class GpuMonitor : CollectionMonitor
    {
        private readonly Pdh.SafePDH_HCOUNTER _counter;


        public GpuMonitor()
        {
            Pdh.PdhAddEnglishCounter(Query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _counter);

            Pdh.PdhCollectQueryData(Query);
        }

        public double Update()
        {
            Pdh.PdhCollectQueryData(Query);

            var dic1 = SampleSkipZero(_counter);

            var dic = new Dictionary<string, double>();

            foreach (var item1 in dic1.Keys)
            {
                // Dropping the part before "luid_" merges the same engine across processes:
                // "pid_10_luid_X_eng_0" at 20 and "pid_22_luid_X_eng_0" at 35 add up to 55.
                var k = item1.Substring(item1.IndexOf("luid_", StringComparison.Ordinal));
                if (!dic.ContainsKey(k))
                    dic[k] = 0;

                dic[k] += dic1[item1];
            }
            
            if (dic.Any())
            {
                var result = dic.Values.Max();
                return result > 100 ? 100 : result;
            }

            return 0;
        }

        public override void Dispose()
        {
            this._counter?.Dispose();
            base.Dispose();
        }
    }
}
