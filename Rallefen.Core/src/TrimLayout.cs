using System;
using System.Collections.Generic;

namespace Rallefen.Core
{
    /// <summary>Interval bookkeeping for the perimeter trim, as pure one-axis math.</summary>
    public static class TrimLayout
    {
        /// <summary>Runs narrower than this are skipped outright.</summary>
        private const float MinRun = 0.3f;

        /// <summary>Half-open 1-D span.</summary>
        public readonly struct Interval
        {
            public readonly float Start, End;
            public float Length => End - Start;
            public Interval(float start, float end) { Start = start; End = end; }
        }

        /// <summary>Gaps within the full run left free by the obstacles, in order of start.</summary>
        public static List<Interval> FreeIntervals(float start, float end, IEnumerable<Interval> obstacles)
        {
            var blocked = new List<Interval>();
            foreach (var o in obstacles)
            {
                // Obstacles are clipped to the run. Those wholly outside it, or empty after
                // clipping, are dropped.
                float b = Math.Max(start, o.Start), e = Math.Min(end, o.End);
                if (e > b) blocked.Add(new Interval(b, e));
            }
            // Sorting by start lets one cursor sweep find the gaps.
            blocked.Sort((a, b) => a.Start.CompareTo(b.Start));
            var free = new List<Interval>();
            float cursor = start;
            foreach (var b in blocked)
            {
                if (b.Start > cursor) free.Add(new Interval(cursor, b.Start));
                // Max stops the cursor moving backwards when obstacles overlap or nest inside one
                // another.
                cursor = Math.Max(cursor, b.End);
            }
            if (end > cursor) free.Add(new Interval(cursor, end));
            return free;
        }

        /// <summary>Equal pieces about one unit long each, none for runs narrower than MinRun.</summary>
        public static List<Interval> Subdivide(Interval run)
        {
            var pieces = new List<Interval>();
            if (run.Length < MinRun) return pieces;
            // The piece count is the rounded length, so 2.6 gives 3 pieces of about 0.87. Runs
            // from 0.3 to 0.5 round to 0, and Max turns that into one piece.
            int n = Math.Max(1, (int)Math.Round(run.Length));
            for (int i = 0; i < n; i++)
                pieces.Add(new Interval(run.Start + run.Length * i / n,
                    i == n - 1 ? run.End : run.Start + run.Length * (i + 1) / n));
            return pieces;
        }
    }
}
