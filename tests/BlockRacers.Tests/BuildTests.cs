/*
 * Exercises the garage builder and the design rules behind it from the outside. xUnit builds a new
 * instance for each test, so each constructor starts the host and makes its own builder, with a
 * desktop camera 4 m up and 5 m back looking at the origin. The tests then drive the builder
 * through aimed rays, simulated touches or direct calls, and check the design, the status text and
 * the issues it reports. Every input helper steps one 1/60 s frame afterwards, so anything waiting
 * for an update is in place before the next assertion. Some tests work on VehicleDesign,
 * GridOrientation or LobbyBot designs directly, without the builder.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>The garage builder on its own pad, seen by a camera above and behind it.</summary>
    public class BuildTests : Scene
    {
        readonly BlockBuilder builder;
        readonly Camera view;

        public BuildTests()
        {
            Host.Start();
            builder = new GameObject("Builder").AddComponent<BlockBuilder>();
            view = new GameObject("Camera").AddComponent<Camera>();
            view.transform.position = new Vector3(0f, 4f, -5f);
            // LookRotation of the negated position aims the camera at the world origin, tilted
            // down by atan(4/5), about 39 degrees.
            view.transform.rotation = Quaternion.LookRotation(-view.transform.position, Vector3.up);
            // The drag test finds its screen points with this same camera, so the builder has to
            // map pointers through it for the drop to land where the test expects.
            builder.DesktopCamera = view;
            // One frame lets the builder run its first update before any test acts on it.
            Frame();
        }

        /// <summary>
        /// A fixed 1/60 s step gives every test frames of the same length.
        /// </summary>
        static void Frame() => Host.Step(1f / 60f);

        /// <summary>Aims straight down at a spot of the build, from above, and places the brush.</summary>
        int PlaceFromAbove(float x, float z)
        {
            // The ray points straight down, so the first thing it meets at (x, z) is the top face
            // of whatever stands there, or the pad.
            return PlaceAlong(new Ray(new Vector3(x, 5f, z), Vector3.down));
        }

        int PlaceAlong(Ray ray)
        {
            builder.AimOverride = ray;
            // Aim has to run after the override is set, so the hover spot comes from this ray; the
            // index Place returns is the new block's position in Design.blocks, which the tests
            // compare with 0, 1, 2 in order.
            builder.Aim();
            int index = builder.Place();
            Frame();
            return index;
        }

        void Finger(Vector2 at, bool down, bool pressed)
        {
            // down means the finger touches and pressed marks the frame it first lands; one call
            // is one frame, so a drag is a press, then a held move, then a release.
            builder.TouchPointer(at, down, pressed);
            Frame();
        }

        [Fact]
        public void ABlockDraggedFromThePaletteLandsOnThePad()
        {
            // The first tile, the box, sits under the panel's title; IMGUI counts y down, the pointer up.
            Rect panel = builder.MenuRect;
            // For example, with the panel at x = 10, y = 20 on a 600-pixel-high screen, the tile
            // is at (50, 520) in pointer space, since 600 - (20 + 60) = 520.
            Vector2 tile = new Vector2(panel.x + 40f, Screen.height - (panel.y + 60f));
            Vector3 padPoint = view.WorldToScreenPoint(new Vector3(0.6f, 0f, 0.3f));
            // The screen point's z is depth and is dropped, because the pointer is 2D.
            Vector2 pad = new Vector2(padPoint.x, padPoint.y);

            Finger(tile, true, true);
            Finger(pad, true, false);
            Finger(pad, false, false);

            Assert.Equal(1, builder.Design.Count);
            Assert.Equal(BlockType.Box, builder.Design.blocks[0].type);
            // Cell (2, 0, 1) is under the finger, and the box stands on the mat from there.
            Assert.Equal(new Vector3Int(2, 0, 1), builder.Design.blocks[0].min);
            Assert.Equal("Placed Box", builder.Status);

            // A second box dropped on the first and deleted: a Delete with nothing selected removes nothing.
            Finger(tile, true, true);
            Finger(pad, true, false);
            Finger(pad, false, false);
            Assert.Equal(2, builder.Design.Count);
            // The first Remove deletes the box just dropped, so a placement must leave the new
            // block selected; the second finds no selection.
            builder.Remove();
            builder.Remove();
            Assert.Equal(1, builder.Design.Count);
        }

        [Fact]
        public void BlocksGoOnTheFacesOfOthersAndNeverIntoThem()
        {
            Assert.Equal(0, PlaceFromAbove(0.1f, 0.1f));
            Assert.Equal(1, PlaceFromAbove(0.3f, 0.3f));
            Assert.Equal(2, PlaceAlong(new Ray(new Vector3(3f, 0.2f, 0.2f), new Vector3(-1f, 0f, 0f))));

            // The first box is 2 cells each way: the second stands on its top, the third on its right side.
            Assert.Equal(new Vector3Int(0, 0, 0), builder.Design.blocks[0].min);
            Assert.Equal(new Vector3Int(1, 2, 1), builder.Design.blocks[1].min);
            Assert.Equal(new Vector3Int(2, 0, 0), builder.Design.blocks[2].min);

            // Growing the third box upward would take it into the second.
            builder.Select(2);
            builder.Resize(1, 1);
            Assert.Equal("That spot is taken by the box", builder.Status);
            // The refused resize leaves the box at 2 cells each way, so a failed check changes
            // only the status.
            Assert.Equal(new Vector3Int(2, 2, 2), builder.Design.blocks[2].RotatedSize);
        }

        [Fact]
        public void CheckingASpotGivesTheReason()
        {
            VehicleDesign design = VehicleDesign.Starter();
            BlockData seat = design.blocks[design.SeatIndex()];

            // A design that already holds the seat finds the seat in that spot, while CheckReplace
            // leaves out the index being replaced.
            Assert.Equal("That spot is taken by the seat", design.CheckPlacement(seat));
            // A block is no obstacle to itself when it's replaced.
            Assert.Null(design.CheckReplace(design.SeatIndex(), seat));
            seat.min.y = -1;
            // Even with the seat's own spot left out, one cell under the mat is refused, so the
            // floor check does not depend on other blocks.
            Assert.Equal("Blocks can't go below the mat", design.CheckReplace(design.SeatIndex(), seat));

            var full = new VehicleDesign();
            // 300 boxes 2 cells wide, at x = 0, 2, 4 … 598, sit side by side without sharing a
            // cell.
            for (int i = 0; i < 300; i++) full.Add(BlockData.Create(BlockType.Box, new Vector3Int(i * 2, 0, 0), new Vector3Int(2, 1, 1), 0));
            // The probe at y = 4 overlaps none of them, so the only refusal left is the part
            // count.
            Assert.Equal("A car can have at most 300 parts", full.CheckPlacement(BlockData.Create(BlockType.Box, new Vector3Int(0, 4, 0), Vector3Int.one, 0)));
            // Replacing a block keeps the count at 300, so the limit does not apply.
            Assert.Null(full.CheckReplace(0, BlockData.Create(BlockType.Box, new Vector3Int(0, 4, 0), Vector3Int.one, 0)));
        }

        [Fact]
        public void AMirroredTwinFollowsTurnsAndRemoval()
        {
            // The starter's seat sits on x = 0, so that is the mirror line.
            builder.UseDesign(VehicleDesign.Starter());
            builder.SetMirror(true);
            builder.SelectType(BlockType.Spoiler);
            // With the mirror on, one placement adds two blocks: the starter's 10, plus the
            // spoiler and its twin, make 12.
            int spoiler = PlaceFromAbove(1.1f, -2.4f);
            Assert.Equal(12, builder.Design.Count);
            Assert.Equal(new Vector3Int(2, 0, -10), builder.Design.blocks[spoiler].min);
            // The spoiler spans x 2 to 8 (6 wide, as the turned size below confirms); reflected
            // across x = 0 that is -8 to -2, so the twin's min x is -8.
            Assert.Equal(new Vector3Int(-8, 0, -10), builder.Design.blocks[spoiler + 1].min);

            builder.Select(spoiler);
            builder.Turn(1);
            BlockData turned = builder.Design.blocks[spoiler], twin = builder.Design.blocks[spoiler + 1];
            // Turned about its centre to run front to back; the twin is its reflection.
            Assert.Equal(new Vector3Int(4, 0, -12), turned.min);
            Assert.Equal(new Vector3Int(2, 1, 6), turned.RotatedSize);
            Assert.Equal(new Vector3Int(-6, 0, -12), twin.min);
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3Int own = GridOrientation.Axis(turned.orientation, axis), mirrored = GridOrientation.Axis(twin.orientation, axis);
                // A reflection negates every axis's x; the extra -1 on axis 0 flips the block's
                // own right axis back, so the twin's orientation stays a proper rotation rather
                // than a mirror image.
                Assert.Equal(new Vector3Int(-own.x, own.y, own.z) * (axis == 0 ? -1 : 1), mirrored);
            }

            builder.Select(spoiler + 1);
            builder.Remove();
            // Removing the twin also takes its partner: 12 less 2 leaves the starter's 10.
            Assert.Equal(10, builder.Design.Count);
        }

        [Fact]
        public void RemovingUndoesAndRedoes()
        {
            builder.UseDesign(VehicleDesign.Starter());
            // The whole-design JSON is the snapshot, so any field that Undo fails to restore shows
            // up in the comparison.
            string before = builder.Design.ToJson();

            builder.Select(builder.Design.SeatIndex());
            builder.Remove();
            Assert.Equal(9, builder.Design.Count);
            // SeatIndex gives -1 once no seat is left.
            Assert.Equal(-1, builder.Design.SeatIndex());

            builder.Undo();
            Assert.Equal(before, builder.Design.ToJson());
            // Undo must bring the validation back as well: with the seat restored, the car can
            // drive again.
            Assert.True(builder.CanDrive);

            builder.Redo();
            Assert.Equal(-1, builder.Design.SeatIndex());
            // After Redo the seat is gone again, and the missing seat leads the issues list.
            Assert.Equal("No seat for the driver", builder.Issues[0]);
        }

        [Fact]
        public void TheDesignComesBackFromItsTextAndAfterARestart()
        {
            VehicleDesign design = LobbyBot.DesignFor(2, new Color(0.9f, 0.2f, 0.1f));
            // A negative min, a wide size and orientation 2 make the round trip check more than
            // default values.
            design.blocks[0] = new BlockData { type = BlockType.Box, min = new Vector3Int(-3, 1, -6), size = new Vector3Int(12, 1, 6), orientation = 2, color = Color.white };
            string json = design.ToJson();

            // The layout is fixed: the type is written as its enum number (Box gives 0), and
            // vectors as objects of x, y and z.
            Assert.Contains("\"blocks\":[{\"type\":0,\"min\":{\"x\":-3,\"y\":1,\"z\":-6},\"size\":{\"x\":12,", json);
            Assert.Equal(json, VehicleDesign.FromJson(json).ToJson());
            Assert.Equal(json, design.Clone().ToJson());

            builder.UseDesign(design);
            builder.SaveCar();
            Play(3);
            // The GarageGame's builder after Play(3) must hold exactly the saved design, judged by
            // identical JSON.
            Assert.Equal(json, Host.Find<GarageGame>().Builder.Design.ToJson());
        }

        [Fact]
        public void TheStarterCarsCanDriveAndACarWithoutWheelsCannot()
        {
            builder.UseDesign(VehicleDesign.Starter());
            Assert.True(builder.CanDrive);
            Assert.Empty(builder.Issues);
            // The bots' cars: an electric motor, and off-road wheels moved out.
            for (int variant = 1; variant <= 2; variant++)
            {
                // Validate reports drivability through its out parameter; its return value holds
                // the issue messages, which the joining test searches.
                LobbyBot.DesignFor(variant, Color.white).Validate(out bool drivable);
                Assert.True(drivable);
            }

            VehicleDesign noWheels = VehicleDesign.Starter();
            // RemoveAll drops every road wheel; the only issue expected afterwards is the missing
            // wheels.
            noWheels.blocks.RemoveAll(b => b.type == BlockType.RoadWheel);
            builder.UseDesign(noWheels);
            Assert.False(builder.CanDrive);
            Assert.Equal("No wheels", builder.Issues.Single());
        }

        [Fact]
        public void BlocksJoinThroughFacesOnly()
        {
            var design = new VehicleDesign();
            // The seat fills cells x 0 to 3, y 0 to 2 and z 0 to 3, so a block at x = 4 sits just
            // past its right face.
            design.Add(BlockData.Create(BlockType.Seat, Vector3Int.zero, new Vector3Int(4, 3, 4), 0));
            design.Add(BlockData.Create(BlockType.Box, new Vector3Int(4, 0, 0), Vector3Int.one, 0));
            // Meets the seat along an edge only, then a face of the box on the seat's side.
            design.Add(BlockData.Create(BlockType.Box, new Vector3Int(4, 3, 0), Vector3Int.one, 0));
            // This box touches only box 1, so it can join the seat only through that box.
            design.Add(BlockData.Create(BlockType.Box, new Vector3Int(5, 0, 0), Vector3Int.one, 0));

            Assert.Equal(new[] { 0, 1, 3 }, design.ConnectedToRoot().OrderBy(i => i));
            Assert.Contains("1 block isn't joined to the seat", design.Validate(out _));
            // With the seat left out, nothing counts as connected: joining is counted from the
            // seat.
            Assert.Empty(new VehicleDesign { blocks = design.blocks.GetRange(1, 3) }.ConnectedToRoot());
        }

        [Fact]
        public void PowerCoresPayForEnginesUpToTheRoomsLimit()
        {
            VehicleDesign design = VehicleDesign.Starter();
            int engine = design.blocks.FindIndex(b => b.type == BlockType.SmallEngine);
            // The V8 keeps the small engine's min but takes its own default size.
            design.blocks[engine] = BlockData.Create(BlockType.V8Engine, design.blocks[engine].min, BlockCatalog.DefaultSize(BlockType.V8Engine), 0);
            builder.UseDesign(design);
            Assert.Equal("The engines need 3 engine points and the car has 2: add a power core", builder.Issues.Single());

            design.Add(BlockData.Create(BlockType.PowerCore, new Vector3Int(2, 2, 2), Vector3Int.one, 0));
            design.Add(BlockData.Create(BlockType.PowerCore, new Vector3Int(-3, 2, 2), Vector3Int.one, 0));
            design.EnginePoints(out int used, out int limit);
            // Two power cores raise the limit from 2 to 4, one point each, so the V8's 3 points
            // fit.
            Assert.Equal((3, 4), (used, limit));
            // The design was changed in place rather than through the builder, so Revalidate makes
            // the builder check it again.
            builder.Revalidate();
            Assert.True(builder.CanDrive);

            try
            {
                BlockCatalog.MaxPowerCores = 1;
                builder.Revalidate();
                Assert.Equal("2 power cores, and the room allows 1", builder.Issues.Single());
            }
            finally
            {
                // MaxPowerCores is static and shared by every test, so the finally sets it back to
                // 4 even when the assertion fails.
                BlockCatalog.MaxPowerCores = 4;
            }
        }

        [Fact]
        public void OrientationsAgreeWithTurnsMirrorsAndSizes()
        {
            // The block's own right, up and forward, indexed like the second argument of
            // GridOrientation.Axis.
            Vector3[] local = { Vector3.right, Vector3.up, Vector3.forward };
            // 24 is the number of ways a cube can be turned onto the grid.
            for (int o = 0; o < 24; o++)
            {
                var block = BlockData.Create(BlockType.Box, Vector3Int.zero, new Vector3Int(1, 2, 3), o);
                for (int r = 0; r < 3; r++)
                {
                    Vector3Int axis = GridOrientation.Axis(o, r);
                    // Axis(o, r) must be where the block's rotation sends its local axis r.
                    Assert.True(((block.Rotation * local[r]) - axis).magnitude < 1e-4f);
                    Vector3Int extent = Vector3Int.FloorToInt(Vector3.Scale(axis, axis));
                    // Squaring the components turns a signed axis such as (0, 0, -1) into the mask
                    // (0, 0, 1), so the dot product picks the rotated size along that world axis;
                    // for size (1, 2, 3), the 2 along local y must appear wherever axis 1 points.
                    Assert.Equal(block.size[r], Vector3.Dot(extent, block.RotatedSize));
                }
                // Mirroring twice about x gives back the same orientation.
                Assert.Equal(o, GridOrientation.MirrorX(GridOrientation.MirrorX(o, 0), 0));
                for (int w = 0; w < 3; w++)
                {
                    int turned = GridOrientation.Turn(o, w, false);
                    // The true flag turns the other way, undoing a turn about the same axis w.
                    Assert.Equal(o, GridOrientation.Turn(turned, w, true));
                    // A turn about a design axis acts on the design side, as Unity's quaternions do.
                    Quaternion expected = Quaternion.Euler(w == 0 ? 90f : 0f, w == 1 ? 90f : 0f, w == 2 ? 90f : 0f) * block.Rotation;
                    // Forward and up are enough to compare, because right follows from them in a
                    // proper rotation.
                    Assert.True(((Vector3)GridOrientation.Axis(turned, 2) - expected * Vector3.forward).magnitude < 1e-4f);
                    Assert.True(((Vector3)GridOrientation.Axis(turned, 1) - expected * Vector3.up).magnitude < 1e-4f);
                }
            }
        }

        [Fact]
        public void ThePreviewShowsPaintAndTheOwnersPlate()
        {
            // The stored name has a leading space and a trailing bar, and the plate must read Ada.
            PlayerPrefs.SetString("BlockRacers.PlayerName", " Ada|");
            var design = VehicleDesign.Starter();
            design.Add(BlockData.Create(BlockType.LicensePlate, new Vector3Int(-1, 1, -7), new Vector3Int(2, 1, 1), 0));
            var red = new Color(1f, 0f, 0f);
            // Paint is set before UseDesign, so the preview built from the design already uses it.
            builder.Paint = red;
            builder.UseDesign(design);
            Frame();

            BlockTag[] tags = builder.GetComponentsInChildren<BlockTag>();
            // One BlockTag per block, each finding its block through Index.
            Assert.Equal(design.Count, tags.Length);
            foreach (BlockTag tag in tags)
            {
                BlockData block = design.blocks[tag.Index];
                Assert.Equal(block.Center, tag.transform.localPosition);
                Assert.Single(tag.GetComponentsInChildren<Collider>());
                bool body = block.type == BlockType.Box || block.type == BlockType.Wedge;
                Color shown = tag.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor");
                // Only Box and Wedge blocks show the builder's paint; every other block keeps its
                // own colour.
                Assert.Equal(body ? red : block.color, shown);
            }
            Assert.Equal("Ada", builder.GetComponentInChildren<TextMesh>().text);
        }
    }
}
