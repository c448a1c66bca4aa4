// Stand-in for the player's keyboard, mouse and screen: commands typed on stdin, one a line, applied between frames.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace BlockRacers.Player
{
    /// <summary>
    /// Lines are read on a thread of their own and applied one a frame: `wait SECONDS` lets frames
    /// run before the next, `quit` quits, the rest go to TypedInput. The run also quits once the
    /// input has ended and every line was applied.
    /// </summary>
    static class Commands
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static volatile bool ended;
        static float waitUntil;

        /// <summary>Starts reading stdin; returns what to run between frames.</summary>
        public static Action Listen()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
                ended = true;
            }) { IsBackground = true, Name = "Typed commands" };
            reader.Start();
            return BetweenFrames;
        }

        static void BetweenFrames()
        {
            if (Time.unscaledTime < waitUntil) return;
            // Read before the queue, so a line queued just before the end is never missed.
            bool done = ended;
            if (!lines.TryDequeue(out string line))
            {
                if (done) Application.Quit();
                return;
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "quit") Application.Quit();
            else if (words.Length > 0 && words[0] == "wait")
            {
                if (words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    waitUntil = Time.unscaledTime + seconds;
                else Console.WriteLine("wait SECONDS");
            }
            else
            {
                string shown = words.Length > 0 && words[0] == "xr" ? TypedXr.Do(line) : TypedInput.Do(line);
                if (shown != null) Console.WriteLine(shown);
            }
        }
    }
}
