/*
 * Cookie amount and per-material quantities that a station level costs.
 */
using System.Collections.Generic;

namespace Rallefen.Core {
    public sealed class StationLevelCost {
        public double cookies;
        public Dictionary<string, int> materials = new Dictionary<string, int>();
    }
}
