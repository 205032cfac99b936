// Stand-in for the members of Vanara.PInvoke.Pdh (Windows performance counters) the service calls,
// in Vanara's namespace and shapes. Its one counter, \Processor Information(_Total)\% Processor
// Utility, is computed from /proc/stat between the last two collections of its query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vanara.PInvoke
{
    public static class Pdh
    {
        private const string ProcessorUtility = @"\Processor Information(_Total)\% Processor Utility";
        private const uint PdhCstatusNoCounter = 0xC0000BB9;
        private const uint PdhInvalidData = 0xC0000BC6;

        public enum PDH_FMT : uint
        {
            PDH_FMT_DOUBLE = 0x00000200
        }

        /// <summary>
        /// dataSource is ignored here, so every query reads live values, whereas Pdh opens the
        /// named log file when one is given.
        /// </summary>
        public static Win32Error PdhOpenQuery(string dataSource, IntPtr userData, out SafePDH_HQUERY query)
        {
            query = new SafePDH_HQUERY();
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhAddEnglishCounter(SafePDH_HQUERY query, string counterPath, IntPtr userData, out SafePDH_HCOUNTER counter)
        {
            counter = null;
            // Only this one path is known here, whereas Pdh adds any counter the system has.
            if (!string.Equals(counterPath, ProcessorUtility, StringComparison.OrdinalIgnoreCase))
            {
                return new Win32Error(PdhCstatusNoCounter);
            }
            counter = new SafePDH_HCOUNTER();
            query.Counters.Add(counter);
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhCollectQueryData(SafePDH_HQUERY query)
        {
            // The first line of /proc/stat sums all processors: user nice system idle iowait ...
            var ticks = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Select(ulong.Parse).ToArray();
            var sample = Tuple.Create(ticks.Aggregate((a, b) => a + b), ticks[3] + ticks[4]);
            foreach (var counter in query.Counters)
            {
                counter.Previous = counter.Current;
                counter.Current = sample;
            }
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhGetFormattedCounterValue(SafePDH_HCOUNTER counter, PDH_FMT format, out uint type, out PDH_FMT_COUNTERVALUE value)
        {
            type = 0;
            value = default(PDH_FMT_COUNTERVALUE);
            var total = counter.Current.Item1 - (counter.Previous?.Item1 ?? counter.Current.Item1);
            if (counter.Previous == null || total == 0)
            {
                return new Win32Error(PdhInvalidData);
            }
            var idle = counter.Current.Item2 - counter.Previous.Item2;
            // This is the busy share of the ticks between two collections, so it stays within 0 to
            // 100, while Windows' % Processor Utility can go above 100 when processors run above
            // base frequency.
            value.doubleValue = 100.0 * (total - idle) / total;
            return Win32Error.ERROR_SUCCESS;
        }

        public struct PDH_FMT_COUNTERVALUE
        {
            public double doubleValue;
        }

        public class SafePDH_HQUERY : IDisposable
        {
            internal List<SafePDH_HCOUNTER> Counters { get; } = new List<SafePDH_HCOUNTER>();

            public void Dispose()
            {
                Counters.Clear();
            }
        }

        /// <summary>
        /// Its last two samples: total and idle ticks of all processors.
        /// </summary>
        public class SafePDH_HCOUNTER : IDisposable
        {
            internal Tuple<ulong, ulong> Previous { get; set; }

            internal Tuple<ulong, ulong> Current { get; set; }

            public void Dispose()
            {
            }
        }
    }
}
