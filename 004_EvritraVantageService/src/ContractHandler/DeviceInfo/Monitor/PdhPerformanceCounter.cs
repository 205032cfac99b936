/*
 * Wraps a single PDH counter in its own query. The constructor opens the query and adds the
 * counter by English path, throwing if either step fails, then collects a first sample; NextValue
 * collects again and returns the counter as a double. Dispose releases the counter and then the
 * query.
 */
using System;
using Vanara.PInvoke;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Monitor
{
    public sealed class PdhPerformanceCounter : IDisposable
    {
        private readonly Pdh.SafePDH_HQUERY _query;
        private readonly Pdh.SafePDH_HCOUNTER _counter;

        public PdhPerformanceCounter(string counter)
        {
            Pdh.PdhOpenQuery(null, IntPtr.Zero, out this._query).ThrowIfFailed();

            Pdh.PdhAddEnglishCounter(this._query, counter, IntPtr.Zero, out this._counter).ThrowIfFailed();

            Pdh.PdhCollectQueryData(this._query);
        }

        public double NextValue()
        {
            Pdh.PdhCollectQueryData(this._query);
            
            Pdh.PdhGetFormattedCounterValue(this._counter, Pdh.PDH_FMT.PDH_FMT_DOUBLE, out _, out var value);

            return value.doubleValue;
        }

        public void Dispose()
        {
            // The counter is removed before its query is closed, which frees the query's counters.
            _counter.Dispose();
            _query.Dispose();
        }
    }
}
