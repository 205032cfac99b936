/*
 * Estimates the current average CPU frequency from the kernel's per-processor performance-state
 * hit counters. The maximum frequency is read once, from processor 0, when the type is first used.
 * Each snapshot reads one raw buffer and splits it into per-processor StateDistribution records of
 * HitCount entries. Update weights each state's percent of maximum by the hits gained since the
 * stored snapshot and scales the maximum by that fraction; the constructor takes the first
 * snapshot.
 */
namespace Evritra.VantageService.ContractHandler.DeviceInfo.Monitor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;

    public class CpuFrequencyMonitor
    {
        internal static class NativeMethods
        {
            internal static readonly int ProcessorInformation = 11;

            internal static readonly int SystemProcessorPerformanceDistribution = 100;

            private const string NtDll = "ntdll.dll";

            [DllImport(NtDll, EntryPoint = "NtPowerInformation")]
            internal static extern uint NtPowerInformation(int level, IntPtr lpInputBuffer, int nInputBufferSize,
                [Out] ProcessorPowerInformation[] lpOutputBuffer, int nOutputBufferSize);

            [DllImport(NtDll, EntryPoint = "NtQuerySystemInformation")]
            internal static extern uint NtQuerySystemInformation(int systemInformationClass, IntPtr systemInformation, int systemInformationLength, out int returnLength);

            /// <summary>
            /// The layout must match the native record, six 32-bit fields in this order, because
            /// GetMaxFrequency sizes its buffer from it.
            /// </summary>
            internal struct ProcessorPowerInformation
            {
                public uint Number;

                public uint MaxMhz;

                public uint CurrentMhz;

                public uint MhzLimit;

                public uint MaxIdleState;

                public uint CurrentIdleState;
            }
        }

        internal class PerformanceDistribution
        {
            /// <summary>
            /// The buffer is read as 32-bit integers: the first is the processor count and the next
            /// ProcessorCount values are the byte offsets of each processor's record within the
            /// same buffer.
            /// </summary>
            public PerformanceDistribution(byte[] array)
            {
                int[] intArray = new int[array.Length / 4];
                Buffer.BlockCopy(array, 0, intArray, 0, array.Length);
                ProcessorCount = intArray[0];
                OffSets = intArray.Skip(1).Take(ProcessorCount).ToArray();
            }

            public int ProcessorCount { get; }

            public int[] OffSets { get; }
        }

        internal class StateDistribution
        {
            public const int Size = 40;

            public StateDistribution(byte[] array)
            {
                // The eight-byte header holds the processor number and then the state count.
                int[] headerInts = new int[2];
                Buffer.BlockCopy(array, 0, headerInts, 0, 8);

                ProcessorNumber = headerInts[0];
                StateCount = headerInts[1];

                var hitlist = new List<HitCount>();

                // The bytes handed in hold all StateCount records.
                for (var i = 0; i < StateCount; i++)
                    hitlist.Add(new HitCount(array.Skip(8 + HitCount.Size * i).Take(HitCount.Size).ToArray()));

                States = hitlist.ToArray();
            }

            public int ProcessorNumber { get; }

            public int StateCount { get; }

            public HitCount[] States { get; }
        }

        internal class HitCount
        {
            public const int Size = 16;

            public HitCount(byte[] array)
            {
                ulong[] countArray = new ulong[1];
                // The whole 8-byte hit counter is copied; the percent of maximum frequency sits at
                // byte 8.
                Buffer.BlockCopy(array, 0, countArray, 0, 8);

                Hits = countArray[0];
                PercentFrequency = array[8];
            }

            public ulong Hits { get; }

            public byte PercentFrequency { get; }
        }


        /// <summary>
        /// Static, so the native query runs once per process, on first use of the class.
        /// </summary>
        private static readonly uint MaxFrequency = GetMaxFrequency(Environment.ProcessorCount);

        private StateDistribution[] _prevDistributions;

        public CpuFrequencyMonitor()
        {
            var array = GetPerformanceDistribution();

            this._prevDistributions = GetStateDistributions(array).ToArray();
        }

        /// <summary>
        /// 基于系统获取GHz
        /// </summary>
        /// <returns></returns>
        public double Update()
        {
            // Hit counts are cumulative, so only the difference between this snapshot and the
            // stored one measures the interval.
            StateDistribution[] distributions = GetStateDistributions(GetPerformanceDistribution()).ToArray();

            double fraction = CalculateFraction(distributions, _prevDistributions);

            double ghz = MaxFrequency * fraction / 1000;

            // Replaced only after the fraction is computed, since the calculation needs both
            // snapshots.
            this._prevDistributions = distributions;

            return ghz;
        }

        /// <summary>
        /// Returns the hit-weighted mean of percent frequency as a fraction of maximum. For
        /// example, 30 new hits at 100 and 10 at 50 give 3500 / (100 × 40) = 0.875, and with a
        /// maximum of 2400 MHz Update returns 2.1 GHz. Records are paired by processor and state
        /// index, so both snapshots must list the same processors and states in the same order.
        /// </summary>
        private static double CalculateFraction(StateDistribution[] curDistribution, StateDistribution[] prevDistributions)
        {
            ulong hitsTotal = 0;
            double fractionTotal = 0D;

            for (var i = 0; i < System.Environment.ProcessorCount; i++)
            {
                for (var j = 0; j < curDistribution[i].StateCount; j++)
                {
                    ulong hits = curDistribution[i].States[j].Hits - prevDistributions[i].States[j].Hits;
                    byte percentFreq = curDistribution[i].States[j].PercentFrequency;

                    hitsTotal += hits;
                    fractionTotal += hits * percentFreq;
                }
            }

            // With no new hits in the interval, 0 is returned instead of dividing by zero.
            return hitsTotal == 0 ? 0 : fractionTotal / (100 * hitsTotal);
        }

        private static byte[] GetPerformanceDistribution()
        {
            IntPtr pBlob = IntPtr.Zero;
            int len = 0;

            // The first call passes a zero-length buffer only to learn the needed size in len; the
            // second fills a buffer of that size.
            NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessorPerformanceDistribution, pBlob, len, out len);
            pBlob = Marshal.AllocHGlobal(len);
            NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessorPerformanceDistribution, pBlob, len, out len);

            var blob = new byte[len];
            Marshal.Copy(pBlob, blob, 0, len);
            Marshal.FreeHGlobal(pBlob);

            return blob;
        }

        private static uint GetMaxFrequency(int procCount)
        {
            var procPowerInfo = new NativeMethods.ProcessorPowerInformation[procCount];
            NativeMethods.NtPowerInformation(NativeMethods.ProcessorInformation, IntPtr.Zero, 0, procPowerInfo, procPowerInfo.Length * Marshal.SizeOf(typeof(NativeMethods.ProcessorPowerInformation)));

            // Only processor 0's maximum is used, so the result assumes every processor shares it.
            return procPowerInfo[0].MaxMhz;
        }

        private static IEnumerable<StateDistribution> GetStateDistributions(byte[] array)
        {
            var distribution = new PerformanceDistribution(array);

            for (var i = 0; i < System.Environment.ProcessorCount; i++)
            {
                // The header, then as many 16-byte records as the state count at bytes 4-7 gives.
                var stateCount = BitConverter.ToInt32(array, distribution.OffSets[i] + 4);
                // Each processor's slice starts at its offset; with 3 states it is 8 + 16 × 3 = 56
                // bytes.
                yield return new StateDistribution(array.Skip(distribution.OffSets[i]).Take(8 + HitCount.Size * stateCount).ToArray());
            }
        }
    }
}
