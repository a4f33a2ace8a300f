/*
 * Plain data for the cat catalog: a CatCatalog holds a generation number and a list of CatDef
 * entries, each with id, number, name and rarity.
 */
using System.Collections.Generic;

namespace Rallefen.Core
{
    /// <summary>one entry of the cat catalog.</summary>
    public sealed class CatDef
    {
        public string id;
        public int number;
        public string name;
        public Rarity rarity;
        public bool drawn2025;
        public string joke;
    }

    public sealed class CatCatalog
    {
        public int generation;
        public List<CatDef> cats = new List<CatDef>();
    }
}
