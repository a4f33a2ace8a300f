/*
 * Read-only queries over the owned cats: display name (nickname, then catalogue name, then raw def
 * id), copies per definition, distinct definitions, cats placed in a room, and the payout for
 * releasing one.
 */
using System;
using System.Linq;

namespace Rallefen.Core
{
    public static class Collection
    {
        public static string DisplayName(RulesData r, CatInstance c)
        {
            if (!string.IsNullOrWhiteSpace(c.nickname)) return c.nickname;
            return r.Cat(c.def)?.name ?? c.def;
        }

        public static int Copies(GameState s, string defId)
        {
            return s.cats.Count(c => c.def == defId);
        }

        public static int DistinctOwned(GameState s)
        {
            return s.cats.Select(c => c.def).Distinct().Count();
        }

        public static int InHouse(GameState s)
        {
            return s.cats.Count(c => c.moduleId != null);
        }

        public static int ReleaseValue(RulesData r)
        {
            // For example, a pack price of 100 with a release fraction of 0.25 gives 25.
            return (int)Math.Round(r.packs.price * r.economy.releaseFraction);
        }
    }
}
