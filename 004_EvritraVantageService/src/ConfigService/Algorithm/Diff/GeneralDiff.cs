/*
 * Key lists filled by DiffHelper.GetGeneralDiff: keys to roll fresh, keys to drop, and keys whose
 * serialized values changed.
 */
using System.Collections.Generic;

namespace Evritra.VantageService.ConfigService.Algorithm.Diff
{
    public class GeneralDiff
    {
        public List<string> Inserted { get; } = new List<string>();

        public List<string> Removed { get; } = new List<string>();

        public List<string> Modified { get; } = new List<string>();
    }
}
