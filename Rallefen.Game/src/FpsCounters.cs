/*
 * Start opens one profiler recorder per Wanted entry, Sample adds each valid recorder's latest
 * value to a running sum once per call, and Report divides by the call count and scales each
 * average into its unit. Sample is meant to run once per measured frame before Report; Dispose
 * releases the recorders.
 */
using System.Text;

namespace Rallefen.Game
{
    // Profiler recorders averaged over the sampled frames.
    public sealed class FpsCounters : System.IDisposable
    {
        /// <summary>
        /// perCount converts the raw average: nanoseconds to milliseconds with 1e-6 and bytes to
        /// kilobytes with 1/1024, so a 16,600,000 ns average reports as 16.6.
        /// </summary>
        static readonly (Unity.Profiling.ProfilerCategory category, string name, string key, double perCount)[] Wanted =
        {
            (Unity.Profiling.ProfilerCategory.Internal, "Main Thread", "cpu_main_ms", 1e-6),
            (Unity.Profiling.ProfilerCategory.Internal, "Render Thread", "cpu_render_ms", 1e-6),
            (Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count", "draws", 1),
            (Unity.Profiling.ProfilerCategory.Render, "SetPass Calls Count", "setpass", 1),
            (Unity.Profiling.ProfilerCategory.Render, "Batches Count", "batches", 1),
            (Unity.Profiling.ProfilerCategory.Render, "Triangles Count", "tris", 1),
            (Unity.Profiling.ProfilerCategory.Memory, "GC Allocated In Frame", "gc_kb", 1.0 / 1024),
        };

        /// <summary>
        /// Both arrays are indexed in step with Wanted.
        /// </summary>
        readonly Unity.Profiling.ProfilerRecorder[] recorders = new Unity.Profiling.ProfilerRecorder[Wanted.Length];
        readonly double[] sums = new double[Wanted.Length];
        /// <summary>
        /// Counts every Sample call and is the shared divisor for all counters.
        /// </summary>
        int samples;

        /// <summary>Starts the seven samplers.</summary>
        public static FpsCounters Start()
        {
            var counters = new FpsCounters();
            // A capacity of 1 keeps only the latest value for Sample to read.
            for (var i = 0; i < Wanted.Length; i++)
                counters.recorders[i] = Unity.Profiling.ProfilerRecorder.StartNew(
                    Wanted[i].category, Wanted[i].name, 1,
                    Unity.Profiling.ProfilerRecorderOptions.Default);
            return counters;
        }

        /// <summary>Accumulates the current sample of the valid recorders.</summary>
        public void Sample()
        {
            samples++;
            for (var i = 0; i < recorders.Length; i++)
                if (recorders[i].Valid) sums[i] += recorders[i].LastValue;
        }

        /// <summary>The averaged counters by key: a counter with no value is written as "n/d", never as zero.</summary>
        public string Report()
        {
            var keys = new StringBuilder();
            for (var i = 0; i < Wanted.Length; i++)
            {
                keys.Append(Wanted[i].key).Append('=');
                // An invalid recorder or zero samples prints n/d, which also avoids dividing by
                // zero.
                if (!recorders[i].Valid || samples == 0) keys.Append("n/d ");
                else keys.Append((sums[i] / samples * Wanted[i].perCount).ToString("0.#")).Append(' ');
            }
            // Each entry ends with a space, so the trailing one is trimmed.
            return keys.ToString().TrimEnd();
        }

        public void Dispose()
        {
            foreach (var recorder in recorders) recorder.Dispose();
        }
    }
}
