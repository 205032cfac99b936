/*
 * Samples bytes received and sent per second for every network interface on the CollectionMonitor
 * query and converts them to KB/s. The constructor adds both counters and takes a baseline sample,
 * so each Update reports rates since the previous collection.
 */
namespace Evritra.VantageService.ContractHandler.DeviceInfo.Monitor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32.SafeHandles;
    using Vanara.PInvoke;

    internal class NetworkMonitor : CollectionMonitor
    {
        private readonly Pdh.SafePDH_HCOUNTER _receiveCounter;
        private readonly Pdh.SafePDH_HCOUNTER _sendCounter;
        
        public NetworkMonitor()
        {
            Pdh.PdhAddEnglishCounter(Query, @"\Network Interface(*)\Bytes Received/sec", IntPtr.Zero, out _receiveCounter);

            Pdh.PdhAddEnglishCounter(Query, @"\Network Interface(*)\Bytes Sent/sec", IntPtr.Zero, out _sendCounter);

            Pdh.PdhCollectQueryData(Query);
        }

        public Dictionary<string, Tuple<double, double>> Update()
        {
            Pdh.PdhCollectQueryData(Query);

            var asend = Sample(_sendCounter);
            var arece = Sample(_receiveCounter);

            var dic = new Dictionary<string, Tuple<double, double>>();

            // Only interfaces present in both samples are reported, and the Teredo
            // pseudo-interface is skipped by exact name.
            foreach (var key in asend.Keys.Where(key => arece.ContainsKey(key) && !key.Equals("Teredo Tunneling Pseudo-Interface")))
            {
                var upload = asend[key] / 1024;
                var download = arece[key] / 1024;
                // Item1 is upload and Item2 download; 2048 bytes/s becomes 2.0.
                dic[key] = new Tuple<double, double>(upload, download);
            }

            return dic;
        }

        public override void Dispose()
        {
            _receiveCounter.Dispose();

            _sendCounter.Dispose();

            base.Dispose();
        }
    }
}
