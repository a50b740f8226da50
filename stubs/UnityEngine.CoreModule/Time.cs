// Stand-in for the Unity engine's game clock. The host advances it; due coroutines and delayed
// destroys run in time order, and what a player would see or hear is kept as lines with the time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly List<(float due, long order, Action run)> pending = new List<(float, long, Action)>();
        private static long scheduled;

        public static float time { get; private set; }

        /// <summary>What a player saw or heard, one line each, starting with the game time.</summary>
        public static readonly List<string> Seen = new List<string>();

        public static void Report(string what) =>
            Seen.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.000} s  {1}", time, what));

        internal static void Schedule(float delay, Action run) => pending.Add((time + delay, scheduled++, run));

        /// <summary>Moves the clock on, running everything that falls due on the way.</summary>
        public static void Advance(float seconds)
        {
            float end = time + seconds;
            while (pending.Any(p => p.due <= end))
            {
                var next = pending.Where(p => p.due <= end).OrderBy(p => p.due).ThenBy(p => p.order).First();
                pending.Remove(next);
                time = Math.Max(time, next.due);
                next.run();
            }

            time = end;
        }
    }
}
