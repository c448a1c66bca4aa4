using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// One occupied garage: a person here, a person over the network, or a robot. Slots are
    /// compared by reference, so a copy would be another player.
    /// </summary>
    public class PlayerSlot
    {
        public int Index;
        public Garage Garage;
        public string Name = "Player";
        public bool IsLocal;
        public bool IsRemote;
        public bool IsBot;
        public LobbyBot Bot;
        public ulong ClientId;
        public Color Color = Color.white;
        /// <summary>A negative ColorIndex means no color picked yet.</summary>
        public int ColorIndex = -1;
        public VehicleDesign Design;
        public int DesignVersion;
        public bool Ready;
        /// <summary>On a client: the server says this slot's car is out in the lobby.</summary>
        public bool Testing;
        public bool WantsTesting;
        /// <summary>255 means no place on the grid.</summary>
        public int GridIndex = 255;
        public VehicleBody Car;
        public CarProxy Proxy;
        public CourseRun Run;
        public RaceResult Result;

        /// <summary>The short word the player list shows for a player who isn't ready.</summary>
        public string Status => Result.Finished || (Run != null && Run.Finished) ? "finished"
            : Run != null || Result.Racing ? "racing"
            : Car || Testing ? "driving"
            : "building";
    }
}
