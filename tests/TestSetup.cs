using System;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Xunit;

// Tests change machine-wide state (registry switches, the service endpoint), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets a value under the service's registry key for the test's duration.
    /// </summary>
    public sealed class ServiceSwitch : IDisposable
    {
        private const string Key = @"HKLM\SOFTWARE\EVRITRA\VantageService";
        private readonly string _name;
        private readonly string _before;

        public ServiceSwitch(string name, int value)
        {
            _name = name;
            _before = Device.Registry.QueryValue(Key, name);
            Device.Registry.WriteValue(Key, name, value, false, RegistryValueType.DWord);
        }

        public static ServiceSwitch CvOff() => new ServiceSwitch("DisableCV", 0);

        public void Dispose()
        {
            if (_before == null)
            {
                Device.Registry.DeleteValue(Key, _name);
            }
            else
            {
                Device.Registry.WriteValue(Key, _name, _before, false, RegistryValueType.DWord);
            }
        }
    }
}
