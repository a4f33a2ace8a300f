namespace Rallefen.Core;

/// <summary>
/// The hour of day mapped onto the sky: which mood keys the moment sits
/// between, and where the sun points. Hours wrap to [0, 24); a non-finite
/// hour counts as midnight.
/// </summary>
public static class DayCycleMath
{
    /// <summary>Mood keyframe hours, night to night over a full day.</summary>
    private static readonly float[] Hours =
        { 0f, 5f, 6.5f, 8f, 16.5f, 18.5f, 20f, 21.5f, 24f };

    /// <summary>Keyframe hours of the sun's path, with its own dawn and dusk hours.</summary>
    private static readonly float[] ArcHours =
        { 0f, 5f, 6f, 6.5f, 12f, 18.5f, 19f, 20.5f, 24f };

    /// <summary>The sun's elevation at each <see cref="ArcHours"/> key, in degrees.</summary>
    private static readonly float[] Elevations =
        { 40f, 40f, 5f, 10f, 55f, 28f, 5f, 40f, 40f };

    /// <summary>The sun's yaw at each <see cref="ArcHours"/> key, in degrees.</summary>
    private static readonly float[] Yaws =
        { 40f, 40f, -70f, -65f, -10f, 35f, 60f, 40f, 40f };

    /// <summary>Which key interval contains a moment, and how far along it the
    /// moment is, eased by a smoothstep curve.</summary>
    public readonly struct Interval
    {
        /// <summary>
        /// From and To index the key arrays. Blend runs from 0 to 1 after easing.
        /// </summary>
        public readonly int From;
        public readonly int To;
        public readonly float Blend;

        public Interval(int from, int to, float blend)
        {
            From = from;
            To = to;
            Blend = blend;
        }
    }

    public static float Wrap(float hour)
    {
        // Without this, % on NaN or infinity yields NaN.
        if (float.IsNaN(hour) || float.IsInfinity(hour)) return 0;
        var m = hour % 24f;
        // C# % keeps the sign of the dividend, so -1 % 24 is -1, which becomes 23.
        return m < 0 ? m + 24f : m;
    }

    /// <summary>Which mood keys the sky sits between at this hour.</summary>
    public static Interval Mood(float hour) => Locate(Hours, Wrap(hour));

    /// <summary>The sun's elevation and yaw, in degrees, blended between the
    /// keys of its path at this hour.</summary>
    public static void Direction(float hour, out float elevation, out float yaw)
    {
        var i = Locate(ArcHours, Wrap(hour));
        // The first and last keys hold equal values, so the sun does not jump across midnight.
        elevation = Elevations[i.From] + (Elevations[i.To] - Elevations[i.From]) * i.Blend;
        yaw = Yaws[i.From] + (Yaws[i.To] - Yaws[i.From]) * i.Blend;
    }

    /// <summary>
    /// Finds the first key at or past the hour and blends from the key before
    /// it with a smoothstep; past the last key it pins to the final interval.
    /// Keys must be ascending.
    /// </summary>
    static Interval Locate(float[] keys, float hour)
    {
        for (var i = 1; i < keys.Length; i++)
            if (hour <= keys[i])
            {
                // A repeated key would divide by zero. For example, hour 7.25 between 6.5 and 8
                // gives t = 0.5, and the smoothstep keeps 0.5.
                var blend = (hour - keys[i - 1]) / (keys[i] - keys[i - 1]);
                return new Interval(i - 1, i, blend * blend * (3f - 2f * blend));
            }
        // Wrap keeps hours below 24, so only an hour past a shorter key list reaches this line.
        return new Interval(keys.Length - 2, keys.Length - 1, 1f);
    }
}
