/*
 * Checks how VehicleInput combines a touch source and a physical source. The pedal and steer
 * values add up and are clamped, and clearing one source removes only what that source added. A
 * touch reset is held until it is read once.
 */
using Xunit;

namespace BlockRacers.Tests
{
    public class VehicleInputTests : Scene
    {
        [Fact]
        public void TouchAndPhysicalSourcesAddThenClamp()
        {
            var input = new VehicleInput();
            input.Enable();

            input.SetTouch(0.75f, -3f, false, false);
            input.SetPhysical(0.75f, 0.5f, true);

            // 0.75 + 0.75 = 1.5, which is clamped to 1.
            Assert.Equal(1f, input.Pedal);
            // Touch steer is clamped to -1 before the physical 0.5 is added.
            Assert.Equal(-0.5f, input.Steer);
            Assert.True(input.Handbrake);

            input.ClearPhysical();
            // Only the touch pedal of 0.75 is left.
            Assert.Equal(0.75f, input.Pedal);
            Assert.False(input.Handbrake);
        }

        [Fact]
        public void TouchResetFiresOnce()
        {
            var input = new VehicleInput();
            input.Enable();

            // The reset is released before it is read, but it still reads true once.
            input.SetTouch(0f, 0f, false, true);
            input.SetTouch(0f, 0f, false, false);
            Assert.True(input.ResetPressed);
            Assert.False(input.ResetPressed);

            // Clearing the touch drops a reset that was never read.
            input.SetTouch(0f, 0f, false, true);
            input.ClearTouch();
            Assert.False(input.ResetPressed);
        }
    }
}
