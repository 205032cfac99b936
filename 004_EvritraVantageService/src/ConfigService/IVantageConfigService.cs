/*
 * Exposes read-only getters for the subscription, the string-keyed front-component and setting
 * maps, and the feature list.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ConfigService
{
    public interface IVantageConfigService
    {
        VantageSubscription Subscription { get; }

        Dictionary<string, string> FrontComponents { get; }

        Dictionary<string, string> Settings { get; }

        List<string> Features { get; }
    }
}
