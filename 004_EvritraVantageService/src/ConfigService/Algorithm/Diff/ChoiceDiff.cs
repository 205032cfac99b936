/*
 * Holds the keys of a choice comparison sorted into five lists. DiffHelper.GetChoiceDiff fills
 * them by comparing each shared key's Percent between the new and old maps.
 */
using System.Collections.Generic;

using Evritra.VantageService.ConfigService.Entity;

namespace Evritra.VantageService.ConfigService.Algorithm.Diff
{
    public class ChoiceDiff
    {
        public List<string> Inserted { get; } = new List<string>();

        public List<string> Removed { get; } = new List<string>();

        public List<string> Increased { get; } = new List<string>();

        public List<string> Decreased { get; } = new List<string>();

        public List<string> Untouched { get; } = new List<string>();
    }
}
