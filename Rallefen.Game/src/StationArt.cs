/*
 * A serialized asset that lists, for each profession and level, the workstation model to place
 * together with its animator, desk extents, one-shot names, speed and lights. Find selects the
 * usable entry that matches a room's level most closely.
 */
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>Modelos y ajustes de cada puesto de trabajo por profesión y nivel.</summary>
    public sealed class StationArt : ScriptableObject
    {
        [System.Serializable]
        public sealed class LightInfo
        {
            public string name;
            public Color color = Color.white;
            public float range = 2f;
        }

        [System.Serializable]
        public sealed class DeskInfo
        {
            public float z, x0, x1, y0, y1, h;
        }

        [System.Serializable]
        public sealed class Entry
        {
            public Profession profession;
            public int level;
            public GameObject model;
            public RuntimeAnimatorController controller;
            public DeskInfo desk;
            public string[] oneShots = new string[0];
            public float speed = 1f;
            public LightInfo[] lights = new LightInfo[0];
        }

        public List<Entry> stations = new();

        /// <summary>
        /// Maps the room level to an entry level with clamp(level−1, 0, 2), so levels 0 and 1 both
        /// give 0, and 5 gives 2. Only entries of that profession with a model count. The nearest
        /// level wins, and the strict comparison keeps the first listed on a tie: with levels 0 and
        /// 2 listed, room level 2 (want 1) picks whichever comes first. Returns null when nothing
        /// matches.
        /// </summary>
        public Entry Find(Profession p, int roomLevel)
        {
            var want = Mathf.Clamp(roomLevel - 1, 0, 2);
            Entry best = null;
            foreach (var e in stations)
            {
                if (e.profession != p || e.model == null) continue;
                if (best == null || Mathf.Abs(e.level - want) < Mathf.Abs(best.level - want))
                    best = e;
            }
            return best;
        }
    }
}
