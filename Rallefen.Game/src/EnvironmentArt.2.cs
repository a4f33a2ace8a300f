using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Environment art for a level: the prefab blocks and a captured ground height map.
    /// </summary>
    public sealed class EnvironmentArt : ScriptableObject
    {
        public List<GameObject> blocks = new List<GameObject>();

        /// Smooth floor from the captured height map: 16-bit little-endian samples on a grid of
        /// groundStep, in thousandths plus one (zero means no ground there).
        public float groundX0, groundZ0;
        public int groundW, groundD;
        public float groundStep = 0.25f;
        public byte[] ground;

        public bool Ground(float x, float z, out float y)
        {
            y = 0f;
            // A short or missing buffer means there is no ground, so indexing it is never
            // attempted.
            if (ground == null || groundW < 2 || groundD < 2 || ground.Length < groundW * groundD * 2)
                return false;
            float fx = (x - groundX0) / groundStep, fz = (z - groundZ0) / groundStep;
            int i = Mathf.FloorToInt(fx), j = Mathf.FloorToInt(fz);
            // The cell needs both neighbours, so the last row and the last column can never be a
            // cell's origin.
            if (i < 0 || j < 0 || i >= groundW - 1 || j >= groundD - 1) return false;
            float tx = fx - i, tz = fz - j;
            float h = 0f, w = 0f;
            for (int a = 0; a < 4; a++)
            {
                int p = i + (a & 1), q = j + (a >> 1);
                int v = ground[((q * groundW) + p) * 2] | (ground[((q * groundW) + p) * 2 + 1] << 8);
                if (v == 0) continue;
                // The tiny extra weight keeps a present sample counted when x or z sits exactly on
                // a grid line.
                float wt = ((a & 1) == 1 ? tx : 1f - tx) * ((a >> 1) == 1 ? tz : 1f - tz) + 0.0001f;
                h += ((v - 1) / 1000f - 2f) * wt;
                w += wt;
            }
            // If all four corners have no ground, there is no height.
            if (w <= 0f) return false;
            y = h / w;
            return true;
        }
    }
}
