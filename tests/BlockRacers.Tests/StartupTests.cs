using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    public class StartupTests : Scene
    {
        [Fact]
        public void StartBuildsTheSceneAndOpensTheMenu()
        {
            Play(3);

            var game = Host.Find<GarageGame>();
            Assert.NotNull(game);
            Assert.Equal(GarageGame.Phase.Menu, game.State);
            Assert.True(game.Builder && game.DesktopCamera && game.Course);
            Assert.Equal(8, game.Lobby.Garages.Length);
            for (int i = 0; i < game.Lobby.Slots; i++)
            {
                Assert.Equal(i, game.Lobby.Garages[i].Index);
                // A car parked on its spot has its seat a little above it.
                Assert.True(game.Lobby.InReadyArea(game.Lobby.ReadySpot(i) + Vector3.up * 0.8f));
            }
            // Not in front of the garages, nor high above the platform.
            Assert.False(game.Lobby.InReadyArea(game.Lobby.Garages[0].Outside));
            Assert.False(game.Lobby.InReadyArea(game.Lobby.ReadySpot(0) + Vector3.up * 10f));
        }
    }
}
