using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Logs a server's frame times every Interval seconds.</summary>
    public class ServerMonitor : MonoBehaviour
    {
        public string Label;
        public float Interval = 30f;
        public float SlowFrame = 0.5f;
        public Func<string> Extra;

        float elapsed;
        int frames, slow;

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            frames++;
            if (dt > SlowFrame) slow++;
            if (elapsed < Interval) return;
            string line = "[perf] " + Label + ": " + (frames / elapsed).ToString("0.0") + " fps, " + slow +
                          " frames over " + SlowFrame + " s";
            // Counted afresh before Extra runs, so a failing Extra costs only its own line.
            elapsed = 0f;
            frames = slow = 0;
            if (Extra != null) line += ", " + Extra();
            Debug.Log(line);
        }
    }
}
