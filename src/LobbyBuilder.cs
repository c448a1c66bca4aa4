using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Builds the lobby in its own space: the garages side by side along x with their doors to
    /// +z, and the READY platform beside the row with one parking spot per garage.
    /// </summary>
    public class LobbyBuilder : MonoBehaviour
    {
        /// <summary>The players' paints; a garage's index picks its color until a player picks one.</summary>
        public static readonly Color[] PlayerColors =
        {
            new Color(0.90f, 0.20f, 0.20f), new Color(0.20f, 0.45f, 0.95f), new Color(0.25f, 0.80f, 0.30f),
            new Color(0.95f, 0.80f, 0.15f), new Color(0.95f, 0.50f, 0.10f), new Color(0.60f, 0.30f, 0.85f),
            new Color(0.15f, 0.80f, 0.85f), new Color(0.95f, 0.45f, 0.70f)
        };

        /// <summary>Garages, and so seats in a room; at most 8.</summary>
        public int Slots = 8;
        public Garage[] Garages { get; private set; }

        // Each spot on the platform is 6 m wide and 9 m deep, in two rows.
        const float SpotWidth = 6f, SpotDepth = 9f, ReadyGap = 8f;
        Vector3 readyCenter;
        Vector2 readyHalf;

        static readonly Color WallColor = new Color(0.62f, 0.63f, 0.66f);
        static readonly Color FloorColor = new Color(0.35f, 0.36f, 0.38f);
        static readonly Color ReadyColor = new Color(0.30f, 0.75f, 0.40f);

        public void Build()
        {
            Garages = new Garage[Slots];
            float first = -(Slots - 1) * 0.5f * Garage.Width;
            for (int i = 0; i < Slots; i++)
                Garages[i] = BuildGarage(i, new Vector3(first + i * Garage.Width, 0f, 0f));

            int columns = (Slots + 1) / 2;
            readyHalf = new Vector2(columns * SpotWidth, 2 * SpotDepth) * 0.5f;
            readyCenter = new Vector3(Slots * Garage.Width * 0.5f + ReadyGap + readyHalf.x, 0f, 0f);
            Piece("READY platform", transform, readyCenter + new Vector3(0f, -0.02f, 0f),
                  new Vector3(readyHalf.x * 2f, 0.04f, readyHalf.y * 2f), ReadyColor);
            Text("READY", transform, readyCenter + new Vector3(0f, 0.05f, readyHalf.y + 1.5f), Quaternion.Euler(90f, 180f, 0f), 4f, Color.white).text = "READY";
        }

        /// <summary>Where slot i parks on the READY platform, in world space.</summary>
        public Vector3 ReadySpot(int i)
        {
            int columns = (Slots + 1) / 2;
            int column = i % columns, row = i / columns;
            // Row 0 is the front row, nearest the approach from +z.
            var local = readyCenter + new Vector3((column - (columns - 1) * 0.5f) * SpotWidth, 0f, (0.5f - row) * SpotDepth);
            return transform.TransformPoint(local);
        }

        /// <summary>Whether a seat is over the READY platform.</summary>
        public bool InReadyArea(Vector3 seatWorld)
        {
            Vector3 h = FromReadyCenter(seatWorld);
            return Mathf.Abs(h.x) <= readyHalf.x && Mathf.Abs(h.z) <= readyHalf.y && h.y > -1f && h.y < 4f;
        }

        /// <summary>A seat's offset from the platform's middle, in the lobby's metres.</summary>
        public Vector3 FromReadyCenter(Vector3 seatWorld)
        {
            return transform.InverseTransformPoint(seatWorld) - readyCenter;
        }

        Garage BuildGarage(int index, Vector3 position)
        {
            var root = new GameObject("Garage " + (index + 1));
            root.transform.SetParent(transform, false);
            root.transform.localPosition = position;
            var garage = root.AddComponent<Garage>();
            garage.Index = index;
            Transform t = root.transform;

            const float w = Garage.Width, d = Garage.Depth, h = Garage.Height, wall = Garage.Wall;
            const float doorW = Garage.DoorWidth, doorH = Garage.DoorHeight;
            float side = (w - doorW) * 0.5f;
            Piece("Floor", t, new Vector3(0f, -0.05f, 0f), new Vector3(w, 0.1f, d), FloorColor);
            Piece("Back wall", t, new Vector3(0f, h * 0.5f, (wall - d) * 0.5f), new Vector3(w, h, wall), WallColor);
            Piece("Left wall", t, new Vector3((wall - w) * 0.5f, h * 0.5f, 0f), new Vector3(wall, h, d), WallColor);
            Piece("Right wall", t, new Vector3((w - wall) * 0.5f, h * 0.5f, 0f), new Vector3(wall, h, d), WallColor);
            Piece("Roof", t, new Vector3(0f, h - wall * 0.5f, 0f), new Vector3(w, wall, d), WallColor);
            float front = (d - wall) * 0.5f;
            Piece("Lintel", t, new Vector3(0f, (h + doorH) * 0.5f, front), new Vector3(w, h - doorH, wall), WallColor);
            Piece("Door post", t, new Vector3(-(doorW + side) * 0.5f, doorH * 0.5f, front), new Vector3(side, doorH, wall), WallColor);
            Piece("Door post", t, new Vector3((doorW + side) * 0.5f, doorH * 0.5f, front), new Vector3(side, doorH, wall), WallColor);

            // The door hangs from a hinge at the top of the opening, so turning the hinge swings it
            // up and out.
            var hinge = new GameObject("Door").transform;
            hinge.SetParent(t, false);
            hinge.localPosition = new Vector3(0f, doorH, front);
            garage.Door = hinge;
            garage.DoorPanel = Piece("Door panel", hinge, new Vector3(0f, -doorH * 0.5f, 0f), new Vector3(doorW, doorH, 0.15f), WallColor);

            // Stripe and label face out over the door.
            garage.Stripe = Piece("Stripe", t, new Vector3(0f, doorH + 0.4f, d * 0.5f + 0.03f), new Vector3(w, 0.4f, 0.05f), PlayerColors[index % PlayerColors.Length]);
            garage.Label = Text("Label", t, new Vector3(0f, doorH + 1.1f, d * 0.5f + 0.06f), Quaternion.Euler(0f, 180f, 0f), 1f, Color.white);
            return garage;
        }

        static MeshRenderer Piece(string name, Transform parent, Vector3 position, Vector3 size, Color color)
        {
            var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.transform.localScale = size;
            var renderer = piece.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Surfaces.For(color);
            return renderer;
        }

        static TextMesh Text(string name, Transform parent, Vector3 position, Quaternion rotation, float size, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            var text = go.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.characterSize = 0.25f * size;
            text.color = color;
            return text;
        }
    }
}
