using System;

namespace Rallefen.Core;

/// <summary>
/// The guide's voice, as pure math: when each letter of a line is revealed,
/// how many are showing, and whether the mouth is moving. Commas and similar
/// marks add a short pause; a sentence end followed by a word gap adds a
/// longer one.
/// </summary>
public static class GuideSpeech
{
    /// <summary>Extra pause after a comma, semicolon or colon, in seconds.</summary>
    const float CommaBeat = 0.16f;

    /// <summary>Extra pause, in seconds, after a run of sentence marks (and any
    /// closing marks) followed by a space or the end of the line.</summary>
    const float EllipsisBeat = 0.38f;

    /// <summary>
    /// The time each character becomes visible: index 0 at zero, each next one
    /// a letter period later plus any punctuation pause.
    /// </summary>
    public static float[] RevealTimes(string text, float lettersPerSecond)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<float>();
        if (lettersPerSecond <= 0 || float.IsNaN(lettersPerSecond) || float.IsInfinity(lettersPerSecond))
            throw new ArgumentOutOfRangeException(nameof(lettersPerSecond));

        var times = new float[text.Length];
        var letter = 1 / lettersPerSecond;
        var elapsed = 0f;
        // Index of the character after which the long pause is added; -1 means none is pending.
        var boundaryBeat = -1;
        for (var i = 0; i < text.Length; i++)
        {
            times[i] = elapsed;
            // The last character gets no pause, since nothing follows it.
            if (i == text.Length - 1) break;
            // At the first mark of a run, find where the run and its closing
            // marks end; the pause goes there if a word gap follows.
            if (SentenceMark(text[i]) && (i == 0 || !SentenceMark(text[i - 1])))
            {
                var end = i + 1;
                while (end < text.Length && SentenceMark(text[end])) end++;
                while (end < text.Length && ClosingMark(text[end])) end++;
                // In "¡Ya!) Vale", the run "!" plus ")" ends at the space, so the pause falls
                // after ")". An ellipsis "..." triggers once, at its first dot.
                if (end == text.Length || char.IsWhiteSpace(text[end])) boundaryBeat = end - 1;
            }
            // At 10 letters per second, "Sí, ya" reveals S at 0, í at 0.1, the comma at 0.2 and
            // the space at 0.46.
            elapsed += letter;
            if (text[i] == ',' || text[i] == ';' || text[i] == ':') elapsed += CommaBeat;
            if (i == boundaryBeat) elapsed += EllipsisBeat;
        }
        return times;
    }

    static bool SentenceMark(char c) => c == '.' || c == '!' || c == '?' || c == '…';
    static bool ClosingMark(char c) => c == ')' || c == '"' || c == '»' || c == '”';

    /// <summary>
    /// How many characters are showing at the elapsed time; a binary search
    /// over the reveal times.
    /// </summary>
    public static int Shown(float[] times, float elapsed)
    {
        var lo = 0;
        // Null times count as no characters shown.
        var hi = times?.Length ?? 0;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            // Counts the times at or before elapsed, so a character due exactly now is already
            // shown.
            if (times[mid] <= elapsed) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>When the last character is revealed; zero for no text.</summary>
    public static float Duration(float[] times) =>
        times is { Length: > 0 } ? times[times.Length - 1] : 0;

    /// <summary>
    /// True while the line is still being revealed and the latest letter
    /// appeared less than <see cref="runThreshold"/> seconds ago.
    /// </summary>
    public static bool MouthOpen(float[] times, float elapsed)
    {
        var shown = Shown(times, elapsed);
        // Once every character is shown the mouth closes, even if the last letter was just
        // revealed.
        return shown > 0 && shown < times.Length && elapsed - times[shown - 1] < runThreshold;
    }

    const float runThreshold = 0.1f;
}
