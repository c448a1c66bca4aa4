/*
 * Turns mouse, touch, keyboard and VR controller input into edits of a VehicleDesign, a list of
 * grid blocks measured in cells. Each frame Update reads the keys, then reads the pointer and
 * advances a drag state machine: a press becomes a pending tap, a look, a move or copy of a placed
 * part, a palette drag, a corner-handle resize or an arrow slide. Edits are tried on the live
 * design or on a copy rebuilt from a JSON snapshot, checked with CheckPlacement or CheckReplace,
 * and committed with an undo snapshot and Changed. Changed rebuilds the preview colliders, whose
 * BlockTag indices Aim and PointerTarget read back through raycasts. With the mirror on, Mirrored
 * and TwinOf pair blocks across the seat's centre line. An IMGUI panel shows block tiles whose
 * thumbnails are rendered once at start.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    /// <summary>
    /// The build tool. Works like assembling plastic parts: pick a block from the panel, drag it
    /// onto the mat or the car to place it.
    ///
    /// - Drag off a piece in the car and drop it in a new spot to move it. Hold ctrl to take a copy.
    /// - Drag a handle on the corner of a resizable block to stretch it, or an arrow to slide it.
    /// - Q / E turn around the vertical axis; T / G turn end over end (shift turns the other way).
    ///   A turned block keeps its centre and never sinks below the mat.
    /// - With the mirror on, every piece has a twin auto-placed on the other side; remove or move
    ///   one and its twin follows. The mirror line runs through the seat's centre.
    /// </summary>
    public class BlockBuilder : MonoBehaviour
    {
        /// <summary>
        /// Size of one grid cell in build-local units. Block min and size are whole cells, and
        /// multiplying by Cell gives local positions, so a block with min.x = 4 starts at local x
        /// 1.0.
        /// </summary>
        private const float Cell = 0.25f;
        /// <summary>
        /// PushUndo drops the oldest snapshot once more than this many are held, so at most 200
        /// undo steps survive.
        /// </summary>
        private const int UndoLimit = 200;
        /// <summary>
        /// Layer given to every object in the thumbnail studio. Each thumbnail camera's culling
        /// mask is just this layer, so the studio never shows up in gameplay cameras that leave it
        /// out, and gameplay objects stay out of the thumbnails.
        /// </summary>
        private const int ThumbnailLayer = 31;
        /// <summary>
        /// How far the pointer must travel from the press before a pending press turns into a drag.
        /// For the mouse this is pixels; for VR it is degrees times VrPixelsPerDegree, so 6 units
        /// is a 1.5 degree turn of the controller.
        /// </summary>
        private const float DragThreshold = 6f;

        [Tooltip("Layer for the pad and preview blocks the pointer can hit.")]
        public int BuildLayer = 8;
        [Tooltip("Camera used to aim with the mouse when there's no headset.")]
        public Camera DesktopCamera;
        [Tooltip("Right controller transform, used to aim in VR.")]
        public Transform RightController;

        /// <summary>Scale of the build while it sits on the VR table.</summary>
        public const float VrScale = 0.25f;
        /// <summary>Height of the VR build table.</summary>
        public const float VrTableHeight = 0.9f;

        /// <summary>Level editor only: a ray to aim with instead of the mouse or controller.</summary>
        public Ray? AimOverride;

        /// <summary>
        /// The design being edited. Undo, redo, drag restores and committed attempts replace this
        /// reference wholesale, so code must re-read it rather than keep an old reference across
        /// edits.
        /// </summary>
        private VehicleDesign design;
        public VehicleDesign Design => design;

        // Brush
        private BlockData brush;
        /// <summary>
        /// These read the brush, the block that Place and the ghosts use. CurrentSize is the size
        /// after the brush's orientation is applied.
        /// </summary>
        public BlockType CurrentType => brush.type;
        public int Orientation => brush.orientation;
        public Vector3Int CurrentSize => brush.RotatedSize;
        /// <summary>
        /// Only SetMirror changes this. TwinOf, Place, EndBrushDrag and ShowBrushGhosts read it to
        /// decide whether a twin is paired or added.
        /// </summary>
        public bool Mirror { get; private set; }

        /// <summary>
        /// Root of the placed blocks' visuals and pick-up colliders. RebuildPreview destroys it and
        /// builds a new one on every change.
        /// </summary>
        private Transform preview;
        private Transform ghost, mirrorGhost, selectionBox;
        private Transform mirrorLine;
        /// <summary>
        /// Five resize handles, created lazily by UpdateSelectionVisuals. Indices 0 to 3 are the
        /// floor corners (bit 0 set means the max-x side, bit 1 set means the max-z side) and index
        /// 4 sits on top.
        /// </summary>
        private readonly List<Transform> handles = new List<Transform>();
        private Material ghostOk, ghostBad, looseMaterial, selectionMaterial, handleMaterial;
        /// <summary>
        /// Set whenever the brush changes type, orientation or size. ShowBrushGhosts rebuilds both
        /// ghost meshes before it next uses them.
        /// </summary>
        private bool ghostDirty = true;
        /// <summary>
        /// One render texture per block type, filled by RenderThumbnails. Until those frames run,
        /// tiles fall back to an empty box.
        /// </summary>
        private readonly Dictionary<BlockType, RenderTexture> thumbnails = new Dictionary<BlockType, RenderTexture>();

        // Where the brush would land this frame.
        private bool hasTarget;
        /// <summary>
        /// A copy of the brush with min moved to the aimed cell. Aim sets it, and it is meaningful
        /// only while hasTarget is true.
        /// </summary>
        private BlockData target;

        /// <summary>
        /// Message for the UI. Most edits and failed checks set it, including the placement problem
        /// text that CheckPlacement or CheckReplace return.
        /// </summary>
        public string Status { get; private set; } = "";
        public List<string> Issues { get; private set; } = new List<string>();
        public bool CanDrive { get; private set; }
        /// <summary>
        /// Index into design.blocks, or -1 for none. Removals shift indices, so code that changes
        /// the block list resets it to -1 or to the new index.
        /// </summary>
        public int Selected { get; private set; } = -1;
        public bool UsingXR { get; set; }
        /// <summary>While building in VR: on = the trigger selects and drags blocks; off = it places
        /// the brush.</summary>
        public bool VrSelectMode { get; set; }

        /// <summary>
        /// Whole-design JSON snapshots, with the most recent at the end. Undo moves the current
        /// design onto redo and restores the last undo entry; any new edit goes through PushUndo,
        /// which clears redo.
        /// </summary>
        private readonly List<string> undo = new List<string>();
        private readonly List<string> redo = new List<string>();

        // XR input
        private InputAction xrPlace, xrRemove, xrNextBlock, xrRotate;

        // Pointer, from the mouse, a touch finger or a VR controller's ray (see ReadVrPointer).
        private bool active = true;
        /// <summary>
        /// Mouse or finger position in screen pixels, or for VR the ray's angles scaled by
        /// VrPixelsPerDegree. Drags compare only differences of it; OverMenu and TileAt read it as
        /// screen space, and OverMenu is false in VR.
        /// </summary>
        private Vector2 pointerAt;
        /// <summary>
        /// pointerDown is held, pointerPressed went down this frame, and pointerSecondary (right
        /// mouse button or grip) was pressed this frame.
        /// </summary>
        private bool pointerDown, pointerPressed, pointerSecondary;
        /// <summary>
        /// Set by TouchPointer. While it is set, ReadPointer keeps the caller's values instead of
        /// reading the mouse, and AimRay casts from pointerAt.
        /// </summary>
        private bool fingerPointer;
        /// <summary>A degree of VR pointer turn counts as this many pointer units, so drag
        /// thresholds read the same as on screen.</summary>
        private const float VrPixelsPerDegree = 4f;
        /// <summary>
        /// True from a trigger press the VR menu consumed until the trigger is released, so that
        /// press neither starts nor continues a build drag.
        /// </summary>
        private bool vrIgnoreHold;

        // Dragging
        private enum DragKind { None, Pending, Brush, Move, Handle, Arrow, Look }
        /// <summary>
        /// Current drag state. Pending is a press that has not yet moved past the threshold, and
        /// Look is a finger drag that rotates the view elsewhere instead of editing.
        /// </summary>
        private DragKind drag = DragKind.None;
        private Vector2 pressPosition;
        /// <summary>
        /// Build-local point just inside the block under the press. BeginMoveDrag turns it into the
        /// grabbed cell.
        /// </summary>
        private Vector3 pressPoint;
        private int pressBlock = -1;
        /// <summary>
        /// Cell within the carried block, in rotated coordinates, that was grabbed. On axes
        /// parallel to the target face, Aim keeps this cell under the pointer so the part does not
        /// jump to centre.
        /// </summary>
        private Vector3Int? grab;
        /// <summary>
        /// Whether the moved part had a mirror twin when the drag began. Only then do the ghost and
        /// the drop recreate a twin.
        /// </summary>
        private bool moveHadTwin;
        /// <summary>
        /// Snapshot taken when a move, handle or arrow drag starts. Each drag update rebuilds its
        /// attempt from it, EndX pushes it as the undo entry, and CancelDrag or a failed drop
        /// restores it.
        /// </summary>
        private string dragStartJson;

        // Resize handles
        private int handle = -1;
        /// <summary>
        /// Twin of the block being resized, or -1. It is found once at drag start because indices
        /// stay fixed for the whole drag.
        /// </summary>
        private int handleTwin = -1;
        private BlockData handleStart;
        /// <summary>
        /// Rotated size last applied. Together with the current min it lets UpdateHandleDrag skip
        /// frames where nothing changed.
        /// </summary>
        private Vector3Int handleDragSize;
        /// <summary>
        /// Plane the handle follows: the block's floor plane for corners, or an upright plane
        /// facing the viewer for the top handle.
        /// </summary>
        private Plane handlePlane;

        // Arrow buttons along the block's own axes: click one to slide the block (with its mirror
        // twin) a cell along that axis, or drag it to slide further.
        private static readonly Vector3Int[] ArrowDirs =
            { Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };
        /// <summary>
        /// Six slide arrows, one per entry of ArrowDirs, tagged 100 + direction so PointerTarget
        /// can tell them from resize handles.
        /// </summary>
        private readonly List<Transform> arrows = new List<Transform>();
        /// <summary>
        /// One material per axis. ArrowDirs lists a + and − direction per axis, so direction index
        /// / 2 picks x, y or z.
        /// </summary>
        private readonly Material[] arrowMaterials = new Material[3];
        /// <summary>
        /// Block under the pointer at the last Aim. Remove falls back to it when nothing is
        /// selected.
        /// </summary>
        private int hoveredBlock = -1;
        private int arrowDir = -1;
        private int arrowTwin = -1;
        /// <summary>
        /// Cells the arrow drag has applied so far, counted from the start position rather than
        /// from the previous frame.
        /// </summary>
        private int arrowSteps;
        private BlockData arrowStart;
        private bool arrowMoved;
        /// <summary>
        /// Distance along the arrow's axis under the pointer when the drag began. Later readings
        /// are measured against it.
        /// </summary>
        private float arrowStartAlong;

        // The build's own scale in the world (the VR table shrinks it).
        private float WorldScale => Mathf.Max(0.01f, transform.lossyScale.x);

        /// <summary>
        /// Pending and Look don't count. While Dragging, Turn and Resize act on the brush instead
        /// of the selection, and ReadKeys skips undo, redo, new design and delete.
        /// </summary>
        public bool Dragging => drag == DragKind.Brush || drag == DragKind.Move
            || drag == DragKind.Handle || drag == DragKind.Arrow;
        /// <summary>Set when the player builds with a finger: bigger handles and panel, and a drag
        /// that doesn't start on the selected block looks around instead.</summary>
        public bool TouchScreen { get; set; }
        public bool Looking => drag == DragKind.Look;

        /// <summary>Drops a pending tap or a look drag and lets go of the finger; a real build drag
        /// keeps it (returns false).</summary>
        public bool CancelTouch()
        {
            // Move, brush, handle and arrow drags keep running; only an idle, pending or look
            // state is dropped here.
            if (drag != DragKind.None && drag != DragKind.Pending && drag != DragKind.Look)
            {
                return false;   // A real build drag gets the finger: panels must not steal it.
            }
            drag = DragKind.None;
            ClearTouchPointer();
            return true;
        }

        /// <summary>Drive the build pointer directly, from screen space (a touch finger). Checked
        /// before any device pointer, so a finger also wins over a stray mouse.</summary>
        public void TouchPointer(Vector2 screenPosition, bool down, bool pressed, bool secondary = false)
        {
            // The caller feeds this each frame for as long as the finger is down. ReadPointer then
            // returns these values unchanged until ClearTouchPointer.
            fingerPointer = true;
            pointerAt = screenPosition;
            pointerDown = down;
            pointerPressed = pressed;
            pointerSecondary = secondary;
        }

        public void ClearTouchPointer()
        {
            fingerPointer = false;
            pointerDown = pointerPressed = pointerSecondary = false;
        }

        // Fills this frame's pointer fields; false when there is no pointer at all.
        private bool ReadPointer()
        {
            // VR takes priority, then a finger, then the mouse. With none of them the pointer is
            // absent and UpdatePointer does nothing that frame.
            if (UsingXR)
            {
                return ReadVrPointer();
            }

            if (fingerPointer)
            {
                return true;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }
            pointerAt = mouse.position.ReadValue();
            pointerDown = mouse.leftButton.isPressed;
            pointerPressed = mouse.leftButton.wasPressedThisFrame;
            pointerSecondary = mouse.rightButton.wasPressedThisFrame;
            return true;
        }

        private bool ReadVrPointer()
        {
            Ray? ray = AimRay();
            if (ray == null)
            {
                return false;
            }

            // The press flag is sampled before the hold check, so a press and a release in the
            // same frame still see the menu's claim first.
            bool pressed = xrPlace.WasPressedThisFrame();
            bool held = xrPlace.IsPressed();
            if (pressed)
            {
                // A click that lands on the VR menu is the menu's, so the build mustn't also take
                // it as its own press. Holds ignore a menu click until released.
                vrIgnoreHold = VrMenu.ConsumedClick;
            }
            // Letting go of the trigger ends any menu claim, so the next press starts fresh.
            if (!held)
            {
                vrIgnoreHold = false;
            }

            // The ray's direction in the builder's own frame, read as degrees.
            Vector3 localDirection = transform.InverseTransformDirection(ray.Value.direction);
            Vector2 degrees = new Vector2(
                Mathf.Atan2(localDirection.x, localDirection.z),
                Mathf.Asin(Mathf.Clamp(localDirection.y, -1f, 1f))) * Mathf.Rad2Deg;
            pointerAt = degrees * VrPixelsPerDegree;
            pointerDown = held && !vrIgnoreHold;
            pointerPressed = pressed && !vrIgnoreHold;
            pointerSecondary = xrRemove.WasPressedThisFrame();
            return true;
        }

        // --- Setup ---

        private void Awake()
        {
            // The default brush is a Box at the catalog's default size with orientation 0.
            brush = NewBrush(BlockType.Box);

            // Every tinted material is cloned from the same ghost material, with only _BaseColor
            // changed.
            ghostOk = TintedGhost(new Color(0.3f, 1f, 0.45f, 0.45f));
            ghostBad = TintedGhost(new Color(1f, 0.25f, 0.2f, 0.45f));
            looseMaterial = TintedGhost(new Color(1f, 0.35f, 0.3f, 0.7f));
            selectionMaterial = TintedGhost(new Color(1f, 0.85f, 0.2f, 0.28f));
            handleMaterial = TintedGhost(new Color(0.25f, 0.8f, 1f, 0.95f));

            // VR buttons on the right controller: trigger places or selects, grip removes, primary
            // cycles the block type and secondary turns. OnEnable and OnDisable switch them on and
            // off.
            xrPlace = new InputAction("Place", type: InputActionType.Button, binding: "<XRController>{RightHand}/{TriggerButton}");
            xrRemove = new InputAction("Remove", type: InputActionType.Button, binding: "<XRController>{RightHand}/{GripButton}");
            xrNextBlock = new InputAction("Next block", type: InputActionType.Button, binding: "<XRController>{RightHand}/{PrimaryButton}");
            xrRotate = new InputAction("Rotate", type: InputActionType.Button, binding: "<XRController>{RightHand}/{SecondaryButton}");

            // The pad must exist, and design must be set, before RebuildPreview, which reads
            // design.
            CreatePad();
            design = new VehicleDesign();
            RebuildPreview();
        }

        /// <summary>
        /// Runs as a coroutine so RenderThumbnails can wait frames for its cameras to draw.
        /// </summary>
        private IEnumerator Start()
        {
            // With a null graphics device nothing can render, so no studio is built and the tiles
            // keep their fallback boxes.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                yield break; // Headless.
            }
            yield return RenderThumbnails();
        }

        private static Material TintedGhost(Color color)
        {
            Material material = new Material(BlockVisuals.Ghost);
            material.SetColor("_BaseColor", color);
            return material;
        }

        private void OnEnable()
        {
            xrPlace.Enable();
            xrRemove.Enable();
            xrNextBlock.Enable();
            xrRotate.Enable();
        }

        private void OnDisable()
        {
            xrPlace.Disable();
            xrRemove.Disable();
            xrNextBlock.Disable();
            xrRotate.Disable();
        }

        // --- Validation ---

        public void Revalidate()
        {
            // Validate returns the list of problems and reports through its out parameter whether
            // the car can drive.
            Issues = design.Validate(out bool drivable);
            CanDrive = drivable;
        }

        /// <summary>
        /// Turning the builder off also cancels any drag (restoring the design if a move, handle or
        /// arrow drag was mid-way), hides the preview and ghosts, and drops the selection.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            // Unity's object truthiness, so an uncreated or destroyed line is skipped.
            if (vrLine && !value)
            {
                vrLine.enabled = false;
            }
            CancelDrag();
            if (preview != null)
            {
                preview.gameObject.SetActive(value);
            }
            HideGhosts();
            Select(-1);
        }

        // --- Pad: the flat mat to build on ---

        private void CreatePad()
        {
            // The pad sits on the build layer so Aim's raycast can hit it; a hit with no BlockTag
            // is read as the pad.
            GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pad.name = "Build pad";
            pad.layer = BuildLayer;
            pad.transform.SetParent(transform, false);
            // 6 × 6 local units is 24 × 24 cells. Its top face lies at y = 0 because it is 0.04
            // thick and centred at −0.02, which is why Aim can treat the mat as row 0.
            float size = 6f;
            pad.transform.localScale = new Vector3(size, 0.04f, size);
            pad.transform.localPosition = new Vector3(0f, -0.02f, 0f);

            // A cell grid beats a flat color: it gives the eye a ruler and shows off the
            // 0.25 m building grid at a glance.
            Texture2D tex = new Texture2D(2, 2) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            // A 2 × 2 checker with point filtering and repeat wrapping, so each texel renders as a
            // hard-edged square.
            tex.SetPixels(new Color[] {
                new Color(0.34f, 0.37f, 0.42f), new Color(0.40f, 0.43f, 0.48f),
                new Color(0.40f, 0.43f, 0.48f), new Color(0.34f, 0.37f, 0.42f) });
            tex.Apply();

            Material padMat = new Material(BlockVisuals.ForColor(Color.white)) { name = "Pad" };
            padMat.SetTexture("_BaseMap", tex);
            // Twelve repeats of a 2-texel checker across 6 units makes each texel 6 / 24 = 0.25
            // units, exactly one Cell.
            padMat.SetTextureScale("_BaseMap", Vector2.one * 12f);
            pad.GetComponent<MeshRenderer>().sharedMaterial = padMat;
        }

        /// <summary>
        /// Renders one isometric thumbnail per block type, off to the side in its own little
        /// studio, so the build panel can show the real parts instead of letters.
        /// </summary>
        private IEnumerator RenderThumbnails()
        {
            // The studio is parented nowhere, so it does not follow the builder's scale, and it is
            // destroyed once the textures are filled.
            Transform root = new GameObject("Thumbnail studio").transform;
            root.position = new Vector3(0f, 500f, 0f);   // Far away from the gameplay scenes.

            List<Camera> cameras = new List<Camera>();
            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                BlockType type = BlockCatalog.All[i];
                BlockData block = NewBrush(type);

                Transform unit = new GameObject(type.ToString()).transform;
                unit.SetParent(root, false);
                // Units sit 6 units apart along x so each camera's narrow view frames only its own
                // block.
                unit.localPosition = new Vector3(i * 6f, 0f, 0f);
                Transform visual = BlockVisuals.Create(block, unit, null, null, LocalPlayerName);
                visual.localPosition = Vector3.zero;
                // Every child, including those BlockVisuals.Create adds, moves onto the thumbnail
                // layer so only the thumbnail cameras see them.
                foreach (Transform t in unit.GetComponentsInChildren<Transform>())
                {
                    t.gameObject.layer = ThumbnailLayer;
                }

                RenderTexture tex = new RenderTexture(128, 128, 16) { name = "Thumbnail " + type, antiAliasing = 4 };
                thumbnails[type] = tex;

                GameObject camObject = new GameObject("Thumbnail camera");
                camObject.transform.SetParent(root, false);
                Camera cam = camObject.AddComponent<Camera>();
                cam.cullingMask = 1 << ThumbnailLayer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.16f, 0.18f, 0.22f, 1f);
                cam.fieldOfView = 30f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 20f;
                cam.targetTexture = tex;

                // The camera is placed so the block's bounding sphere fits the view. With a 30°
                // field of view the half-angle is 15°, so distance = radius / sin 15°, plus 5 %
                // margin. A block of 1 × 0.25 × 1 units has a radius of about 0.72 and sits about
                // 2.9 units away.
                Vector3 size = (Vector3)block.RotatedSize * Cell;
                // The 0.2 floor stops very small blocks from filling the whole frame.
                float radius = Mathf.Max(0.2f, size.magnitude * 0.5f);
                // Classic ~30 degree isometric: look down the far corner diagonal.
                Quaternion direction = Quaternion.Euler(28f, 220f, 0f);
                camObject.transform.rotation = direction;
                camObject.transform.position = unit.position
                    - direction * Vector3.forward * (radius / Mathf.Sin(15f * Mathf.Deg2Rad) * 1.05f);

                cameras.Add(cam);
            }

            yield return null;   // Render for a frame...
            yield return null;   // ...and one more so a slow first frame still lands.

            // Detaching the targets stops the cameras from rendering into them, so the textures
            // keep the last frame drawn; destroying the root then removes the cameras and blocks.
            foreach (Camera cam in cameras)
            {
                cam.targetTexture = null;
            }
            Destroy(root.gameObject);   // The studio has served its purpose.
        }

        // --- Saving ---

        private const string SaveKey = "BlockRacers.Car";

        /// <summary>The last car that drove, if there is one.</summary>
        public static VehicleDesign LoadSaved()
        {
            // Errors from PlayerPrefs or FromJson are logged and read as no saved car, and so is
            // an empty design.
            try
            {
                string json = PlayerPrefs.GetString(SaveKey, "");
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }
                VehicleDesign saved = VehicleDesign.FromJson(json);
                return saved != null && saved.Count > 0 ? saved : null;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Couldn't read the saved car: " + e.Message);
                return null;
            }
        }

        public void SaveCar()
        {
            try
            {
                // Stores the whole current design under SaveKey and flushes PlayerPrefs straight
                // away.
                PlayerPrefs.SetString(SaveKey, design.ToJson());
                PlayerPrefs.Save();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Couldn't save the car: " + e.Message);
            }
        }

        /// <summary>Replaces the current design, e.g. one shared by another player.</summary>
        public void UseDesign(VehicleDesign design)
        {
            // Undo and redo refer to the old design, so both are cleared rather than let a
            // snapshot of another car come back.
            this.design = design;
            undo.Clear();
            redo.Clear();
            Selected = -1;
            Changed();
        }

        /// <summary>
        /// A fresh round: undo means <i>this</i> round's edits, not the previous car's.
        /// </summary>
        public void ClearForNewRound()
        {
            undo.Clear();
            redo.Clear();
            Selected = -1;
            Changed();
        }

        // --- Undo / redo ---

        private void PushUndo(string json)
        {
            // Oldest entries fall off the front once the limit is passed. Any new edit invalidates
            // the redo chain.
            undo.Add(json);
            if (undo.Count > UndoLimit)
            {
                undo.RemoveAt(0);
            }
            redo.Clear();
        }

        /// <summary>
        /// Called just before an edit commits, so the snapshot is the state the edit replaces.
        /// </summary>
        private void Remember()
        {
            PushUndo(design.ToJson());
        }

        /// <summary>Bumps on every change to the design.</summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Every committed edit ends here: Revision lets outside code notice a change, and
        /// RebuildPreview refreshes visuals and validation.
        /// </summary>
        private void Changed()
        {
            Revision++;
            RebuildPreview();
        }

        public void Undo()
        {
            if (undo.Count == 0)
            {
                Status = "Nothing to undo";
                return;
            }
            // The current design goes onto redo directly, not through PushUndo, so the remaining
            // redo entries survive. Selection is dropped because the restored list may differ.
            redo.Add(design.ToJson());
            design = VehicleDesign.FromJson(undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
            Selected = -1;
            Status = "Undone";
            Changed();
        }

        public void Redo()
        {
            if (redo.Count == 0)
            {
                Status = "Nothing to redo";
                return;
            }
            // Mirror image of Undo: the current design goes onto undo without clearing redo.
            undo.Add(design.ToJson());
            design = VehicleDesign.FromJson(redo[redo.Count - 1]);
            redo.RemoveAt(redo.Count - 1);
            Selected = -1;
            Status = "Redone";
            Changed();
        }

        public void NewDesign()
        {
            // The old design is snapshotted first so Ctrl+Z can bring it back.
            Remember();
            design = new VehicleDesign();
            Selected = -1;
            Status = "Started a new design (Ctrl+Z brings the old one back)";
            Changed();
        }

        // --- Block selection ---

        private Color? paint;

        /// <summary>The paint the preview blocks use, or null for the block catalog's own colors
        /// (the level editor's default).</summary>
        public Color? Paint
        {
            get => paint;
            set
            {
                // Equal colors, or null to null, skip the rebuild. The design null check covers
                // the property being set before Awake creates one.
                if (paint == value)
                {
                    return;
                }
                paint = value;
                if (design != null)
                {
                    RebuildPreview();
                }
            }
        }

        public void SelectType(BlockType type)
        {
            // Picking a type resets orientation and size to the catalog defaults; the ghosts are
            // rebuilt the next time they are shown.
            brush = NewBrush(type);
            ghostDirty = true;
            Status = BlockCatalog.DisplayName(type);
        }

        /// <summary>The block's little picture, or null when there isn't one (yet).</summary>
        public Texture Thumbnail(BlockType type)
        {
            return thumbnails.TryGetValue(type, out RenderTexture texture) && texture != null ? texture : null;
        }

        private static BlockData NewBrush(BlockType type)
        {
            // Brushes start at the origin; only Aim moves a copy of one, into target.
            return BlockData.Create(type, Vector3Int.zero, BlockCatalog.DefaultSize(type), 0);
        }

        /// <summary>
        /// Read from PlayerPrefs and cleaned through NetProtocol on each access, then handed to
        /// BlockVisuals.Create for every visual.
        /// </summary>
        private static string LocalPlayerName => NetProtocol.Clean(PlayerPrefs.GetString("BlockRacers.PlayerName", "Player"));

        // --- Preview ---

        private void RebuildPreview()
        {
            if (preview != null)
            {
                Destroy(preview.gameObject);
            }
            preview = new GameObject("Preview").transform;
            preview.SetParent(transform, false);

            // Blocks not reachable from the root are drawn with looseMaterial instead of their
            // normal look.
            HashSet<int> connected = design.ConnectedToRoot();
            for (int i = 0; i < design.Count; i++)
            {
                BlockData block = design.blocks[i];
                Transform visual = BlockVisuals.Create(block, preview, connected.Contains(i) ? null : looseMaterial, paint, LocalPlayerName);
                visual.gameObject.layer = BuildLayer;   // So the drag pick-up can see them.

                BoxCollider pickUp = visual.gameObject.AddComponent<BoxCollider>();
                pickUp.size = (Vector3)block.size * Cell;   // Whole block, through the coupling tabs.

                // The tag holds the block's index at rebuild time. Every structural change
                // rebuilds the preview, so the tags track the list.
                BlockTag tag = visual.gameObject.AddComponent<BlockTag>();
                tag.Index = i;
            }

            preview.gameObject.SetActive(active);
            Revalidate();
            // A shrunken design can leave the old selection pointing past the end.
            if (Selected >= design.Count)
            {
                Selected = -1;
            }
            UpdateSelectionVisuals();
        }

        /// <summary>Hover and brush ghosts, rebuilt when the brush changes shape or style.</summary>
        private void RebuildGhost()
        {
            ghostDirty = false;
            if (ghost != null)
            {
                Destroy(ghost.gameObject);
            }
            if (mirrorGhost != null)
            {
                Destroy(mirrorGhost.gameObject);
            }

            // Both ghosts start as the brush's shape. ShowGhost later sets each one's position and
            // rotation, so the mirror ghost can show the twin's orientation.
            ghost = MakeGhost(brush);
            mirrorGhost = MakeGhost(brush);
        }

        private Transform MakeGhost(BlockData data)
        {
            Transform unit = new GameObject("Ghost").transform;
            unit.SetParent(transform, false);
            Transform visual = BlockVisuals.Create(data, unit, ghostOk, null, LocalPlayerName);
            visual.localPosition = Vector3.zero;
            foreach (Renderer r in unit.GetComponentsInChildren<Renderer>())
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Ghosts start hidden; ShowGhost turns them on.
            unit.gameObject.SetActive(false);
            return unit;
        }

        private void ShowGhost(Transform unit, BlockData data, bool ok)
        {
            unit.gameObject.SetActive(true);
            // The unit sits at the block's centre and only its first child, the visual, is
            // rotated, so the rotation turns around that centre.
            unit.localPosition = data.Center;
            unit.GetChild(0).localRotation = data.Rotation;
            Material tint = ok ? ghostOk : ghostBad;
            foreach (Renderer r in unit.GetComponentsInChildren<Renderer>())
            {
                r.sharedMaterial = tint;
            }
        }

        private void HideGhosts()
        {
            if (ghost != null)
            {
                ghost.gameObject.SetActive(false);
            }
            if (mirrorGhost != null)
            {
                mirrorGhost.gameObject.SetActive(false);
            }
        }

        /// <summary>Shows where the brush (and its mirror twin) would land, green if it fits.</summary>
        private void ShowBrushGhosts(bool visible)
        {
            if (ghostDirty)
            {
                RebuildGhost();
            }
            if (!visible || !hasTarget)
            {
                HideGhosts();
                return;
            }

            // The twin is green only if the main placement fits too, since placing skips the twin
            // unless the main part goes in first.
            bool ok = design.CheckPlacement(target) == null;
            ShowGhost(ghost, target, ok);

            BlockData twin = Mirrored(target);
            // No mirror ghost when the twin lands on the same spot (the block straddles the mirror
            // line), or when a moved part had no twin to start with.
            if (Mirror && !SameSpot(twin, target) && (drag != DragKind.Move || moveHadTwin))
            {
                ShowGhost(mirrorGhost, twin, ok && design.CheckPlacement(twin) == null);
                return;
            }
            mirrorGhost.gameObject.SetActive(false);
        }

        // --- Selection and its resize handles ---

        public void Select(int index)
        {
            // Out-of-range or negative indices both clear the selection.
            Selected = index >= 0 && design != null && index < design.Count ? index : -1;
            if (Selected >= 0)
            {
                Status = BlockCatalog.DisplayName(design.blocks[Selected].type) + " selected";
            }
            UpdateSelectionVisuals();
        }

        private void UpdateSelectionVisuals()
        {
            // With nothing selected or the builder inactive, the box, handles and arrows are
            // hidden but kept for reuse.
            if (Selected < 0 || !active)
            {
                if (selectionBox != null)
                {
                    selectionBox.gameObject.SetActive(false);
                }
                foreach (Transform h in handles)
                {
                    h.gameObject.SetActive(false);
                }
                foreach (Transform a in arrows)
                {
                    a.gameObject.SetActive(false);
                }
                return;
            }

            BlockData block = design.blocks[Selected];
            Vector3 size = (Vector3)block.RotatedSize * Cell;

            if (selectionBox == null)
            {
                GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(box.GetComponent<Collider>());
                box.name = "Selection";
                box.GetComponent<MeshRenderer>().sharedMaterial = selectionMaterial;
                box.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                selectionBox = box.transform;
                selectionBox.SetParent(transform, false);
            }
            selectionBox.gameObject.SetActive(true);
            selectionBox.localPosition = block.Center;
            // 0.03 larger than the block so the box wraps its faces instead of fighting with them.
            selectionBox.localScale = size + Vector3.one * 0.03f;

            while (handles.Count < 5)
            {
                GameObject h = GameObject.CreatePrimitive(PrimitiveType.Cube);
                h.name = "Resize handle";
                h.layer = BuildLayer;
                h.transform.SetParent(transform, false);
                h.transform.localScale = Vector3.one * 0.09f;
                h.GetComponent<MeshRenderer>().sharedMaterial = handleMaterial;
                h.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The tag index is the handle's position in the list, 0 to 4, which the corner bit
                // tests in UpdateHandleDrag rely on.
                h.AddComponent<HandleTag>().Index = handles.Count;
                handles.Add(h.transform);
            }

            bool resizable = BlockCatalog.IsResizable(block.type);
            Vector3 min = (Vector3)block.min * Cell;
            Vector3 max = min + size;
            // Bigger handles where the pointer is less precise: the VR ray and a finger.
            float handleSize = UsingXR ? 0.3f : TouchScreen ? 0.15f : 0.09f;
            // The slide arrows grow the same way.
            float alongScale = UsingXR ? 3.4f : TouchScreen ? 2.1f : 1.4f;
            for (int i = 0; i < handles.Count; i++)
            {
                // Fixed-size blocks get no handles, and handles hide during an arrow drag.
                handles[i].gameObject.SetActive(resizable && drag != DragKind.Arrow);
                handles[i].localScale = Vector3.one * handleSize;
                // Corner i uses bit 0 for the x side and bit 1 for the z side, so i = 3 sits at
                // (max.x, min.y + 0.02, max.z). Handle 4 floats above the top face's centre by 0.9
                // of its own size.
                handles[i].localPosition = i == 4
                    ? new Vector3((min.x + max.x) * 0.5f, max.y + handleSize * 0.9f, (min.z + max.z) * 0.5f)
                    : new Vector3((i & 1) != 0 ? max.x : min.x, min.y + 0.02f, (i & 2) != 0 ? max.z : min.z);
            }

            // One arrow per axis direction, sticking out past the block's face; selection only (the
            // handles keep the corner drags).
            while (arrows.Count < ArrowDirs.Length)
            {
                int n = arrows.Count;
                GameObject arrow = new GameObject("Move arrow");
                arrow.layer = BuildLayer;
                arrow.transform.SetParent(transform, false);
                arrow.transform.localScale = Vector3.one * 1.4f;
                MeshFilter mesh = arrow.AddComponent<MeshFilter>();
                mesh.sharedMesh = ArrowMesh;
                MeshRenderer renderer = arrow.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = ArrowMaterial(n / 2);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                BoxCollider pick = arrow.AddComponent<BoxCollider>();
                // The collider spans the mesh's 0.22 length along +Z, thickened to 0.1 so it is
                // easier to hit than the thin shaft.
                pick.center = new Vector3(0f, 0f, 0.11f);
                pick.size = new Vector3(0.1f, 0.1f, 0.22f);
                // 100 + n marks this as an arrow. PointerTarget returns the index and
                // UpdatePointer subtracts 100 to get the ArrowDirs entry.
                arrow.AddComponent<HandleTag>().Index = 100 + n;
                arrows.Add(arrow.transform);
            }
            Vector3 center = (min + max) * 0.5f;
            for (int i = 0; i < ArrowDirs.Length; i++)
            {
                Vector3 axis = ArrowDirs[i];
                // The up arrow gets extra clearance on resizable blocks so it stands past the top
                // resize handle.
                float standoff = 0.05f + ((i == 2 && resizable) ? handleSize * 1.6f : 0f);
                arrows[i].gameObject.SetActive(true);
                arrows[i].localScale = Vector3.one * alongScale;
                // Each arrow starts at the face centre for its direction and sticks out by the
                // standoff: for +x that is the centre plus (size.x / 2 + 0.05, 0, 0).
                arrows[i].localPosition = center + Vector3.Scale(axis, size * 0.5f) + axis * standoff;
                // The vertical arrows use +Z as their up hint, because a look direction parallel
                // to the up vector has no defined rotation.
                arrows[i].localRotation = Quaternion.LookRotation(axis, Mathf.Abs(axis.y) > 0.5f ? Vector3.forward : Vector3.up);
            }
        }

        private Material ArrowMaterial(int axis)
        {
            // Created on first use and cached for the builder's life, so all arrows on one axis
            // share one material.
            if (arrowMaterials[axis] == null)
            {
                Color[] colors =
                {
                    new Color(1f, 0.3f, 0.25f, 0.95f),   // x: right/left
                    new Color(0.35f, 0.9f, 0.3f, 0.95f), // y: up/down
                    new Color(0.3f, 0.55f, 1f, 0.95f),   // z: forward/back
                };
                arrowMaterials[axis] = TintedGhost(colors[axis]);
            }
            return arrowMaterials[axis];
        }

        /// <summary>An arrow pointing along +Z: a square shaft with a pyramid head, 0.22 long.</summary>
        private static Mesh ArrowMesh
        {
            get
            {
                // Built once and kept in a static field, so every builder and every arrow shares
                // the same mesh.
                if (arrowMesh != null)
                {
                    return arrowMesh;
                }
                List<Vector3> verts = new List<Vector3>();
                List<int> tris = new List<int>();
                // Adds four corners and the two triangles (a, b, c) and (a, c, d); the winding of
                // the corners decides which side faces out.
                void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
                {
                    int i = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
                    tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                    tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
                }
                void Tri(Vector3 a, Vector3 b, Vector3 c)
                {
                    int i = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(c);
                    tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                }
                // The shaft is 0.036 square and runs to z = 0.13, where a 0.1-wide pyramid head
                // rises to the tip at 0.22.
                const float half = 0.018f, baseZ = 0.13f, radius = 0.05f, tip = 0.22f;
                Vector3[] base4 = { new Vector3(-half, -half, 0f), new Vector3(half, -half, 0f), new Vector3(half, half, 0f), new Vector3(-half, half, 0f) };
                Vector3[] shaftEnd = new Vector3[4];
                for (int i = 0; i < 4; i++)
                {
                    shaftEnd[i] = base4[i] + new Vector3(0f, 0f, baseZ);
                }
                for (int i = 0; i < 4; i++)
                {
                    // Four shaft sides, each joining a base corner to the next around the square,
                    // then the back cap closes the shaft's open end.
                    Quad(base4[i], shaftEnd[i], shaftEnd[(i + 1) % 4], base4[(i + 1) % 4]);
                }
                Quad(base4[3], base4[2], base4[1], base4[0]);
                Vector3[] rim = { new Vector3(-radius, -radius, baseZ), new Vector3(radius, -radius, baseZ), new Vector3(radius, radius, baseZ), new Vector3(-radius, radius, baseZ) };
                Vector3 apex = new Vector3(0f, 0f, tip);
                for (int i = 0; i < 4; i++)
                {
                    // Four pyramid faces from the head's rim to the apex, and a quad underneath
                    // closes the head.
                    Tri(rim[i], apex, rim[(i + 1) % 4]);
                }
                Quad(rim[3], rim[2], rim[1], rim[0]);
                arrowMesh = new Mesh { name = "Move arrow" };
                arrowMesh.SetVertices(verts);
                arrowMesh.SetTriangles(tris, 0);
                arrowMesh.RecalculateNormals();
                arrowMesh.RecalculateBounds();
                return arrowMesh;
            }
        }
        private static Mesh arrowMesh;

        /// <summary>The build-local arrow's distance along its axis under the pointer, from the
        /// closest points of the pointer ray and the axis line, in world units.</summary>
        private float? AlongArrow(Vector3 origin, Vector3 dir)
        {
            Ray? ray = AimRay();
            if (ray == null)
            {
                return null;
            }
            // Closest point between the arrow's axis line (origin + t·worldDir) and the pointer
            // ray. Both directions have unit length, so b is the cosine between them and denom is
            // the sine squared.
            Vector3 worldOrigin = transform.TransformPoint(origin);
            Vector3 worldDir = transform.TransformDirection(dir);
            Vector3 d1 = ray.Value.direction;
            float b = Vector3.Dot(worldDir, d1);
            float denom = 1f - b * b;
            // Below 0.02 the ray is within about 8° of the axis and t swings wildly, so the
            // reading is dropped and callers keep their last state.
            if (denom < 0.02f)
            {
                return null;
            }
            Vector3 offset = worldOrigin - ray.Value.origin;
            // Standard closest-approach formula for t. For a ray square to the axis (b = 0) it
            // reduces to the projection of the ray origin onto the axis, measured from the block
            // centre, in world units.
            return (b * Vector3.Dot(d1, offset) - Vector3.Dot(worldDir, offset)) / denom;
        }

        private void BeginArrowDrag(int dir)
        {
            if (Selected < 0)
            {
                return;
            }
            // Every update rebuilds from this snapshot, and EndArrowDrag compares against it to
            // decide whether to record undo.
            dragStartJson = design.ToJson();
            arrowDir = dir;
            arrowStart = design.blocks[Selected];
            arrowTwin = TwinOf(Selected);
            arrowSteps = 0;
            arrowMoved = false;
            // If the ray is nearly parallel to the axis at the press, 0 stands in as the start
            // reading.
            arrowStartAlong = AlongArrow(arrowStart.Center, ArrowDirs[dir]) ?? 0f;
            drag = DragKind.Arrow;
            // The resize handles hide so they can't be grabbed while sliding.
            foreach (Transform h in handles)
            {
                h.gameObject.SetActive(false);
            }
        }

        private void UpdateArrowDrag()
        {
            float? along = AlongArrow(arrowStart.Center, ArrowDirs[arrowDir]);
            if (along == null)
            {
                return;
            }
            // World distance converts to whole cells. On the VR table a cell is 0.25 × 0.25 =
            // 0.0625 world units, so pulling 0.15 along the arrow is 2.4, which rounds to 2 steps.
            int steps = Mathf.RoundToInt((along.Value - arrowStartAlong) / (Cell * WorldScale));
            if (steps != 0)
            {
                // Once any step has been reached the release counts as a drag, even if the pointer
                // comes back to zero, so no extra nudge is added.
                arrowMoved = true;   // Mid-drag pulls back are still a drag (a tap nudges).
            }
            if (steps != arrowSteps)
            {
                MoveByArrow(steps);
            }
        }

        private void MoveByArrow(int steps)
        {
            // Steps are absolute from the start, so the move is always start + steps × direction,
            // rebuilt on a fresh copy of the start snapshot.
            BlockData moved = arrowStart;
            moved.min = arrowStart.min + ArrowDirs[arrowDir] * steps;
            VehicleDesign attempt = VehicleDesign.FromJson(dragStartJson);
            string problem = attempt.CheckReplace(Selected, moved);
            if (problem == null)
            {
                attempt.Replace(Selected, moved);
                if (arrowTwin >= 0)
                {
                    // The twin is recomputed by mirroring, so an x slide moves it the opposite way
                    // while y and z slides move it the same way.
                    BlockData twin = Mirrored(moved);
                    problem = attempt.CheckReplace(arrowTwin, twin);
                    if (problem == null)
                    {
                        attempt.Replace(arrowTwin, twin);
                    }
                }
            }
            // If the part or its twin would collide, the design and arrowSteps stay at the last
            // valid position and only the status explains why.
            if (problem != null)
            {
                Status = problem;
                return;
            }
            arrowSteps = steps;
            design = attempt;
            Status = steps == 0
                ? "Move with the arrows"
                : "Moved " + Mathf.Abs(steps) + (Mathf.Abs(steps) == 1 ? " cell" : " cells");
            RebuildPreview();
        }

        private void EndArrowDrag()
        {
            if (!arrowMoved)
            {
                // A tap without dragging slides one cell; if that is blocked the design is
                // unchanged and no undo is recorded.
                MoveByArrow(1);   // A plain tap nudges one cell along the arrow.
            }
            drag = DragKind.None;
            // Undo is pushed only when the JSON differs from the start, so a drag that ends where
            // it began leaves no entry.
            if (design.ToJson() != dragStartJson)
            {
                PushUndo(dragStartJson);
                Changed();
            }
            else
            {
                UpdateSelectionVisuals();
            }
            arrowDir = -1;
        }

        // --- Aiming ---

        /// <summary>
        /// The pointer: <see cref="AimOverride"/> for an extra camera, a VR controller's ray, or the
        /// desktop camera through a finger or the mouse.
        /// </summary>
        private Ray? AimRay()
        {
            // The override beats everything, then VR, then the desktop camera. No camera or no
            // device returns null, and callers then skip aiming.
            if (AimOverride != null)
            {
                return AimOverride;
            }

            if (UsingXR)
            {
                if (RightController == null)
                {
                    return null;
                }
                return new Ray(RightController.position, RightController.forward);
            }

            if (DesktopCamera == null)
            {
                return null;
            }
            if (fingerPointer)
            {
                return DesktopCamera.ScreenPointToRay(pointerAt);   // A finger on a handheld build.
            }
            if (Mouse.current == null)
            {
                return null;   // A finger is the only way in on some phones/tablets.
            }
            return DesktopCamera.ScreenPointToRay(Mouse.current.position.ReadValue());
        }

        /// <summary>
        /// Finds where the brush would go, in this build's own coordinates: against the face of a
        /// block under the pointer, or on the pad.
        /// </summary>
        public void Aim()
        {
            // Cleared first, so a miss leaves no stale target or hovered block.
            hasTarget = false;
            hoveredBlock = -1;

            if (AimRay() is not Ray ray || !RaycastBuild(ray, out RaycastHit hit))
            {
                return;
            }

            Vector3 hitPoint = transform.InverseTransformPoint(hit.point);
            // The normal goes into build-local space before rounding, so the face axis stays
            // correct when the build is scaled or turned.
            Vector3 hitNormal = transform.InverseTransformDirection(hit.normal);
            BlockTag hitBlock = hit.collider.GetComponent<BlockTag>();

            Vector3Int placeDir;
            Vector3Int anchorCell;
            if (hitBlock != null)
            {
                hoveredBlock = hitBlock.Index;
                // Rounding snaps the face normal to an axis direction, for example (0, 0.98, 0.1)
                // to (0, 1, 0).
                placeDir = Vector3Int.RoundToInt(hitNormal);
                // Probe half a cell out from the face: the anchor is the cell the face looks into.
                anchorCell = Vector3Int.FloorToInt((hitPoint + (Vector3)placeDir * Cell * 0.5f) / Cell);
            }
            else
            {
                // The pad: blocks stand on it.
                placeDir = Vector3Int.up;
                anchorCell = Vector3Int.FloorToInt(hitPoint / Cell);
                // Hits on the pad's sides or edge would otherwise give a y cell below or inside
                // the mat.
                anchorCell.y = 0;   // The mat is the ground.
            }

            Vector3Int size = brush.RotatedSize;
            Vector3Int floored = Vector3Int.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                // On the axis pointing away from the face, the part starts at the anchor cell. On
                // the axis pointing into the face it ends there: hitting a −x face at anchor x 3
                // with a brush 2 wide gives min 2, filling cells 2 and 3.
                if (placeDir[axis] > 0)
                {
                    // The part sits above the meeting face (or the pad).
                    floored[axis] = anchorCell[axis];
                }
                else if (placeDir[axis] < 0)
                {
                    floored[axis] = anchorCell[axis] - size[axis] + 1;
                }
                else
                {
                    // Centred under the hit, or held where it was grabbed when moving a part.
                    floored[axis] = anchorCell[axis] - (grab != null ? Mathf.Clamp(grab.Value[axis], 0, size[axis] - 1) : (size[axis] - 1) / 2);
                    // Only axes lying in the face plane are clamped: x and z to −12..12 cells (the
                    // pad's edges) and y to 0..16. Clamping happens only when the part fits, so a
                    // part 5 wide aimed at x = 10 starts at 7.
                    int axisMin = axis == 1 ? 0 : -12;        // The pad is a floor, not a wall.
                    int axisMax = axis == 1 ? 16 : 12;
                    if (axisMax - axisMin >= size[axis])
                    {
                        floored[axis] = Mathf.Clamp(floored[axis], axisMin, axisMax - size[axis]);
                    }
                }
            }

            // target is a full copy of the brush, keeping its type, size and orientation, with
            // only min set.
            target = brush;
            target.min = floored;
            hasTarget = true;
        }

        /// <summary>Nearest thing under the pointer; handles and arrows only when asked for.</summary>
        private bool RaycastBuild(Ray ray, out RaycastHit best, bool handlesToo = false)
        {
            best = default;
            // Only the build layer within 30 world units is tested. RaycastAll returns hits in no
            // set order, so the loop keeps the nearest one.
            RaycastHit[] hits = Physics.RaycastAll(ray, 30f, 1 << BuildLayer, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                // Handles and arrows are skipped unless asked for, so they don't block aiming at
                // the blocks behind them.
                if (!handlesToo && hit.collider.GetComponent<HandleTag>() != null)
                {
                    continue;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>Which handle (or arrow), or block the pointer is over right now.</summary>
        private void PointerTarget(out int handleIndex, out int blockIndex)
        {
            PointerTarget(out handleIndex, out blockIndex, out _);
        }

        /// <summary>
        /// As <see cref="PointerTarget(out int, out int)"/>, plus where on the block the ray
        /// landed, in this build's own coordinates (read just inside it).
        /// </summary>
        private void PointerTarget(out int handleIndex, out int blockIndex, out Vector3 blockPoint)
        {
            handleIndex = -1;
            blockIndex = -1;
            blockPoint = Vector3.zero;
            if (AimRay() is not Ray ray)
            {
                return;
            }
            // Every hit along the ray is checked for an active handle or arrow regardless of
            // distance, so one behind a block still takes the press.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, 30f, 1 << BuildLayer, QueryTriggerInteraction.Ignore))
            {
                HandleTag handleTag = hit.collider.GetComponent<HandleTag>();
                if (handleTag != null && handleTag.gameObject.activeInHierarchy)
                {
                    handleIndex = handleTag.Index;
                    return;   // Handles win.
                }
            }
            if (RaycastBuild(ray, out RaycastHit blockHit))
            {
                BlockTag blockTag = blockHit.collider.GetComponent<BlockTag>();
                if (blockTag != null)
                {
                    blockIndex = blockTag.Index;
                    // A quarter cell inside the surface, so the point falls clearly in the block's cell.
                    blockPoint = transform.InverseTransformPoint(blockHit.point - blockHit.normal * (Cell * 0.25f * WorldScale));
                }
            }
        }

        /// <summary>Which build cell a point inside a block's own box falls in.</summary>
        private static Vector3Int CellWithin(BlockData b, Vector3 point)
        {
            // Example: a block with min (2, 0, 2) and rotated size 3 × 1 × 2, and a point at (0.9,
            // 0.1, 0.6), gives cell (3, 0, 2) − min = (1, 0, 0). The clamp keeps points on the far
            // boundary inside the block.
            Vector3Int cell = Vector3Int.FloorToInt(point / Cell) - b.min;
            Vector3Int rotated = b.RotatedSize;
            for (int i = 0; i < 3; i++)
            {
                cell[i] = Mathf.Clamp(cell[i], 0, rotated[i] - 1);
            }
            return cell;
        }

        // --- Mirror ---

        /// <summary>
        /// The mirror line, in doubled cells: the seat's centre line, or 0 without a seat.
        /// </summary>
        private int DoubledMirrorLine()
        {
            int seat = design.SeatIndex();
            if (seat < 0)
            {
                return 0;
            }
            BlockData b = design.blocks[seat];
            // Doubled so a seat of odd width keeps an integer line. A seat at min.x 1, 3 wide,
            // gives 5, a line at x 2.5 cells, which is 0.625 units.
            return b.min.x * 2 + b.RotatedSize.x;
        }

        private BlockData Mirrored(BlockData b)
        {
            BlockData m = b;
            // The orientation is mirrored too, using the catalog's symmetry axis for the type, so
            // the twin faces the matching way.
            m.orientation = GridOrientation.MirrorX(b.orientation, BlockCatalog.SymmetryAxis(b.type));
            // Reflects the span [min, min + width) across half the doubled line. With a line of 5,
            // a block at min 4 and width 2 (cells 4 and 5) maps to min 5 − 6 = −1, cells −1 and 0.
            // Only x moves; y and z stay.
            m.min.x = DoubledMirrorLine() - (b.min.x + b.RotatedSize.x);
            return m;
        }

        /// <summary>The mirror line: a thin yellow strip where the car folds into itself.</summary>
        private void UpdateMirrorLine()
        {
            // Runs every frame from Update, even while inactive, so the line hides when the
            // builder turns off.
            bool show = Mirror && active;
            if (mirrorLine == null)
            {
                GameObject line = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(line.GetComponent<Collider>());
                line.name = "Mirror line";
                line.GetComponent<MeshRenderer>().sharedMaterial = TintedGhost(new Color(1f, 0.85f, 0.2f, 0.6f));
                line.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mirrorLine = line.transform;
                mirrorLine.SetParent(transform, false);
                mirrorLine.localScale = new Vector3(0.025f, 0.006f, 6f);
            }
            mirrorLine.gameObject.SetActive(show);
            if (show)
            {
                // Half the doubled line in cells times Cell gives the local x; lifted 0.004 so it
                // draws above the pad's surface.
                mirrorLine.localPosition = new Vector3(DoubledMirrorLine() * 0.5f * Cell, 0.004f, 0f);
            }
        }

        private static bool SameSpot(BlockData a, BlockData b)
        {
            // Compares only position and rotated size, not type or orientation.
            return a.min == b.min && a.RotatedSize == b.RotatedSize;
        }

        /// <summary>The block's mirror twin, or -1.</summary>
        private int TwinOf(int index)
        {
            if (!Mirror)
            {
                return -1;
            }
            BlockData first = design.blocks[index];
            BlockData mirrored = Mirrored(first);
            if (SameSpot(mirrored, first))
            {
                // A block straddling the mirror line maps onto itself and has no twin.
                return -1;   // On the mirror line.
            }
            for (int i = 0; i < design.Count; i++)
            {
                // The first other block of the same type whose footprint matches the mirrored one
                // counts as the twin.
                if (i != index && design.blocks[i].type == first.type && SameSpot(design.blocks[i], mirrored))
                {
                    return i;
                }
            }
            return -1;
        }

        // --- Placing and removing ---

        public int Place()
        {
            return Place(true);
        }

        private int Place(bool withMirror)
        {
            // Fails without a target or when CheckPlacement reports a problem; the problem becomes
            // the status and -1 is returned.
            if (!hasTarget)
            {
                return -1;
            }
            string problem = design.CheckPlacement(target);
            if (problem != null)
            {
                Status = problem;
                return -1;
            }

            Remember();
            design.Add(target);
            int index = design.Count - 1;

            if (Mirror && withMirror)
            {
                BlockData twin = Mirrored(target);
                // A blocked twin is skipped quietly: the main part is still placed and the single
                // undo entry covers both.
                if (!SameSpot(twin, target) && design.CheckPlacement(twin) == null)
                {
                    design.Add(twin);
                }
            }

            Status = "Placed " + BlockCatalog.DisplayName(target.type);
            Changed();
            // The index of the main part. When a twin was added it follows at index + 1.
            return index;
        }

        public void Remove()
        {
            // The selection goes first, and the hovered block only when nothing is selected.
            if (Selected >= 0)
            {
                RemoveBlock(Selected);
                return;
            }
            if (hoveredBlock >= 0)
            {
                RemoveBlock(hoveredBlock);
            }
        }

        private void RemoveBlock(int index)
        {
            if (index < 0 || index >= design.Count)
            {
                return;
            }
            Remember();
            BlockData removed = design.blocks[index];
            // The twin has to be found before the first removal, while indices still match.
            int twin = TwinOf(index);
            design.RemoveAt(index);
            if (twin >= 0)
            {
                // Removing the first block shifts later ones down: removing index 2 moves a twin
                // at 5 to 4.
                design.RemoveAt(twin > index ? twin - 1 : twin);
            }
            Selected = -1;
            Status = "Removed " + BlockCatalog.DisplayName(removed.type);
            Changed();
        }

        // --- Editing the selected block ---

        private void EditSelected(BlockData changed, string message)
        {
            if (Selected < 0)
            {
                return;
            }
            int twin = TwinOf(Selected);

            // Works on a clone so a blocked twin leaves the real design untouched. Either both
            // edits land or neither does.
            VehicleDesign attempt = design.Clone();
            string problem = attempt.CheckReplace(Selected, changed);
            if (problem == null)
            {
                attempt.Replace(Selected, changed);
                if (twin >= 0)
                {
                    BlockData mirrored = Mirrored(changed);
                    problem = attempt.CheckReplace(twin, mirrored);
                    if (problem == null)
                    {
                        attempt.Replace(twin, mirrored);
                    }
                }
            }
            if (problem != null)
            {
                Status = problem;
                return;
            }

            // The snapshot is taken only once the edit is known to succeed, so a failed edit adds
            // no undo step.
            Remember();
            design = attempt;
            Status = message;
            Changed();
        }

        public void SetMirror(bool on)
        {
            // Changing the mirror doesn't touch the design; it only changes how later edits pair
            // blocks.
            Mirror = on;
            Status = Mirror ? "Mirror on" : "Mirror off";
        }

        // --- Orienting ---

        public void Turn(int worldAxis, bool reverse = false)
        {
            if (Selected >= 0 && !Dragging)
            {
                BlockData b = design.blocks[Selected];
                BlockData rotated = b;
                rotated.orientation = GridOrientation.Turn(b.orientation, worldAxis, reverse);
                // Centre in doubled cells, so half-cell centres stay exact. Turning min (0, 0, 0)
                // and size (4, 1, 2) about y to size (2, 1, 4) gives min (1, 0, −1), and the
                // centre stays at (2, 0.5, 1) cells. When the size change on an axis is odd, the
                // floor shifts the block half a cell toward negative.
                Vector3Int center = b.min * 2 + b.RotatedSize;
                Vector3Int turnedSize = rotated.RotatedSize;
                for (int i = 0; i < 3; i++)
                {
                    // The turned block keeps its centre.
                    rotated.min[i] = Mathf.FloorToInt((center[i] - turnedSize[i]) * 0.5f);
                }
                rotated.min.y = Mathf.Max(0, rotated.min.y);   // Nothing hides below the mat.
                EditSelected(rotated, "Turned");
                return;
            }

            // With no selection, or during a drag, the brush turns instead. The grabbed cell is
            // dropped because it indexes the old shape.
            brush.orientation = GridOrientation.Turn(brush.orientation, worldAxis, reverse);
            grab = null;
            ghostDirty = true;
        }

        public void Resize(int worldAxis, int delta)
        {
            BlockData edited = Selected >= 0 && !Dragging ? design.blocks[Selected] : brush;
            if (!BlockCatalog.IsResizable(edited.type))
            {
                Status = BlockCatalog.DisplayName(edited.type) + " has a fixed size";
                return;
            }

            Vector3Int size = edited.RotatedSize;
            // The size change works on the world-aligned size, limited to 1..12 cells, then
            // LocalSize turns it back into the block's own axes.
            size[worldAxis] = Mathf.Clamp(size[worldAxis] + delta, 1, 12);
            edited.size = LocalSize(edited.orientation, size);
            string message = "Size " + size.x + " x " + size.y + " x " + size.z;

            // The selection is edited (with its twin) only when not dragging; otherwise the brush
            // changes and the ghosts rebuild.
            if (Selected >= 0 && !Dragging)
            {
                EditSelected(edited, message);
                return;
            }
            brush = edited;
            ghostDirty = true;
            Status = message;
        }

        private static Vector3Int LocalSize(int orientation, Vector3Int rotated)
        {
            Vector3Int local = Vector3Int.one;
            // For each local axis r, the world axis w that it maps to under the orientation
            // supplies the size. Components start at 1, so an axis with no match keeps size 1.
            for (int r = 0; r < 3; r++)
            {
                Vector3Int axis = GridOrientation.Axis(orientation, r);
                for (int w = 0; w < 3; w++)
                {
                    if (axis[w] != 0)
                    {
                        local[r] = rotated[w];
                    }
                }
            }
            return local;
        }

        // --- Drag sessions ---

        /// <summary>Dragging a palette tile out of the panel onto the mat or the car.</summary>
        private void BeginBrushDrag(BlockData block)
        {
            // The brush becomes the dragged block itself, orientation and size included, and the
            // selection is dropped so Turn and Resize act on the brush.
            brush = block;
            grab = null;
            ghostDirty = true;
            Select(-1);
            drag = DragKind.Brush;
            Status = "Drop the " + BlockCatalog.DisplayName(block.type).ToLowerInvariant() + " on the pad or the car";
        }

        /// <summary>Dragging a placed part: off the car to move it, or holding ctrl for a copy.</summary>
        private void BeginMoveDrag(int index, bool copy, Vector3 clickPoint)
        {
            BlockData source = design.blocks[index];
            Vector3Int grabCell = CellWithin(source, clickPoint);

            // A copy leaves the design alone and carries a brush clone, keeping the grabbed cell
            // so it stays under the pointer.
            if (copy)
            {
                BeginBrushDrag(source);
                grab = grabCell;
                return;
            }

            grab = grabCell;
            dragStartJson = design.ToJson();
            int twin = TwinOf(index);
            moveHadTwin = twin >= 0;
            // Pull the part (and its twin) out so its own preview instance can't block itself.
            if (twin > index)
            {
                design.RemoveAt(twin);
                design.RemoveAt(index);
            }
            else if (twin >= 0)
            {
                design.RemoveAt(index);
                design.RemoveAt(twin);
            }
            else
            {
                design.RemoveAt(index);
            }
            Select(-1);
            // The preview must be rebuilt now, without the carried parts, so Aim can't hit the
            // parts being moved.
            RebuildPreview();

            brush = source;
            ghostDirty = true;
            drag = DragKind.Move;
        }

        private void EndBrushDrag(bool overMenu)
        {
            bool placed = false;
            // Aims once more with the release position so the drop uses the final pointer.
            Aim();
            if (!overMenu && hasTarget)
            {
                string problem = design.CheckPlacement(target);
                if (problem == null)
                {
                    if (drag == DragKind.Move)
                    {
                        // A move records the snapshot from before the part was pulled out. A fresh
                        // brush snapshots the current design.
                        PushUndo(dragStartJson);
                    }
                    else
                    {
                        Remember();
                    }
                    design.Add(target);
                    int index = design.Count - 1;

                    // A palette drag always gets a twin with the mirror on; a move gets one only
                    // if the part had one.
                    if (Mirror && (drag == DragKind.Brush || moveHadTwin))
                    {
                        BlockData twin = Mirrored(target);
                        if (!SameSpot(twin, target) && design.CheckPlacement(twin) == null)
                        {
                            design.Add(twin);
                        }
                    }
                    placed = true;
                    Status = (drag == DragKind.Move ? "Moved " : "Placed ") + BlockCatalog.DisplayName(target.type);
                    // The placed main part becomes the selection so its handles and arrows appear
                    // right away.
                    Selected = index;
                    Changed();
                }
                else
                {
                    Status = problem;
                }
            }

            // A blocked or off-mat drop of a moved part restores the whole start snapshot, twin
            // included.
            if (!placed && drag == DragKind.Move)
            {
                // Dropped off the mat or onto the menu: back where it was.
                design = VehicleDesign.FromJson(dragStartJson);
                RebuildPreview();
            }

            drag = DragKind.None;
            grab = null;
            // Only VR and the level editor aim again each frame, so the hover ends with the drag.
            hoveredBlock = -1;
            HideGhosts();
        }

        private void BeginHandleDrag(int index)
        {
            if (Selected < 0)
            {
                return;
            }
            dragStartJson = design.ToJson();
            handle = index;
            handleStart = design.blocks[Selected];
            handleTwin = TwinOf(Selected);
            // Indices are fixed at the start; the whole drag rebuilds from dragStartJson, so they
            // remain valid.
            handleDragSize = handleStart.RotatedSize;

            // Corner handles ride the building plane (the car's floor); the top handle rides a
            // vertical plane facing the viewer so it follows the pointer up and down.
            Vector3 lo = (Vector3)handleStart.min * Cell;
            Vector3 hi = lo + (Vector3)handleStart.RotatedSize * Cell;
            if (index == 4)
            {
                // The vertical plane must face the viewer or the ray only grazes it.
                Vector3 toward;
                if (UsingXR && AimRay() != null)
                {
                    // The plane faces the VR ray's direction, or the desktop camera's, flattened
                    // onto the build's horizontal plane.
                    toward = AimRay().Value.direction;
                }
                else if (DesktopCamera != null)
                {
                    toward = DesktopCamera.transform.forward;
                }
                else
                {
                    toward = transform.forward;
                }
                Vector3 facing = Vector3.ProjectOnPlane(toward, transform.up);
                if (facing.sqrMagnitude < 0.001f)
                {
                    facing = transform.forward;   // Looking straight down: any perpendicular works.
                }
                // Passes through the top handle's position, the centre of the block's top face.
                handlePlane = new Plane(-facing.normalized,
                    transform.TransformPoint(new Vector3((lo.x + hi.x) * 0.5f, hi.y, (lo.z + hi.z) * 0.5f)));
            }
            else
            {
                // Corner handles ride the horizontal plane at the block's bottom, so the pointer's
                // x and z map straight to cells.
                handlePlane = new Plane(transform.up, transform.TransformPoint(new Vector3(0f, lo.y, 0f)));
            }

            drag = DragKind.Handle;
        }

        private void UpdateHandleDrag()
        {
            if (!(AimRay() is Ray ray) || !handlePlane.Raycast(ray, out float distance))
            {
                return;
            }
            // The hit point in cells; rounding below snaps each edge to the nearest grid line.
            Vector3 cellPoint = transform.InverseTransformPoint(ray.GetPoint(distance)) / Cell;

            Vector3Int a = handleStart.min;
            Vector3Int b = a + handleStart.RotatedSize;
            // Each edge can move at most 12 cells from the fixed one, and at least 1, so sizes
            // stay within 1..12.
            int span = 12;
            if (handle == 4)
            {
                b.y = Mathf.Clamp(Mathf.RoundToInt(cellPoint.y), a.y + 1, a.y + span);
            }
            else
            {
                // Only the grabbed corner moves; the opposite corner holds still.
                int cx = Mathf.RoundToInt(cellPoint.x);
                int cz = Mathf.RoundToInt(cellPoint.z);
                if ((handle & 1) != 0)
                {
                    b.x = Mathf.Clamp(cx, a.x + 1, a.x + span);
                }
                else
                {
                    a.x = Mathf.Clamp(cx, b.x - span, b.x - 1);
                }
                if ((handle & 2) != 0)
                {
                    b.z = Mathf.Clamp(cz, a.z + 1, a.z + span);
                }
                else
                {
                    a.z = Mathf.Clamp(cz, b.z - span, b.z - 1);
                }
            }

            Vector3Int newSize = b - a;
            BlockData changed = handleStart;
            changed.min = a;
            changed.size = LocalSize(handleStart.orientation, newSize);
            // Nothing changed since the last applied frame, so no rebuild.
            if (changed.RotatedSize == handleDragSize && changed.min == design.blocks[Selected].min)
            {
                return;
            }

            // Each try starts from the start snapshot, so an invalid frame leaves the last valid
            // size in place.
            VehicleDesign attempt = VehicleDesign.FromJson(dragStartJson);
            string problem = attempt.CheckReplace(Selected, changed);
            if (problem == null)
            {
                attempt.Replace(Selected, changed);
                if (handleTwin >= 0)
                {
                    BlockData mirrored = Mirrored(changed);
                    problem = attempt.CheckReplace(handleTwin, mirrored);
                    if (problem == null)
                    {
                        attempt.Replace(handleTwin, mirrored);
                    }
                }
            }
            if (problem != null)
            {
                Status = problem;
                return;
            }

            design = attempt;
            handleDragSize = newSize;
            Status = "Size " + newSize.x + " x " + newSize.y + " x " + newSize.z;
            RebuildPreview();
        }

        private void EndHandleDrag()
        {
            // Undo is pushed only for a real change, and Changed then bumps Revision, which the
            // per-frame rebuilds did not.
            bool changed = design.ToJson() != dragStartJson;
            if (changed)
            {
                PushUndo(dragStartJson);
            }
            drag = DragKind.None;
            handle = -1;
            if (changed)
            {
                Changed();
            }
        }

        private void CancelDrag()
        {
            // These drags change the design while they run, so they roll back to the start
            // snapshot. A brush drag changes nothing until the drop.
            bool restore = drag == DragKind.Move || drag == DragKind.Handle || drag == DragKind.Arrow;
            drag = DragKind.None;
            if (restore)
            {
                design = VehicleDesign.FromJson(dragStartJson);
                RebuildPreview();
            }
            grab = null;
            handle = -1;
            arrowDir = -1;
            hoveredBlock = -1;
        }

        // --- Per-frame input ---

        private void Update()
        {
            // The mirror line updates before the active check so it can hide while the builder is
            // off.
            UpdateMirrorLine();
            if (!active)
            {
                return;
            }
            // Keys are read before the pointer, so a turn or resize this frame already shows in
            // this frame's ghosts.
            ReadKeys();
            if (UsingXR)
            {
                UpdateVr();
            }
            else if (AimOverride != null && drag == DragKind.None)
            {
                // An extra camera (the level editor) aims for us.
                Aim();
                ShowBrushGhosts(true);
            }
            else
            {
                UpdatePointer();
            }
        }

        /// <summary>One VR frame: controller buttons, the aim ghosts, the pointer and its laser.</summary>
        private void UpdateVr()
        {
            // Controller buttons are read before aiming so a block change or turn shows at once.
            ReadXR();
            // Brush and move drags aim inside UpdatePointer. Here the ghost only follows the ray
            // while nothing is held.
            if (drag == DragKind.None)
            {
                Aim();
                // In select mode the trigger picks blocks, so the placement ghost stays hidden.
                ShowBrushGhosts(!VrSelectMode);
            }
            UpdatePointer();
            UpdateVrLine();
        }

        private LineRenderer vrLine;
        private GameObject vrTable;

        /// <summary>
        /// The laser pointer a VR player builds with: a thin line from the right controller to
        /// whatever <see cref="RaycastBuild"/> hits, or 1.5 m into the air.
        /// </summary>
        private void UpdateVrLine()
        {
            if (AimRay() is not Ray ray)
            {
                return;
            }
            if (vrLine == null)
            {
                vrLine = new GameObject("VR pointer").AddComponent<LineRenderer>();
                vrLine.positionCount = 2;
                vrLine.useWorldSpace = true;
                vrLine.widthMultiplier = 0.004f;
                vrLine.sharedMaterial = TintedGhost(new Color(0.45f, 0.85f, 1f, 0.85f));
                vrLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                vrLine.receiveShadows = false;
            }
            float length = 1.5f;
            // Handles count here so the laser stops on them where the trigger would grab them.
            if (RaycastBuild(ray, out RaycastHit hit, true))
            {
                length = hit.distance;
            }
            vrLine.SetPosition(0, ray.origin);
            vrLine.SetPosition(1, ray.origin + ray.direction * length);
            vrLine.enabled = true;
        }

        /// <summary>
        /// Puts the build on a table for VR: shrunk to <see cref="VrScale"/>, with a slab under it.
        /// Off returns it to full size, without the slab.
        /// </summary>
        public void UseVrTable(bool on)
        {
            // Scaling the builder scales the pad, preview, ghosts and handles with it; WorldScale
            // then turns cell steps into world distances.
            transform.localScale = Vector3.one * (on ? VrScale : 1f);
            if (vrTable) Destroy(vrTable);
            if (!on)
            {
                return;
            }
            GameObject slab = vrTable = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(slab.GetComponent<Collider>());
            slab.name = "Build table";
            slab.transform.SetParent(transform, false);
            // The slab is a child, so at VrScale its 3.6 local height becomes 0.9 world units, the
            // same as VrTableHeight. Its top sits just under the pad.
            float height = 3.6f;
            slab.transform.localScale = new Vector3(1.6f, height, 1.6f);
            slab.transform.localPosition = new Vector3(0f, -0.04f - height * 0.5f, 0f);
            slab.GetComponent<MeshRenderer>().sharedMaterial = BlockVisuals.ForColor(new Color(0.22f, 0.24f, 0.28f));
        }

        private void UpdatePointer()
        {
            // ReadPointer first: it sets this frame's pointer fields that everything below reads.
            if (!ReadPointer())
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            // Modifier keys are read separately from ReadKeys: shift turns a tap into a delete,
            // and ctrl turns a move into a copy.
            bool shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            bool ctrl = keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);

            Vector2 screen = pointerAt;
            bool overMenu = OverMenu(screen);

            switch (drag)
            {
                case DragKind.None:
                    // A press over the menu can only start a palette drag from a tile; elsewhere,
                    // arrows come before handles, handles before placing, and placing before a
                    // pending tap.
                    if (pointerPressed)
                    {
                        if (overMenu)
                        {
                            int tile = TileAt(screen);
                            if (tile >= 0)
                            {
                                BeginBrushDrag(NewBrush(BlockCatalog.All[tile]));
                            }
                        }
                        else
                        {
                            PointerTarget(out int handleIndex, out int pressedBlock, out pressPoint);
                            if (handleIndex >= 100 && Selected >= 0)
                            {
                                BeginArrowDrag(handleIndex - 100);   // Arrows beat the surface.
                            }
                            else if (handleIndex >= 0 && Selected >= 0)
                            {
                                BeginHandleDrag(handleIndex);
                            }
                            else if (UsingXR && !VrSelectMode)
                            {
                                Place();               // Placing mode: the trigger places the brush.
                            }
                            else
                            {
                                // Nothing happens until the pointer either releases (a tap) or
                                // moves past the threshold (a drag).
                                drag = DragKind.Pending;
                                pressPosition = screen;
                                pressBlock = pressedBlock;
                            }
                        }
                    }
                    break;

                case DragKind.Pending:
                    // A release with shift deletes the pressed block; otherwise it selects it, and
                    // pressing empty space selects −1, clearing the selection.
                    if (!pointerDown)
                    {
                        drag = DragKind.None;
                        if (shift && pressBlock >= 0)
                        {
                            RemoveBlock(pressBlock);
                        }
                        else
                        {
                            Select(pressBlock);
                        }
                    }
                    else if ((screen - pressPosition).magnitude > (fingerPointer ? Mathf.Max(DragThreshold, Screen.height * 0.012f) : DragThreshold))
                    {
                        drag = DragKind.None;
                        // Touch only moves the already-selected block; dragging anything else
                        // looks around. With the mouse, a drag that began off any block just
                        // returns to idle.
                        if (fingerPointer && (pressBlock < 0 || pressBlock != Selected))
                        {
                            // A finger dragging on empty pad or an unselected block looks around.
                            drag = DragKind.Look;
                        }
                        else if (pressBlock >= 0)
                        {
                            BeginMoveDrag(pressBlock, ctrl, pressPoint);
                        }
                    }
                    break;

                case DragKind.Look:
                    if (!pointerDown)
                    {
                        drag = DragKind.None;
                    }
                    break;

                case DragKind.Brush:
                case DragKind.Move:
                    // Brush and move drags aim every frame and show ghosts unless over the menu,
                    // where dropping restores or discards.
                    Aim();
                    ShowBrushGhosts(!overMenu);
                    if (!pointerDown)
                    {
                        EndBrushDrag(overMenu);
                    }
                    else if (pointerSecondary || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame))
                    {
                        // Cancel restores a moved part from the snapshot; a palette brush is
                        // simply dropped.
                        CancelDrag();
                        HideGhosts();
                        Status = "Cancelled";
                    }
                    break;

                case DragKind.Handle:
                    if (!pointerDown)
                    {
                        EndHandleDrag();
                    }
                    else
                    {
                        UpdateHandleDrag();
                    }
                    break;

                case DragKind.Arrow:
                    if (!pointerDown)
                    {
                        EndArrowDrag();
                    }
                    else if (pointerSecondary || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame))
                    {
                        CancelDrag();
                        Status = "Cancelled";
                    }
                    else
                    {
                        UpdateArrowDrag();
                    }
                    break;
            }

            // Ghosts stay only while carrying a part, or in VR placing mode while idle, where
            // UpdateVr already drew them this frame.
            if (drag != DragKind.Brush && drag != DragKind.Move
                && (!UsingXR || VrSelectMode || drag != DragKind.None))
            {
                // No brush in hand: no ghost either.
                HideGhosts();
            }
        }

        private void ReadKeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Axis numbers are x = 0, y = 1, z = 2. Turning and resizing act on the selection when
            // idle, and on the brush while dragging.
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;

            // Q/E turn around the vertical axis; T/G tumble end over end.
            if (keyboard.qKey.wasPressedThisFrame)
            {
                Turn(1, true);
            }
            if (keyboard.eKey.wasPressedThisFrame)
            {
                Turn(1, false);
            }
            if (keyboard.tKey.wasPressedThisFrame)
            {
                Turn(0, shift);
            }
            if (keyboard.gKey.wasPressedThisFrame)
            {
                Turn(2, shift);
            }

            if (keyboard.leftArrowKey.wasPressedThisFrame)
            {
                Resize(0, -1);
            }
            if (keyboard.rightArrowKey.wasPressedThisFrame)
            {
                Resize(0, 1);
            }
            if (keyboard.downArrowKey.wasPressedThisFrame)
            {
                Resize(2, -1);
            }
            if (keyboard.upArrowKey.wasPressedThisFrame)
            {
                Resize(2, 1);
            }
            if (keyboard.pageDownKey.wasPressedThisFrame)
            {
                Resize(1, -1);
            }
            if (keyboard.pageUpKey.wasPressedThisFrame)
            {
                Resize(1, 1);
            }

            if (keyboard.mKey.wasPressedThisFrame)
            {
                SetMirror(!Mirror);
            }

            // Undo, redo, new design, delete and deselect would swap or shorten the design under a
            // running drag's indices and snapshot, so they wait until the drag ends.
            if (Dragging)
            {
                return;
            }
            if (ctrl && keyboard.zKey.wasPressedThisFrame)
            {
                if (shift)
                {
                    Redo();
                }
                else
                {
                    Undo();
                }
            }
            if (ctrl && keyboard.yKey.wasPressedThisFrame)
            {
                Redo();
            }
            if (ctrl && keyboard.nKey.wasPressedThisFrame)
            {
                NewDesign();
            }
            // X without ctrl deletes, so ctrl+X does not.
            if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame
                || (keyboard.xKey.wasPressedThisFrame && !ctrl))
            {
                Remove();
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                Select(-1);
            }
        }

        private void ReadXR()
        {
            // Grip removes and the secondary button turns only while idle, matching ReadKeys' rule
            // of no list changes mid-drag.
            if (xrRemove.WasPressedThisFrame() && drag == DragKind.None)
            {
                Remove();
            }
            if (xrNextBlock.WasPressedThisFrame())
            {
                VrSelectMode = false;   // Picking a block is building.
                // Steps to the next catalog type and wraps: with 5 types, index 4 goes to 0. A
                // type not found in the catalog gives −1 + 1 = 0, the first entry.
                SelectType(BlockCatalog.All[(System.Array.IndexOf(BlockCatalog.All, brush.type) + 1) % BlockCatalog.All.Length]);
            }
            if (xrRotate.WasPressedThisFrame() && drag == DragKind.None)
            {
                Turn(1, false);
            }
        }

        // --- Menu panel ---

        private const int Tile = 66;
        /// <summary>
        /// Panel layout in unscaled GUI pixels; every rectangle multiplies by MenuScale.
        /// </summary>
        private const int TileGap = 6;
        private const int TileLabel = 16;
        private const int MenuColumns = 3;
        private const int MenuTop = 10;
        private const int MenuLeft = 10;
        private const int MenuTitle = 22;
        private const int MenuButtons = 58;

        /// <summary>
        /// Rounds up, so 7 block types in 3 columns take 3 rows.
        /// </summary>
        private static int MenuRows => (BlockCatalog.All.Length + MenuColumns - 1) / MenuColumns;

        /// <summary>
        /// The panel's scale factor (never below 1). On a desktop it follows the screen height; a
        /// touch player's panel grows to fill more of the safe area so a finger can hit the tiles.
        /// </summary>
        private float MenuScale
        {
            get
            {
                // Desktop panels follow the screen height: 1440 pixels gives 1.33, clamped to
                // 1..2.2.
                if (!TouchScreen)
                {
                    return Mathf.Clamp(Screen.height / 1080f, 1f, 2.2f);
                }
                Rect area = Screen.safeArea;
                // Touch panels fill 80 % of the safe area's height, capped by screen height / 770
                // and clamped to 1..3. With 3 rows the panel is 354 units high, so a 1000-pixel
                // safe area gives 2.26, and a 1080-pixel screen caps it at 1.40.
                return Mathf.Clamp(
                    Mathf.Min(area.height * 0.8f / MenuUnitsHigh, Screen.height / 770f),
                    1f, 3f);
            }
        }

        /// <summary>The unscaled panel's height, in pixels.</summary>
        private static float MenuUnitsHigh => 32 + MenuRows * (Tile + TileGap + TileLabel) + MenuButtons;

        /// <summary>
        /// Width fits three tiles and their gaps: 3 × 72 + 6 = 222 units, times the scale.
        /// </summary>
        public Rect MenuRect => new Rect(MenuLeft * MenuScale, MenuTop * MenuScale,
            (MenuColumns * (Tile + TileGap) + TileGap) * MenuScale, (MenuTitle + MenuRows * (Tile + TileGap + TileLabel) + MenuButtons) * MenuScale);

        private Rect TileRect(int i)
        {
            float cell = Tile + TileGap;
            // Tiles fill rows left to right. Tile 4 is column 1, row 1, at (88, 120) unscaled.
            return new Rect((MenuLeft + TileGap + i % MenuColumns * cell) * MenuScale, (MenuTop + MenuTitle + i / MenuColumns * (cell + TileLabel)) * MenuScale,
                Tile * MenuScale, Tile * MenuScale);
        }

        private static Vector2 ToGui(Vector2 screen)
        {
            // Input System screen positions start at the bottom left and IMGUI rectangles at the
            // top left, so y is flipped.
            return new Vector2(screen.x, Screen.height - screen.y);
        }

        private bool OverMenu(Vector2 screen)
        {
            // VR has no panel, so nothing there counts as over the menu.
            return !UsingXR && MenuRect.Contains(ToGui(screen));
        }

        private int TileAt(Vector2 screen)
        {
            Vector2 gui = ToGui(screen);
            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                Rect tile = TileRect(i);
                // Each tile's hit area includes the label strip under it, so pressing the name
                // also picks the block.
                tile.height += TileLabel * MenuScale;
                if (tile.Contains(gui))
                {
                    return i;
                }
            }
            return -1;
        }

        private void OnGUI()
        {
            // No panel while inactive or in VR, where the right pointer builds.
            if (!active || UsingXR)
            {
                return;   // No blocks panel in VR: the right pointer builds.
            }

            Rect area = MenuRect;
            float scale = MenuScale;
            GUI.Box(area, GUIContent.none);
            GUIStyle title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(13 * scale) };
            GUI.Label(new Rect(area.x + 6 * scale, area.y + 2 * scale, area.width, 20 * scale), "Blocks: drag onto the car", title);

            GUIStyle label = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(10 * scale), alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                BlockType type = BlockCatalog.All[i];
                Rect tile = TileRect(i);
                // A gold frame 2 units wider than the tile marks the type being dragged from the
                // panel.
                if (drag == DragKind.Brush && brush.type == type)
                {
                    GUI.DrawTexture(new Rect(tile.x - 2 * scale, tile.y - 2 * scale, tile.width + 4 * scale, tile.height + 4 * scale),
                        Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 0.82f, 0.25f), 0f, 0f);
                }
                if (thumbnails.TryGetValue(type, out RenderTexture thumb) && thumb != null)
                {
                    GUI.DrawTexture(tile, thumb, ScaleMode.ScaleToFit, false);
                }
                else
                {
                    GUI.Box(tile, GUIContent.none);
                }
                GUI.Label(new Rect(tile.x - 3 * scale, tile.yMax, tile.width + 6 * scale, TileLabel * scale), BlockCatalog.DisplayName(type), label);
                // The power core shows "+1" with its mass for a 1 × 1 × 1 size; engines show their
                // spec's points; other types show nothing.
                string points = type == BlockType.PowerCore
                    ? "+1 (" + BlockCatalog.Mass(type, Vector3Int.one).ToString("0") + " kg)"
                    : BlockCatalog.IsEngine(type) ? EngineSpec.For(type).Points.ToString() : null;
                if (points != null)
                {
                    // Engine points (and the power core's share) in the tile's corner.
                    GUI.Label(new Rect(tile.x + 2 * scale, tile.y + 1 * scale, tile.width - 4 * scale, 16 * scale),
                        "<b><color=#ffd23f>" + points + "</color></b>",
                        new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12 * scale), richText = true, alignment = TextAnchor.UpperRight });
                }
            }

            // The mirror toggle and the undo and redo buttons share the bottom MenuButtons strip,
            // each button half the width minus the margins.
            float y = area.yMax - MenuButtons * scale + 4 * scale;
            float buttonWidth = (area.width - 18 * scale) / 2f;
            GUIStyle button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12 * scale) };
            bool mirror = GUI.Toggle(new Rect(area.x + 6 * scale, y, area.width - 12 * scale, 22 * scale),
                Mirror, " Mirror (M)",
                new GUIStyle(GUI.skin.toggle) { fontSize = Mathf.RoundToInt(12 * scale) });
            // Only an actual toggle change calls SetMirror, so the status isn't reset on every GUI
            // pass.
            if (mirror != Mirror)
            {
                SetMirror(mirror);
            }
            if (GUI.Button(new Rect(area.x + 6 * scale, y + 26 * scale, buttonWidth, 24 * scale), "Undo", button))
            {
                Undo();
            }
            if (GUI.Button(new Rect(area.x + 12 * scale + buttonWidth, y + 26 * scale, buttonWidth, 24 * scale), "Redo", button))
            {
                Redo();
            }
        }
    }
}
