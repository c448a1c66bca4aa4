using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlockRacers.Tests
{
    /// <summary>Every test gets its own player prefs folder and a fresh, empty world.</summary>
    public abstract class Scene : IDisposable
    {
        readonly string prefs = Path.Combine(Path.GetTempPath(), "BlockRacers.Tests." + Guid.NewGuid().ToString("N"));

        protected Scene()
        {
            Host.Reset();
            PlayerPrefs.Folder = prefs;
        }

        /// <summary>Starts the game as the player does and runs frames of 1/60 s.</summary>
        protected static void Play(int frames)
        {
            Host.Start(typeof(GarageGame).Assembly);
            for (int i = 0; i < frames; i++) Host.Step(1f / 60f);
        }

        public void Dispose()
        {
            Host.Reset();
            if (Directory.Exists(prefs)) Directory.Delete(prefs, true);
        }
    }
}
