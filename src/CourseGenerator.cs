using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Makes the course for a seed, dirt level, section mask and module plan. The same inputs give
    /// the same course on every machine, and it touches no Unity objects, so it runs on a worker
    /// thread.
    /// </summary>
    public static class CourseGenerator
    {
        /// <summary>The dirt levels' names, indexed by RoomSettings.DirtLevel.</summary>
        public static readonly string[] DirtLevels = { "Low", "Medium", "High" };

        /// <summary>By dirt level, the chance that a module's road is dirt; the dirt stretch always is.</summary>
        static readonly float[] DirtShare = { 0f, 0.3f, 0.6f };

        /// <summary>
        /// Each module's road in CourseModules.All's order, as arcs of a length in metres and a turn
        /// in degrees, left positive. A module may be laid mirrored.
        /// </summary>
        static readonly float[][] Shapes =
        {
            new[] { 140f, 0f },                                        // Straight
            new[] { 200f, 110f },                                      // Long bend
            new[] { 30f, 0f, 65f, 180f, 30f, 0f },                     // Hairpin
            new[] { 20f, 0f, 18f, 35f, 36f, -70f, 18f, 35f, 20f, 0f }, // Chicane
            new[] { 60f, 60f, 120f, -120f, 60f, 60f },                 // S-bends
            new[] { 160f, 0f },                                        // Hill
            new[] { 150f, 0f },                                        // Bridge
            new[] { 180f, 0f },                                        // Mountain tunnel
            new[] { 70f, 30f, 70f, -30f },                             // Dirt stretch
            new[] { 140f, 45f }                                        // Open area
        };
        const int Hill = 5, Bridge = 6, Mountain = 7;

        class Arc
        {
            public double Length, Turn;
            /// <summary>The placed module's position in the course, -1 for the road between modules.</summary>
            public int Module;
            public Arc(double length, double turn, int module) { Length = length; Turn = turn; Module = module; }
        }

        public static CourseData Generate(int seed, int dirt, int mask, List<int> plan)
        {
            var rng = new System.Random(seed);
            mask = RoomSettings.CleanModules(mask);
            List<int> placed = plan.FindAll(m => m >= 0 && m < Shapes.Length && (mask & (1 << m)) != 0);
            for (int attempt = 1; ; attempt++)
            {
                Vector3[] points = Lay(rng, placed, out int[] owner, out float[] along);
                if (points != null) return Shape(rng, dirt, placed, points, owner, along);
                // Twelve misses in a row drop the last module; with none left the loop always fits.
                if (attempt % 12 == 0) placed.RemoveAt(placed.Count - 1);
            }
        }

        /// <summary>
        /// The modules joined into one flat loop that starts at the origin heading along +x: a
        /// straight after the line, a connector before each module and at least one after the
        /// last, and the grid's straight at the end. Null when it crosses itself or spreads too far.
        /// </summary>
        static Vector3[] Lay(System.Random rng, List<int> modules, out int[] owner, out float[] along)
        {
            owner = null;
            along = null;
            // Round a circle: the connector before each module turns the road so the module goes
            // the circle's way at its middle, so the modules stand round it like parts of a ring,
            // and the connectors after the last one finish the full turn. A module may be laid
            // mirrored; the connectors turn on a radius of 50 to 80 m. The circle's size is the
            // loop's length, guessed at first and then taken from the first laying.
            int connectors = modules.Count + Math.Max(1, 4 - modules.Count);
            var sides = new double[modules.Count];
            for (int k = 0; k < modules.Count; k++) sides[k] = rng.Next(2) == 0 ? 1 : -1;
            double radius = 50 + rng.NextDouble() * 30, total = 90 + connectors * 60;
            foreach (int m in modules)
                for (int j = 0; j < Shapes[m].Length; j += 2) total += Shapes[m][j];
            var arcs = new List<Arc>();
            var straights = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                arcs.Clear();
                straights.Clear();
                arcs.Add(new Arc(30, 0, -1));
                double facing = 0, done = 30;
                for (int k = 0; k < connectors; k++)
                {
                    float[] shape = k < modules.Count ? Shapes[modules[k]] : new float[0];
                    // Where the module ends up from its start, as the way and distance it goes.
                    double ex = 0, ez = 0, turned = 0;
                    for (int j = 0; j < shape.Length; j += 2)
                        Along(new Arc(shape[j], sides[k] * shape[j + 1] * Math.PI / 180, k), shape[j], ref ex, ref ez, ref turned);
                    double chord = Math.Sqrt(ex * ex + ez * ez), way = chord > 0 ? Math.Atan2(ez, ex) : 0;
                    // The connector's own length moves the module's middle along, so its turn is
                    // settled over a few rounds.
                    double turn = (2 * Math.PI - facing) / (connectors - k);
                    for (int round = 0; k < modules.Count && round < 8; round++)
                        turn = Math.IEEERemainder(2 * Math.PI * (done + 20 + Math.Max(20, Math.Abs(turn) * radius) + chord / 2) / total
                                                  - facing - way, 2 * Math.PI);
                    double bend = Math.Max(20, Math.Abs(turn) * radius);
                    straights.Add(arcs.Count);
                    arcs.Add(new Arc(10, 0, -1));
                    arcs.Add(new Arc(bend, turn, -1));
                    straights.Add(arcs.Count);
                    arcs.Add(new Arc(10, 0, -1));
                    for (int j = 0; j < shape.Length; j += 2) arcs.Add(new Arc(shape[j], sides[k] * shape[j + 1] * Math.PI / 180, k));
                    facing += turn + turned;
                    done += 20 + bend + chord;
                }
                arcs.Add(new Arc(60, 0, -1));
                total = done + 60;
            }

            // The end misses the start. Two of the connectors' straights, in directions either
            // side of the way back, are lengthened to make it up: the pair that needs the least,
            // under 600 m in all.
            double x = 0, z = 0, heading = 0;
            var headings = new double[arcs.Count];
            for (int a = 0; a < arcs.Count; a++)
            {
                headings[a] = heading;
                Along(arcs[a], arcs[a].Length, ref x, ref z, ref heading);
            }
            int bestP = -1, bestQ = -1;
            double best = 600, addP = 0, addQ = 0;
            foreach (int p in straights)
                foreach (int q in straights)
                {
                    double ux = Math.Cos(headings[p]), uz = Math.Sin(headings[p]);
                    double vx = Math.Cos(headings[q]), vz = Math.Sin(headings[q]);
                    double det = ux * vz - uz * vx;
                    if (p >= q || Math.Abs(det) < 0.2) continue;
                    double s = (-x * vz + z * vx) / det, t = (-ux * z + uz * x) / det;
                    if (s > -0.01 && t > -0.01 && s + t < best) { best = s + t; bestP = p; bestQ = q; addP = s; addQ = t; }
                }
            if (bestP < 0) return null;
            arcs[bestP].Length += addP;
            arcs[bestQ].Length += addQ;

            // Samples every 2 m or a little more or less, so a whole number of them goes round.
            double length = 0;
            foreach (Arc arc in arcs) length += arc.Length;
            int n = (int)Math.Round(length / 2);
            double step = length / n;
            var points = new Vector3[n];
            owner = new int[n];
            along = new float[n];
            var moduleStart = new double[modules.Count];
            var moduleLength = new double[modules.Count];
            double at = 0;
            foreach (Arc arc in arcs)
            {
                if (arc.Module >= 0 && moduleLength[arc.Module] == 0) moduleStart[arc.Module] = at;
                if (arc.Module >= 0) moduleLength[arc.Module] += arc.Length;
                at += arc.Length;
            }
            x = z = heading = at = 0;
            int i = 0;
            foreach (Arc arc in arcs)
            {
                for (; i < n && i * step < at + arc.Length; i++)
                {
                    double px = x, pz = z, ph = heading;
                    Along(arc, i * step - at, ref px, ref pz, ref ph);
                    points[i] = new Vector3((float)px, 0f, (float)pz);
                    owner[i] = arc.Module;
                    if (arc.Module >= 0) along[i] = (float)((i * step - moduleStart[arc.Module]) / moduleLength[arc.Module]);
                }
                Along(arc, arc.Length, ref x, ref z, ref heading);
                at += arc.Length;
            }
            // What is left of the miss is rounding; it is spread along the loop.
            for (i = 0; i < n; i++) points[i] -= new Vector3((float)x, 0f, (float)z) * (i / (float)n);

            if (modules.Count == 0) return points;
            // It stays off the lobby's lot and the module strip, and no part of the road comes
            // within 24 m of a part more than 80 m further along.
            var cells = new Dictionary<(int, int), List<int>>();
            for (i = 0; i < n; i++)
            {
                Vector3 p = points[i];
                if (p.x < -650f || p.x > 650f || p.z < -450f || p.z > 900f) return null;
                var cell = (Mathf.FloorToInt(p.x / 24f), Mathf.FloorToInt(p.z / 24f));
                for (int cx = -1; cx <= 1; cx++)
                    for (int cz = -1; cz <= 1; cz++)
                        if (cells.TryGetValue((cell.Item1 + cx, cell.Item2 + cz), out List<int> near))
                            foreach (int j in near)
                                if (Math.Min(i - j, n - i + j) > 40 && (points[j] - p).sqrMagnitude < 24f * 24f) return null;
                if (!cells.TryGetValue(cell, out List<int> list)) cells[cell] = list = new List<int>();
                list.Add(i);
            }
            return points;
        }

        /// <summary>Moves a point and its heading (radians from +x toward +z) the given distance along an arc.</summary>
        static void Along(Arc arc, double distance, ref double x, ref double z, ref double heading)
        {
            if (Math.Abs(arc.Turn) < 1e-9)
            {
                x += Math.Cos(heading) * distance;
                z += Math.Sin(heading) * distance;
                return;
            }
            double r = arc.Length / arc.Turn, to = heading + distance / r;
            x += r * (Math.Sin(to) - Math.Sin(heading));
            z -= r * (Math.Cos(to) - Math.Cos(heading));
            heading = to;
        }

        /// <summary>
        /// Heights, surfaces and the ground for the laid loop: the road follows the land's broad
        /// swell, the hill and the bridge add their own rise, a mountain stands over the tunnel.
        /// </summary>
        static CourseData Shape(System.Random rng, int dirt, List<int> modules, Vector3[] points, int[] owner, float[] along)
        {
            int n = points.Length;
            var c = new CourseData
            {
                Points = points,
                Modules = modules,
                Noise = new Vector2((float)rng.NextDouble() * 1000f, (float)rng.NextDouble() * 1000f),
                Tangents = new Vector3[n],
                Line = new float[n],
                Surfaces = new SurfaceType[n],
                Flags = new ModuleFlags[n],
                Tunnel = new bool[n],
                Floor = new float[n],
                ReachLeft = new float[n],
                ReachRight = new float[n]
            };
            var dirtRoad = new bool[modules.Count];
            float share = DirtShare[Mathf.Clamp(dirt, 0, DirtShare.Length - 1)];
            for (int k = 0; k < modules.Count; k++)
            {
                ModuleFlags flags = CourseModules.All[modules[k]].Flags;
                bool plain = (flags & (ModuleFlags.Bridge | ModuleFlags.Open)) == 0 && modules[k] != Mountain;
                dirtRoad[k] = (flags & ModuleFlags.Dirt) != 0 || plain && rng.NextDouble() < share;
            }

            // The land's height along the loop, averaged over 60 m either way, which closes on itself.
            var land = new float[n];
            for (int i = 0; i < n; i++) land[i] = c.TerrainAt(points[i].x, points[i].z);
            const int reach = 30;
            float sum = 0f;
            for (int j = -reach; j <= reach; j++) sum += land[c.Wrap(j)];
            for (int i = 0; i < n; i++)
            {
                int k = owner[i];
                int module = k >= 0 ? modules[k] : -1;
                float rise = module == Hill ? 10f * Mathf.Sin(Mathf.PI * along[i]) * Mathf.Sin(Mathf.PI * along[i])
                           : module == Bridge ? 2f * Mathf.Sin(Mathf.PI * along[i]) : 0f;
                points[i].y = sum / (2 * reach + 1) + rise;
                sum += land[c.Wrap(i + reach + 1)] - land[c.Wrap(i - reach)];
                c.Flags[i] = k < 0 ? ModuleFlags.None : CourseModules.All[module].Flags | (dirtRoad[k] ? ModuleFlags.Dirt : 0);
                c.Surfaces[i] = (c.Flags[i] & ModuleFlags.Dirt) != 0 ? SurfaceType.Dirt : SurfaceType.Concrete;
                // A 14 m deep valley under the middle of a bridge.
                c.Floor[i] = points[i].y - 0.05f - (module == Bridge ? 14f * Mathf.Sin(Mathf.PI * along[i]) : 0f);
            }
            // A mountain rising 45 m over the middle of each tunnel module and reaching 110 m out.
            for (int i = 1; i < n; i++)
                if (owner[i] >= 0 && modules[owner[i]] == Mountain && along[i - 1] < 0.5f && along[i] >= 0.5f)
                    c.Mountains.Add(new Vector4(points[i].x, points[i].z, points[i].y + 45f - land[i], 110f));

            float length = 0f;
            var bend = new float[n];
            for (int i = 0; i < n; i++)
            {
                c.Tangents[i] = (points[c.Wrap(i + 1)] - points[c.Wrap(i - 1)]).normalized;
                length += (points[c.Wrap(i + 1)] - points[i]).magnitude;
                c.Tunnel[i] = c.TerrainAt(points[i].x, points[i].z) > points[i].y + 8f;
            }
            c.Length = length;
            // Curvature per metre, left positive.
            for (int i = 0; i < n; i++)
            {
                Vector3 a = c.Tangents[c.Wrap(i - 1)], b = c.Tangents[c.Wrap(i + 1)];
                bend[i] = Mathf.Atan2(a.x * b.z - a.z * b.x, a.x * b.x + a.z * b.z) / (2f * length / n);
            }
            // The racing line cuts in towards the inside of a bend, from the curvature 16 m either
            // way; at most 2 m, as a car aiming ahead along it cuts in further still.
            for (int i = 0; i < n; i++)
            {
                float around = 0f;
                for (int j = -8; j <= 8; j++) around += bend[c.Wrap(i + j)] / 17f;
                c.Line[i] = Mathf.Clamp(-around * 200f, -2f, 2f);
            }
            int gates = Mathf.Clamp(Mathf.RoundToInt(length / 150f), 4, 16);
            c.Checkpoints = new int[gates];
            for (int g = 0; g < gates; g++) c.Checkpoints[g] = g * n / gates;

            // The ground reaches out to the halfway line with any other part of the road, and on
            // the inside of a bend not past its middle.
            var cells = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < n; i++)
            {
                var cell = (Mathf.FloorToInt(points[i].x / 60f), Mathf.FloorToInt(points[i].z / 60f));
                if (!cells.TryGetValue(cell, out List<int> list)) cells[cell] = list = new List<int>();
                list.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                float left = CourseData.GroundWidth, right = CourseData.GroundWidth;
                if (bend[i] > 0f) left = Mathf.Min(left, 0.8f / bend[i]);
                if (bend[i] < 0f) right = Mathf.Min(right, -0.8f / bend[i]);
                Vector3 side = c.Right(i);
                int cx = Mathf.FloorToInt(points[i].x / 60f), cz = Mathf.FloorToInt(points[i].z / 60f);
                for (int x = cx - 2; x <= cx + 2; x++)
                    for (int z = cz - 2; z <= cz + 2; z++)
                        if (cells.TryGetValue((x, z), out List<int> near))
                            foreach (int j in near)
                            {
                                if (Math.Min(Math.Abs(i - j), n - Math.Abs(i - j)) <= 8) continue;
                                Vector3 d = points[j] - points[i];
                                float across = d.x * side.x + d.z * side.z, apart = (d.x * d.x + d.z * d.z) / 2f;
                                if (across > 0f) right = Mathf.Min(right, apart / across);
                                if (across < 0f) left = Mathf.Min(left, -apart / across);
                            }
                c.ReachLeft[i] = Mathf.Max(left, CourseData.Half + 1f);
                c.ReachRight[i] = Mathf.Max(right, CourseData.Half + 1f);
            }
            // Each reach is cut to the least within 8 m either way, so the ground between two of
            // its sections, however far apart the builder takes them, can't cut across the road.
            float[] lefts = (float[])c.ReachLeft.Clone(), rights = (float[])c.ReachRight.Clone();
            for (int i = 0; i < n; i++)
                for (int j = -4; j <= 4; j++)
                {
                    c.ReachLeft[i] = Mathf.Min(c.ReachLeft[i], lefts[c.Wrap(i + j)]);
                    c.ReachRight[i] = Mathf.Min(c.ReachRight[i], rights[c.Wrap(i + j)]);
                }
            return c;
        }
    }
}
