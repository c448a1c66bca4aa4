using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Lists rooms, makes new ones and finds them by code.</summary>
    public class MasterServer : MonoBehaviour
    {
        public void Begin(int port)
        {
            throw new NotImplementedException();
        }
    }
}
