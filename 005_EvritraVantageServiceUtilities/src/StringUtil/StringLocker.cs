using System;
using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    /// <summary>
    /// One lock object per distinct string, for locking on a name.
    /// </summary>
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string key)
        {
            return Locks.GetOrAdd(key, _ => new object());
        }
    }

    public static class StringExtensions
    {
        public static object GetLockObject(this string key)
        {
            return StringLocker.GetLockObject(key);
        }

        public static bool Contains(this string source, string value, StringComparison comparison)
        {
            return source.IndexOf(value, comparison) >= 0;
        }
    }
}
