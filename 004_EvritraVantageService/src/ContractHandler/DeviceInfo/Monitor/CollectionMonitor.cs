/*
 * Base class for performance monitors that own one PDH query handle, opened at construction and
 * closed on Dispose. Derived classes add counters to the query through Query and read per-instance
 * values with Sample or SampleSkipZero, which map each instance name to its value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vanara.Extensions;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;
using static Vanara.PInvoke.Pdh;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Monitor
{
    internal abstract class CollectionMonitor : IDisposable
    {
        private readonly SafePDH_HQUERY _query;

        /// <summary>
        /// Byte stride of one formatted counter item, used to step through the array that PDH
        /// writes into the buffer.
        /// </summary>
        private static readonly int ItemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();

        protected CollectionMonitor()
        {
            PdhOpenQuery(null, IntPtr.Zero, out _query);
        }

        protected SafePDH_HQUERY Query => _query;

        public virtual void Dispose()
        {
            PdhCloseQuery(_query);
            _query.Dispose();
        }

        /// <summary>
        /// Same as Sample, but keeps only values above zero, so zero or negative instances drop out
        /// of the result.
        /// </summary>
        protected Dictionary<string, double> SampleSkipZero(SafePDH_HCOUNTER counter)
        {
            uint dwBufferSize = 0;
            // The first call passes no buffer to learn the required size; the second call fills a
            // buffer of that size.
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref dwBufferSize, out uint dwCount, IntPtr.Zero);
            var buffer = Marshal.AllocHGlobal((int)dwBufferSize);
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref dwBufferSize, out dwCount, buffer);
            var returnData = new Dictionary<string, double>();

            for (var i = 0; i < dwCount; i++)
            {
                IntPtr ptr = buffer;
                int bufferSize = i * ItemSize;
                // Item i is read at offset i * ItemSize, so the third item sits at 2 * ItemSize.
                // Each item, name included, is copied to managed values before the buffer is
                // freed.
                var value = ptr.ToStructure<PDH_FMT_COUNTERVALUE_ITEM>(default, bufferSize);
                if (value.FmtValue.doubleValue > 0)
                {
                    returnData[value.szName] = value.FmtValue.doubleValue;
                }
            }

            Marshal.FreeHGlobal(buffer);
            return returnData;
        }

        /// <summary>
        /// Keeps every instance, zeros included; a repeated instance name overwrites the earlier
        /// value.
        /// </summary>
        protected Dictionary<string, double> Sample(SafePDH_HCOUNTER counter)
        {
            uint dwBufferSize = 0;
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref dwBufferSize, out uint dwCount, IntPtr.Zero);
            var buffer = Marshal.AllocHGlobal((int)dwBufferSize);
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref dwBufferSize, out dwCount, buffer);
            var returnData = new Dictionary<string, double>();

            for (var i = 0; i < dwCount; i++)
            {
                IntPtr ptr = buffer;
                int bufferSize = i * ItemSize;
                var value = ptr.ToStructure<PDH_FMT_COUNTERVALUE_ITEM>(default, bufferSize);
                returnData[value.szName] = value.FmtValue.doubleValue;
            }

            Marshal.FreeHGlobal(buffer);
            return returnData;
        }
    }
}
