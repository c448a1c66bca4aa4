using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BlockRacers
{
	/// <summary>
	/// A big readable panel: giant labels and giant buttons, clicked by pointing a hand at it
	/// and pulling the trigger, or by pushing a fingertip into it. It can float in front of the
	/// head, sit fixed in the world, or ride on a wrist.
	/// </summary>
	[DefaultExecutionOrder(-100)]
	public class VrMenu : MonoBehaviour
	{
		/// <summary>
		/// Fingertip offset in the hand's local space. The poke test on each hand measures from
		/// this point.
		/// </summary>
		public static Vector3 PokeTip = new Vector3(0f, -0.01f, 0.07f);

		public enum Placement { InFront, Fixed, Wrist }

		/// <summary>A button, a plain label, or a clickable colour.</summary>
		public struct Item
		{
			public string Label;
			public Action Run;
			public bool Enabled;
			public int Col, Row;
			public float W, H;
			public Texture Icon;
			public bool Selected;
			public bool Plain;    /* non-button: no background, not clickable */
			public bool Center;
			public Color? Tint;
		}

		struct Button { public Rect Rect; public Action Run; public bool Enabled; public Image Image; public Color BaseColor; }

		public class Page
		{
			public string Title = "";
			/// <summary>Optional smaller text right under the title (a credits balance, say).</summary>
			public string Header = "";
			/// <summary>Lines the header area is tall enough for, whether or not this page says anything.</summary>
			public int HeaderLines = 1;
			public int Cols = 1, Rows = 1;
			public readonly List<Item> Items = new List<Item>();

			public void Add(string label, Action run, int col, int row, bool enabled = true,
				float w = 1f, float h = 1f, bool selected = false) =>
				Items.Add(new Item { Label = label, Run = run, Col = col, Row = row, Enabled = enabled, W = w, H = h, Selected = selected });

			public void AddText(string label, int col, int row, float w = 1f, float h = 1f, bool center = false) =>
				Items.Add(new Item { Label = label, Col = col, Row = row, W = w, H = h, Plain = true, Enabled = false, Center = center });

			public void AddSwatch(Color color, Action run, int col, int row, bool selected, string label = "") =>
				Items.Add(new Item { Label = label, Run = run, Col = col, Row = row, Enabled = true, Tint = color, Selected = selected });
		}

		public Func<Page> Content;
		public Func<bool> WantVisible;
		public Func<Transform> Head;
		public float Distance = 1.1f;
		public float Drop = 0.1f;
		/// <summary>Lets the left controller's primary button open and close an in-front panel.</summary>
		public bool ToggleWithX;
		public Func<Transform> Anchor;
		public bool Open { get; private set; }

		public bool Visible => this.visible;

		Placement placement;
		Transform root;
		Transform owner;
		Transform leftHand, rightHand;
		float cell = 64f, scale = 0.0006f;
		Canvas canvas;
		BoxCollider hitBox;
		RectTransform background;
		Text titleText;
		Text headerText;
		bool needLayout = true;
		string signature = "";
		bool visible;
		bool placed;
		float nextCheck;
		Vector2 size = new Vector2(100f, 100f);
		Vector3 wristPosition = new Vector3(0f, 0.03f, -0.13f);
		Quaternion wristRotation = Quaternion.Euler(60f, 0f, 0f);
		InputAction toggle;
		/// <summary>
		/// Shared by every menu. It records the frame of the last click on any panel.
		/// </summary>
		static int clickFrame = -1;
		static readonly List<VrMenu> menus = new List<VrMenu>();
		readonly List<Hand> hands = new List<Hand>();
		struct Hand
		{
			public Transform T;
			public InputAction Press;
			public bool Armed;
		}

		/// <summary>
		/// True on the frame a panel took a click, so other trigger handlers can skip that press.
		/// </summary>
		public static bool ConsumedClick => clickFrame == Time.frameCount;

		public static VrMenu Create(string name, Placement placement, Transform leftHand,
			Transform rightHand, Transform host, float cell, float scale)
		{
			VrMenu menu = new GameObject(name).AddComponent<VrMenu>();
			menu.Build(placement, leftHand, rightHand, host, cell, scale);
			return menu;
		}

		readonly List<Button> buttons = new List<Button>();
		readonly List<GameObject> built = new List<GameObject>();

		void Build(Placement place, Transform left, Transform right, Transform host, float cellPx, float metersPerPixel)
		{
			menus.Add(this);
			placement = place;
			leftHand = left; rightHand = right;
			owner = place == Placement.Wrist ? host : null;
			cell = cellPx;
			scale = metersPerPixel;
			root = new GameObject("Panel", typeof(RectTransform)).transform;
			if (place == Placement.Wrist && host)
			{
				root.SetParent(host, false);
				root.localPosition = wristPosition;
				root.localRotation = wristRotation;
			}
			else root.SetParent(transform, false);
			root.localScale = Vector3.one * scale;

			canvas = root.gameObject.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.WorldSpace;
			/* No GraphicRaycaster: the hands are read against this box instead. */
			hitBox = root.gameObject.AddComponent<BoxCollider>();
			// A trigger, so it pushes no bodies. Collider.Raycast tests this collider alone.
			hitBox.isTrigger = true;

			/* Pivot 0.5 with an explicit 0.5,0.5 anchor, same as the centring helper. */
			background = AddImage(root, "Background", Vector2.zero, size, new Color(0.08f, 0.09f, 0.11f, 0.94f)).rectTransform;
			titleText = AddLabel(root, "Title", Vector2.zero, size, "", 30, Color.white);
			headerText = AddLabel(root, "Header", Vector2.zero, size, "", 16, new Color(0.7f, 0.85f, 1f));

			foreach (Transform hand in new[] { left, right })
			{
				InputAction press = new InputAction("Press", InputActionType.Button, binding: hand == left
					? "<XRController>{LeftHand}/{TriggerButton}" : "<XRController>{RightHand}/{TriggerButton}");
				press.Enable();
				hands.Add(new Hand { T = hand, Press = press, Armed = true });
			}
			if (place == Placement.InFront)
			{
				toggle = new InputAction("Menu", InputActionType.Button, binding: "<XRController>{LeftHand}/{PrimaryButton}");
				toggle.Enable();
			}
			// Starts hidden. Update activates it on the first frame it should show.
			root.gameObject.SetActive(false);
		}

		void OnDestroy()
		{
			menus.Remove(this);
			toggle?.Dispose();
			foreach (Hand hand in hands) hand.Press?.Dispose();
		}

		public void SetOpen(bool open)
		{
			if (open == Open) return;
			Open = open;
			/* So opening places it afresh in front of the head. */
			if (open) placed = false;
		}

		public void AttachTo(Transform parent, Vector3 localPosition, Quaternion localRotation)
		{
			if (root.parent != parent) root.SetParent(parent, false);
			root.localPosition = localPosition;
			root.localRotation = localRotation;
		}

		void Update()
		{
			if (!root) return;
			// The toggle action exists only for InFront panels, and this placement check comes
			// before it is used.
			if (placement == Placement.InFront && ToggleWithX && toggle.WasPressedThisFrame()) SetOpen(!Open);
			// Only an in-front panel with the toggle turned on waits for Open. Other panels show
			// whenever WantVisible allows.
			bool show = (placement == Placement.InFront && ToggleWithX ? Open : true) && (WantVisible == null || WantVisible());
			if (show != visible)
			{
				visible = show;
				root.gameObject.SetActive(visible);
				// Forces a content check on the first frame the panel is shown.
				nextCheck = 0f;
				if (visible && placement == Placement.InFront) placed = false;
			}
			if (!visible) return;
			/* Content() allocates a page every time it is asked: look four times a second,
			 * rebuild only when the page actually looks different, always rebuild on request. */
			if (Time.unscaledTime >= nextCheck || needLayout)
			{
				nextCheck = Time.unscaledTime + 0.25f;
				Page page = Content != null ? Content() : null;
				if (page != null)
				{
					string sig = Signature(page);
					if (sig != signature || needLayout)
					{
						signature = sig;
						needLayout = false;
						Layout(page);
					}
					if (headerText && headerText.text != page.Header) headerText.text = page.Header;
				}
			}
			if (placement == Placement.InFront) KeepInFront();
			ReadHands();
		}

		/// <summary>Puts the panel in front of the head, a little below eye level, when it opens
		/// or when the head has wandered off from it. The distance scales with the player.</summary>
		void KeepInFront()
		{
			Transform head = Head != null ? Head() : null;
			if (!head) return;
			// Re-placed only when the head is more than 2.4 units times the player's scale from the
			// panel, so small head turns leave it still.
			if (placed && Vector3.Distance(head.position, root.position) <= 2.4f * Mathf.Max(0.01f, head.lossyScale.y)) return;
			placed = true;
			// With a player scale of 2, the panel sits 2.2 ahead and 0.2 below. The clamp keeps a
			// zero scale from collapsing it.
			float bodyScale = Mathf.Max(0.01f, head.lossyScale.y);
			Vector3 forward = head.forward;
			forward.y = 0f;
			// When looking straight up or down the flattened forward is near zero, so the
			// flattened head up gives the facing instead.
			if (forward.sqrMagnitude < 1e-4f) forward = head.up;
			forward.y = 0f;
			forward.Normalize();
			Transform parent = Anchor != null ? Anchor() : null;
			root.SetParent(parent ? parent : transform, true);
			root.SetPositionAndRotation(head.position + forward * Distance * bodyScale
				+ Vector3.down * Drop * bodyScale, Quaternion.LookRotation(forward, Vector3.up));
			// Divided by the parent's scale so the world size is scale × bodyScale whatever the
			// panel is anchored to.
			root.localScale = Vector3.one * scale * bodyScale
				/ Mathf.Max(0.01f, root.parent.lossyScale.y);
		}

		void ReadHands()
		{
			int hot = -1;
			for (int i = 0; i < hands.Count; i++)
			{
				Hand hand = hands[i];
				// The hand wearing a wrist panel cannot point at or poke its own panel.
				if (!hand.T || hand.T == owner) continue;
				Ray ray = new Ray(hand.T.position, hand.T.forward);
				bool hitQuad = hitBox.Raycast(ray, out RaycastHit hit, 3f);
				// A nearer open panel on the same beam hides this one, unless it is worn by this hand.
				foreach (VrMenu other in menus)
					if (hitQuad && other != this && other.visible && other.owner != hand.T && other.hitBox.Raycast(ray, out _, hit.distance)) hitQuad = false;
				Vector2 plane = default;
				if (hitQuad)
				{
					// Hit points go into canvas units, the same space as the button rects.
					Vector3 local = root.InverseTransformPoint(hit.point);
					plane = new Vector2(local.x, local.y);
					int over = ButtonAt(plane);
					if (over >= 0) hot = over;
				}
				/* A trigger press while pointing at the panel clicks what the beam is over. */
				if (hitQuad && hand.Press.WasPressedThisFrame())
				{
					clickFrame = Time.frameCount;
					Click(plane);
				}
				/* A finger pressing into the panel clicks what it touches, once per push. */
				Vector3 tip = root.InverseTransformPoint(hand.T.TransformPoint(PokeTip));
				// Metre distances become panel units. At scale 0.0006, front is about 13, back 50
				// and reach 58.
				float front = 0.008f / Mathf.Max(1e-5f, scale);
				float back = 0.03f / Mathf.Max(1e-5f, scale);
				float reach = 0.035f / Mathf.Max(1e-5f, scale);
				Vector2 tipPlane = new Vector2(tip.x, tip.y);
				int under = ButtonAt(tipPlane);
				// A touch counts from just in front of the surface to slightly behind it.
				if (under >= 0 && tip.z > -front && tip.z < reach)
				{
					hot = under;
					if (hand.Armed)
					{
						hand.Armed = false;
						clickFrame = Time.frameCount;
						Click(tipPlane);
					}
				}
				else if (tip.z < -back || under < 0) hand.Armed = true;
				// Hand is a struct, so the copy must be written back or the Armed change is lost.
				hands[i] = hand;
			}
			for (int i = 0; i < buttons.Count; i++)
			{
				Button button = buttons[i];
				if (!button.Image) continue;
				// Only the last hand over a button sets the highlight, and disabled buttons never
				// light up.
				button.Image.color = i == hot && button.Enabled ? Color.Lerp(button.BaseColor, Color.white, 0.28f) : button.BaseColor;
			}
		}

		int ButtonAt(Vector2 p)
		{
			for (int i = 0; i < buttons.Count; i++)
			{
				Button b = buttons[i];
				/* Enabled or not: a disabled button still claims its spot. */
				if (b.Rect.Contains(p) && buttons[i].Run != null) return i;
			}
			return -1;
		}

		void Click(Vector2 p)
		{
			int i = ButtonAt(p);
			if (i < 0 || !buttons[i].Enabled) return;
			// A throwing action is logged, so the other hand and the highlight loop still run.
			try { buttons[i].Run(); }
			catch (Exception e) { Debug.LogException(e, this); }
			nextCheck = 0f; /* pick up what the click changed */
		}

		static string Signature(Page page)
		{
			StringBuilder sb = new StringBuilder();
			// Header is left out of the signature. It is updated in place above without a rebuild.
			sb.Append(page.Title).Append('|').Append(page.Cols).Append('x').Append(page.Rows).Append('|').Append(page.HeaderLines).Append('\n');
			foreach (Item item in page.Items)
				sb.Append(item.Label).Append('|').Append(item.Enabled ? '1' : '0').Append(item.Selected ? 's' : '-')
					.Append(item.Plain ? 'p' : '-').Append('|').Append(item.Col).Append(',').Append(item.Row).Append(',')
					.Append(item.W).Append(',').Append(item.H).Append(item.Icon ? 'i' : '-')
					.Append(item.Tint.HasValue ? ColorUtility.ToHtmlStringRGB(item.Tint.Value) : "").Append('\n');
			return sb.ToString();
		}

		void Layout(Page page)
		{
			// Destroy takes effect at the end of the frame, so the old objects linger beside the
			// new ones until then.
			foreach (GameObject go in built) Destroy(go);
			built.Clear();
			buttons.Clear();
			const float margin = 14f;
			float titleH = string.IsNullOrEmpty(page.Title) ? 0f : 40f;
			/* Space for the line even when this page has nothing to say on it, so a page
			 * that does never leaves its buttons a line higher than one that doesn't. */
			float headerH = page.HeaderLines > 0 ? 8f + 22f * page.HeaderLines : 0f;
			// With cell 64, 3×2 cells, a title and one header line: width 3·64+28 = 220, height
			// 40+30+128+28 = 226.
			float width = page.Cols * cell + margin * 2f;
			float height = titleH + headerH + page.Rows * cell + margin * 2f;
			size = new Vector2(width, height);
			((RectTransform)root).sizeDelta = size;
			// One unit deep before scaling, so the box is a thin slab over the panel face.
			hitBox.size = new Vector3(width, height, 1f);
			background.sizeDelta = size;
			float top = height / 2f - margin;
			SetRect(titleText.rectTransform, new Vector2(0f, top - titleH / 2f), new Vector2(width - margin * 2f, titleH));
			titleText.text = page.Title;
			SetRect(headerText.rectTransform, new Vector2(0f, top - titleH - headerH / 2f), new Vector2(width - margin * 2f, headerH));
			headerText.text = page.Header;
			float rowsTop = top - titleH - headerH;
			// The first column starts one margin in from the panel's left edge.
			float left = -width / 2f + margin;
			foreach (Item item in page.Items)
			{
				float w = (item.W > 0 ? item.W : 1f) * cell;
				float h = (item.H > 0 ? item.H : 1f) * cell;
				float cx = left + item.Col * cell + w / 2f;
				float cy = rowsTop - item.Row * cell - h / 2f;
				Vector2 centre = new Vector2(cx, cy);
				// A 4-unit gap separates neighbouring cells.
				Vector2 cellSize = new Vector2(w - 4f, h - 4f);
				if (item.Plain)
				{
					/* A notice, not a button: just a label. */
					Text label = AddLabel(root, "Label", centre, cellSize - Vector2.one * 8f,
						item.Label, 22, item.Enabled || item.Plain ? Color.white : new Color(1f, 1f, 1f, 0.45f), true);
					if (item.Plain) label.alignment = item.Center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
					built.Add(label.gameObject);
					continue;
				}
				Color color = item.Tint ?? (item.Enabled
					? (item.Selected ? new Color(0.20f, 0.58f, 0.36f, 1f) : new Color(0.20f, 0.42f, 0.70f, 1f))
					: new Color(0.25f, 0.27f, 0.30f, 1f));
				if (item.Selected && item.Tint != null)
				{
					/* Selected swatches get a white outline. */
					built.Add(AddImage(root, "Outline", centre, cellSize + Vector2.one * 8f, Color.white).gameObject);
				}
				Image image = AddImage(root, "Button " + item.Label, centre, cellSize, color);
				built.Add(image.gameObject);
				buttons.Add(new Button
				{
					Rect = new Rect(cx - cellSize.x / 2f, cy - cellSize.y / 2f, cellSize.x, cellSize.y),
					Run = item.Run ?? (() => { }),
					Enabled = item.Enabled,
					Image = image,
					BaseColor = color
				});
				if (item.Icon)
				{
					/* The icon takes the cell, with a small name line under it when there is a label. */
					float captionH = string.IsNullOrEmpty(item.Label) ? 0f : 20f;
					Vector2 iconSize = new Vector2(cellSize.x - 8f, cellSize.y - 8f - captionH);
					GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
					iconGo.transform.SetParent(root, false);
					SetRect((RectTransform)iconGo.transform, new Vector2(cx, cy + captionH / 2f), iconSize);
					RawImage raw = iconGo.GetComponent<RawImage>();
					raw.texture = item.Icon;
					raw.raycastTarget = false;
					built.Add(iconGo);
					if (captionH > 0f)
					{
						built.Add(AddLabel(root, "Label", new Vector2(cx, cy - cellSize.y / 2f + captionH / 2f + 2f),
							new Vector2(cellSize.x - 4f, captionH),
							item.Label, 13, item.Enabled ? Color.white : new Color(1f, 1f, 1f, 0.45f), true).gameObject);
					}
				}
				else
				{
					/* Auto-fit inside the cell so long names don't spill into the row below. */
					Text label = AddLabel(root, "Label", centre, cellSize - Vector2.one * 8f,
						item.Label, 22, item.Enabled || item.Plain ? Color.white : new Color(1f, 1f, 1f, 0.45f), true);
					built.Add(label.gameObject);
				}
			}
		}

		static void SetRect(RectTransform rt, Vector2 position, Vector2 size)
		{
			rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = position;
			rt.sizeDelta = size;
		}

		static Image AddImage(Transform parent, string name, Vector2 pos, Vector2 size, Color color)
		{
			GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
			go.transform.SetParent(parent, false);
			SetRect((RectTransform)go.transform, pos, size);
			Image image = go.GetComponent<Image>();
			image.color = color;
			image.raycastTarget = false;
			return image;
		}

		static Text AddLabel(Transform parent, string name, Vector2 pos, Vector2 size, string text, int fontSize, Color color, bool fit = false)
		{
			GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
			go.transform.SetParent(parent, false);
			SetRect((RectTransform)go.transform, pos, size);
			Text label = go.GetComponent<Text>();
			label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
			label.text = text;
			label.fontSize = fontSize;
			label.alignment = TextAnchor.MiddleCenter;
			label.color = color;
			label.raycastTarget = false;
			label.horizontalOverflow = HorizontalWrapMode.Wrap;
			// Text that still does not fit after best-fit is cut off rather than spilling out of
			// its cell.
			label.verticalOverflow = VerticalWrapMode.Truncate;
			if (fit)
			{
				label.resizeTextForBestFit = true;
				label.resizeTextMinSize = 8;
				label.resizeTextMaxSize = fontSize;
			}
			return label;
		}
	}
}
