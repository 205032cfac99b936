using System.Collections.Generic;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// The data a filter rule reads.
    /// </summary>
    public interface IEvritraFilterDataProvidor
    {
    }

    public class DefaultFilterData : IEvritraFilterDataProvidor
    {
        /// <summary>
        /// The tags kept by VantageTagAgent.SetUserTags.
        /// </summary>
        public Dictionary<string, string> UserTags => VantageTagAgent.GetUserTags();
    }
}
