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
    }
}
