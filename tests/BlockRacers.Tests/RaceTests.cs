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

            // A car's wheels read the road's surface under them.
            int dirt = System.Array.IndexOf(data.Surfaces, SurfaceType.Dirt) + 10;
            VehicleBody car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            car.PlaceOn(course.WorldPoint(dirt) + Vector3.up * 0.3f, course.WorldTangent(dirt));
            Frames(30);
            Assert.All(car.Wheels, w => Assert.Equal(SurfaceType.Dirt, w.Surface));

            course.SetVisible(false);
            Assert.False(Physics.Raycast(course.WorldPoint(0) + Vector3.up, Vector3.down, out _, 2f, ~0, QueryTriggerInteraction.Ignore));
        }

        /// <summary>A short course built by the game's own builder.</summary>
        static CourseBuilder Course()
        {
            Play(3);
            CourseBuilder course = Host.Find<GarageGame>().Course;
            course.Build(CourseGenerator.Generate(3, 1, CourseModules.AllMask, new List<int> { 0, 1 }), 3);
            return course;
        }

        /// <summary>Moves the car sample by sample to the given one, forwards or backwards, updating its run.</summary>
        static void Drive(CourseBuilder course, CourseRun run, VehicleBody car, int to, int way = 1)
        {
            for (int at = run.Sample; at != to;)
            {
                at = course.Course.Wrap(at + way);
                Vector3 along = course.WorldTangent(at) * way;
                car.PlaceOn(course.WorldPoint(at), along);
                car.Body.linearVelocity = along * 10f;
                run.Update(0.05f);
            }
        }

        [Fact]
        public void ALapCountsOnlyThroughEveryGateInOrder()
        {
            CourseBuilder course = Course();
            int[] gates = course.Course.Checkpoints;
            VehicleBody car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            var run = new CourseRun(course, car, 0) { Laps = 1 };
            run.Begin();

            Drive(course, run, car, gates[1] + 2);
            Assert.Equal(2, run.NextGate);
            // Back over the first gate and the line, then forward over them again: neither is due.
            Drive(course, run, car, course.Course.Wrap(-6), -1);
            Assert.True(run.WrongWay);
            Drive(course, run, car, gates[2] + 2);
            Assert.False(run.WrongWay);
            Assert.Equal(3, run.NextGate);
            // A whole loop backwards, over every gate and the line, counts nothing.
            Drive(course, run, car, gates[2] + 3, -1);
            Assert.Equal(0, run.Lap);
            Assert.Equal(3, run.NextGate);

            Drive(course, run, car, 4);
            Assert.Equal(1, run.Lap);
            Assert.True(run.Finished);
            Assert.Equal(run.Time, run.LastLap);
            Assert.Equal(run.LastLap, run.BestLap);
        }

        [Fact]
        public void StandingsPutFinishersFirstThenTheFurthest()
        {
            CourseBuilder course = Course();
            var cars = new VehicleBody[3];
            var runs = new CourseRun[3];
            for (int i = 0; i < 3; i++)
            {
                cars[i] = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
                runs[i] = new CourseRun(course, cars[i], 2 * i) { Laps = 1 };
            }
            // On the grid, the front row leads.
            Assert.True(CourseRun.Compare(runs[0], runs[2]) < 0);

            foreach (CourseRun run in runs) run.Begin();
            Drive(course, runs[2], cars[2], 4);
            Drive(course, runs[2], cars[2], 2);
            Drive(course, runs[1], cars[1], 60);
            Drive(course, runs[0], cars[0], 30);

            Assert.True(runs[2].Finished);
            Assert.Equal(new[] { runs[2], runs[1], runs[0] }, runs.OrderBy(r => r, Comparer<CourseRun>.Create(CourseRun.Compare)));
            Assert.Equal("01:23.45", CourseRun.FormatTime(83.45f));
            Assert.Equal("--:--.--", CourseRun.FormatTime(runs[0].BestLap));
        }

        [Fact]
        public void AnOfflineRoundWithThreeBotsRunsFromLobbyToResultsAndBack()
        {
            new RoomSettings { Bots = 3, Laps = 1, ModuleCount = 2, BuildMinutes = 1, Modules = 0b11, DirtLevel = 0 }.Save();
            Play(3);
            var game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Frames(2);
            Assert.Equal(GarageGame.Phase.Lobby, game.State);

            var seen = new List<GarageGame.Phase>();
            for (int frame = 0; frame < 30 * 180 && !(seen.Contains(GarageGame.Phase.Results) && game.State == GarageGame.Phase.Lobby); frame++)
            {
                // F5 ends the build timer once the course is ready, so it is pressed until the race starts.
                if (seen.Count < 2 && frame % 15 == 0) TypedInput.Do("key f5");
                Host.Step(1f / 30f);
                if (seen.Count == 0 || seen[seen.Count - 1] != game.State) seen.Add(game.State);
                if (game.State == GarageGame.Phase.Results)
                    Assert.All(game.Slots.Where(s => s.Bot != null), s => Assert.True(s.Result.Finished));
            }

            Assert.Equal(new[] { GarageGame.Phase.Lobby, GarageGame.Phase.Race, GarageGame.Phase.Results, GarageGame.Phase.Lobby }, seen);
        }
    }
}
