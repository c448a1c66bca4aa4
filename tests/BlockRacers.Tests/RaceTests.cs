using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>The course from its plan to the built road, the run on it, and a whole offline round.</summary>
    public class RaceTests : Scene
    {
        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Step(1f / 60f);
        }

        [Fact]
        public void GenerationIsDeterministicAndTheLoopCloses()
        {
            var plan = new List<int> { 2, 6, 7, 4, 9 };
            CourseData a = CourseGenerator.Generate(42, 1, CourseModules.AllMask, plan);
            CourseData b = CourseGenerator.Generate(42, 1, CourseModules.AllMask, new List<int>(plan));

            Assert.Equal(plan, a.Modules);
            Assert.Equal(a.Points, b.Points);
            Assert.Equal(a.Surfaces, b.Surfaces);
            Assert.Equal(a.Checkpoints, b.Checkpoints);
            Assert.NotEqual(a.Points, CourseGenerator.Generate(43, 1, CourseModules.AllMask, plan).Points);
            // Every 2 m all the way round, the last sample to the first too, and no sharp kink.
            for (int i = 0; i < a.Points.Length; i++)
            {
                Assert.InRange((a.Points[a.Wrap(i + 1)] - a.Points[i]).magnitude, 1.8f, 2.2f);
                Assert.True(Vector3.Angle(a.Tangents[i], a.Tangents[a.Wrap(i + 1)]) < 10f);
            }
            Assert.Equal(0, a.Checkpoints[0]);
            // The tunnel module's mountain covers its road, and the bridge stands over a valley.
            Assert.Contains(true, a.Tunnel);
            Assert.Contains(Enumerable.Range(0, a.Points.Length), i => a.Floor[i] < a.Points[i].y - 10f);
        }

        [Fact]
        public void TheDirtLevelDecidesHowMuchRoadIsDirt()
        {
            var plan = new List<int> { 0, 1, 3, 4, 5 };
            int Dirt(int level) => CourseGenerator.Generate(4, level, CourseModules.AllMask, plan).Surfaces.Count(s => s == SurfaceType.Dirt);

            Assert.Equal(0, Dirt(0));
            Assert.True(Dirt(2) > Dirt(1) && Dirt(1) > 0);
            // The dirt stretch is dirt at any level.
            Assert.Contains(SurfaceType.Dirt, CourseGenerator.Generate(7, 0, CourseModules.AllMask, new List<int> { 0, 8 }).Surfaces);
        }

        [Fact]
        public void PlansDrawFromTheMaskWithOneOpenAreaAtMost()
        {
            var rng = new System.Random(1);
            // Bits 0 and 9: the straight and the open area.
            const int mask = 1 | 1 << 9;
            List<int> plan = CourseModules.MakePlan(rng, mask, 6, null).ToList();
            Assert.Equal(6, plan.Count);
            Assert.Equal(1, plan.Count(m => m == 9));
            Assert.All(plan, m => Assert.True(m == 0 || m == 9));

            // Nothing left to swap in: not the outgoing module, nor a second open area.
            Assert.Equal(-1, CourseModules.Draw(rng, mask, plan, true, 0));
            Assert.Equal(9, CourseModules.Draw(rng, mask, plan, false, 0));
            // A narrower mask keeps what still fits of the previous plan, in its order.
            List<int> kept = CourseModules.MakePlan(rng, 1 | 1 << 3, 4, new List<int> { 3, 5, 0 }).ToList();
            Assert.Equal(new[] { 3, 0 }, kept.Take(2));
            Assert.Equal(4, kept.Count);
        }

        [Fact]
        public void AVoteSwapsAModuleOfThePlan()
        {
            Play(3);
            var game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Frames(2);
            int before = game.ModulePlan[0];

            game.VoteReplace(0);

            Assert.NotEqual(before, game.ModulePlan[0]);
            Assert.Equal(game.Settings.ModuleCount, game.ModulePlan.Count);
        }

        [Fact]
        public void TheBuiltRoadTellsItsSurfaceAndFindsItsSamples()
        {
            Play(3);
            CourseBuilder course = Host.Find<GarageGame>().Course;
            CourseData data = CourseGenerator.Generate(5, 2, CourseModules.AllMask, new List<int> { 8, 7, 6 });
            course.Build(data, 5);

            for (int i = 0; i < data.Points.Length; i += 7)
            {
                Vector3 p = course.WorldPoint(i) + course.transform.TransformDirection(data.Right(i)) * 5f;
                // Nothing lies over the road but a tunnel's roof, which rays pass.
                Assert.True(Physics.Raycast(p + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, ~0, QueryTriggerInteraction.Ignore));
                Assert.Equal(p.y, hit.point.y, 2);
                Assert.Equal(data.Surfaces[i], hit.collider.GetComponent<SurfaceTag>().Type);
                Assert.Equal(i, course.Nearest(p, -1));
                Assert.Equal(i, course.Nearest(p, data.Wrap(i + 20), 30));
            }

            course.SetVisible(false);
            Assert.False(Physics.Raycast(course.WorldPoint(0) + Vector3.up, Vector3.down, out _, 2f, ~0, QueryTriggerInteraction.Ignore));
        }
    }
}
