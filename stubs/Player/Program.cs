// Stand-in for the Unity player: runs the game's assembly in the stand-in engine's frame loop until it quits.
// Every command-line switch reaches the game unchanged through Environment.GetCommandLineArgs.
// Outside -batchmode, commands typed on stdin stand in for the keyboard, the mouse and the screen.
using UnityEngine;

namespace BlockRacers.Player
{
    public static class Program
    {
        public static void Main()
        {
            Host.Run(Application.isBatchMode ? null : Commands.Listen(), typeof(BlockRacers.GarageGame).Assembly);
        }
    }
}
