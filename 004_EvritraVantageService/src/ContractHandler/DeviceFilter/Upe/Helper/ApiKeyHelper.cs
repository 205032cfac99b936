/*
 * Hands out counter bases spaced by a fixed interval and keeps the key result once one is
 * reported. GetCounterBase locks so concurrent callers each get a distinct multiple of the
 * interval, and after Done stores a result, IsDone reports true.
 */
namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class ApiKeyInfo
    {
        public string Cnonce { get; set; }
        public string ApiKey { get; set; }
        public string TimeStamp { get; set; }
    }

    class KeyGeneratorHelper
    {
        private readonly ulong _interval;
        private ulong _index;
        private ApiKeyInfo _keyInfo;

        public KeyGeneratorHelper(ulong interval)
        {
            _interval = interval;
        }

        public ApiKeyInfo KeyInfo => _keyInfo;

        public bool IsDone => _keyInfo != null;

        public ulong GetCounterBase()
        {
            ulong id;
            lock (this)
            {
                id = _index;
                _index++;
                // The index is read before it is incremented, so with interval 1000 successive
                // calls return 0, 1000, 2000.
                id *= _interval;
            }
            return id;
        }

        public void Done(ApiKeyInfo keyInfo)
        {
            _keyInfo = keyInfo;
        }
    }
}
