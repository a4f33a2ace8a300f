/*
 * Small result and randomness types: OpResult reports an operation's outcome with an optional
 * message and new instance id, Check a pass or fail with a reason, and SystemRandom adapts
 * System.Random to IRandom.
 */
using System;

namespace Rallefen.Core
{
    /// <summary>an operation result. on success id points at any instance just created.</summary>
    public sealed class OpResult
    {
        public bool ok;
        public string message;
        public string id;
        public static OpResult Ok(string message = null, string id = null) { return new OpResult { ok = true, message = message, id = id }; }
        public static OpResult Fail(string message) { return new OpResult { ok = false, message = message }; }
    }

    public sealed class Check
    {
        /// <summary>
        /// Pass is one shared instance, so a change to its fields would show everywhere it is
        /// returned.
        /// </summary>
        public static readonly Check Pass = new Check { ok = true };
        public bool ok;
        public string reason;
        public static Check Fail(string reason) { return new Check { ok = false, reason = reason }; }
    }

    public sealed class SystemRandom : IRandom
    {
        private readonly Random random;
        public SystemRandom(int seed) { random = new Random(seed); }
        public SystemRandom() { random = new Random(); }
        public double NextDouble() { return random.NextDouble(); }
        public int Next(int maxExclusive) { return random.Next(maxExclusive); }
    }
}
