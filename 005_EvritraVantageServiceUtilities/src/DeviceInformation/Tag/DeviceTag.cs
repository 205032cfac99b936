using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.DeviceInformation.Tag
{
    /// <summary>
    /// The device tags the broker keeps; null when it keeps none.
    /// </summary>
    public class DeviceTag
    {
        internal const string TagsKey = @"HKLM\SOFTWARE\WOW6432Node\Evritra\ImController\Applicability\Tags";

        public IDictionary<string, string> DeviceTags => Device.Registry.QueryAll(TagsKey, true);
    }

    /// <summary>
    /// Keeps the user's tags as the values of HKLM\SOFTWARE\EVRITRA\VantageService\UserTags; each
    /// set replaces the tags kept before.
    /// </summary>
    public static class VantageTagAgent
    {
        private const string UserTagsKey = @"HKLM\SOFTWARE\EVRITRA\VantageService\UserTags";

        public static void SetUserTags(Dictionary<string, string> tags)
        {
            foreach (var name in GetUserTags().Keys)
            {
                Device.Registry.DeleteValue(UserTagsKey, name, true);
            }
            foreach (var tag in tags)
            {
                Device.Registry.WriteValue(UserTagsKey, tag.Key, tag.Value, true);
            }
        }

        internal static Dictionary<string, string> GetUserTags()
        {
            return Device.Registry.QueryAll(UserTagsKey, true) ?? new Dictionary<string, string>();
        }
    }
}
