using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed class EnvironmentArt : ScriptableObject
    {
        public List<GameObject> blocks = new List<GameObject>();
        // The ground: a groundW x groundD grid of 16-bit little-endian heights, groundStep apart from (groundX0, groundZ0).
        // A value of 0 marks no ground; otherwise the height is (value - 1) / 1000 - 2 metres.
        public float groundX0, groundZ0;
        public int groundW, groundD;
        public byte[] ground;
        public float groundStep = 0.25f;

        /// <summary>Ground height at (x, z), blended from the cell's corners that have ground.</summary>
        public bool Ground(float x, float z, out float y)
        {
            y = 0f;
            // Needs at least a 2x2 grid and two bytes per cell.
            if (ground == null || groundW < 2 || groundD < 2 || ground.Length < groundW * groundD * 2) return false;
            var gridX = (x - groundX0) / groundStep;
            var gridZ = (z - groundZ0) / groundStep;
            var cellX = Mathf.FloorToInt(gridX);
            var cellZ = Mathf.FloorToInt(gridZ);
            // Cells on the last row or column have no far corners, so points there count as
            // outside.
            if (cellX < 0 || cellZ < 0 || cellX >= groundW - 1 || cellZ >= groundD - 1) return false;
            var fracX = gridX - cellX;
            var fracZ = gridZ - cellZ;
            float heightSum = 0f, weightSum = 0f;
            for (var corner = 0; corner < 4; corner++)
            {
                var dx = corner & 1;
                var dz = corner >> 1;
                var index = ((cellZ + dz) * groundW + cellX + dx) * 2;
                // Bytes 0xD1, 0x07 give 2001, that is (2001 - 1) / 1000 - 2 = 0 m; raw 1 is -2 m.
                var raw = ground[index] | ground[index + 1] << 8;
                if (raw == 0) continue;
                // The small bias keeps a corner with ground in the blend even at zero weight, so a
                // point on a groundless corner still takes its neighbours' height.
                var weight = (dx == 1 ? fracX : 1f - fracX) * (dz == 1 ? fracZ : 1f - fracZ) + 0.0001f;
                heightSum += ((raw - 1) / 1000f - 2f) * weight;
                weightSum += weight;
            }
            // Reached only when all four corners have no ground.
            if (weightSum <= 0f) return false;
            y = heightSum / weightSum;
            return true;
        }
    }

    public sealed class EnvTag : MonoBehaviour { public string kind; }
}
