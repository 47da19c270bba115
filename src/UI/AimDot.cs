using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurVR.UI
{
	/// <summary>
	/// Aim helper: a camera-facing bullseye at the firing ray's impact, plus an optional
	/// firing laser along the same ray. Both only while a firing weapon is held with the
	/// helper on and the play HUD shown. Drawn in the UI panel layer.
	/// </summary>
	internal sealed class AimDot : MonoBehaviour
	{
		public static AimDot Instance { get; private set; }

		/// <summary>
		/// Hits beyond 16 per cast are not reported.
		/// </summary>
		private readonly RaycastHit[] hits = new RaycastHit[16];

		private Transform dot;
		private LineRenderer laser;
		// Gun-in-wall state: while the gun is blocked by a wall the dot moves to the contact
		// point and the laser is hidden.
		private bool wallShown;               // current verdict, shared by dot and laser
		private bool wallBehindEyes;          // the contact is behind the eyes: the dot hides
		private Vector3 wallPoint;            // contact point while shown
		private Weapon wallWeapon;            // weapon state, for change resets only
		private float wallSince = -1f;        // verdict flip time for the decision hysteresis (-1: none)
		private bool wallFresh = true;        // verdict uncommitted since gear change: commit at once

		void Awake()
		{
			Instance = this;
			int layer = VRUI.PanelLayer;
			var mat = new Material(Shader.Find("UI/Default"))
			{
				name = "SulfurVR Aim Dot",
				mainTexture = DotTexture(),
				renderQueue = 3000,
				hideFlags = HideFlags.HideAndDontSave,
			};
			// Mode 8 is CompareFunction.Always, so the dot draws through geometry.
			mat.SetInt("unity_GUIZTestMode", 8);

			var dotGo = new GameObject("SulfurVR Aim Dot") { layer = layer };
			DontDestroyOnLoad(dotGo);
			dotGo.AddComponent<MeshFilter>().sharedMesh = Quad();
			var mr = dotGo.AddComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
			// Below the view fade's 31990, so a fade covers the dot.
			mr.sortingOrder = 31980;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			dot = dotGo.transform;
			dotGo.SetActive(false);

			// Firing laser: a world-space line from the barrel to the dot. Depth-tested so it
			// reads in 3D.
			var lineGo = new GameObject("SulfurVR Aim Laser") { layer = layer };
			DontDestroyOnLoad(lineGo);
			laser = lineGo.AddComponent<LineRenderer>();
			laser.material = new Material(Shader.Find("UI/Default"));
			laser.material.SetInt("unity_GUIZTestMode", 4); // LessEqual: behind the world is invisible
			laser.startColor = new Color(0.98f, 0.66f, 0.25f, 0.45f);
			laser.endColor = new Color(0.98f, 0.66f, 0.25f, 0.10f);
			laser.startWidth = 0.0025f;
			laser.endWidth = 0.0015f;
			laser.positionCount = 2;
			laser.useWorldSpace = true;
			// One under the dot, so the dot draws over the laser's end.
			laser.sortingOrder = 31979;
			laser.enabled = false;
		}

		public void Place()
		{
			var aim = VRConfig.AimHelp.Value;
			var weapon = SulfurVR.Hands.HandRig.Held as Weapon;
			var player = StaticInstance<GameManager>.Instance?.PlayerScript;
			bool on = aim != AimHelper.Off && !SulfurVR.VR.CleanFrame.HidingPlayHud
				&& weapon != null && !weapon.IsMelee && !(weapon is ThrowableWeapon) && weapon.BarrelTransform != null
				&& player != null
				&& !SulfurVR.Hands.HandRig.HeldInFreeHand && !SulfurVR.Hands.HandRig.AmuletOut
				&& !SulfurVR.VR.Cinema.Active && !VRUI.MenuOpen
				&& !SulfurVR.VR.ComfortPatches.GameHidesHeld(player.equipmentManager);

			// Wall state follows the weapon: a change of weapon, or the helper turning off,
			// starts fresh.
			if (!on || weapon != wallWeapon)
			{
				wallShown = false;
				wallBehindEyes = false;
				wallPoint = default;
				wallSince = -1f;
				wallFresh = true;             // next verdict commits without hysteresis
				wallWeapon = on ? weapon : null;
			}

			if (!on)
			{
				if (dot.gameObject.activeSelf) dot.gameObject.SetActive(false);
				laser.enabled = false;
				return;
			}

			// Both follow the gun barrel along the bent firing ray. The ray ignores the
			// player's own colliders and weapons and reaches at most 40 m.
			var barrel = SulfurVR.Hands.HandRig.FiringBarrelPosition(weapon);
			var aimDir = SulfurVR.Hands.BarrelAssist.Bent(weapon, barrel, SulfurVR.Hands.HandRig.VisibleForward(weapon));
			float maxRange = 40f;
			// The cast reaches 150, but maxRange starts at 40, so only hits nearer than 40 m
			// shorten the ray. RaycastNonAlloc results are unordered, hence the minimum.
			int n = Physics.RaycastNonAlloc(barrel, aimDir, hits, 150f, ~0, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < n; i++)
			{
				var tr = hits[i].collider.transform;
				// IsChildOf also matches the root itself.
				if (tr.IsChildOf(player.transform.root)) continue;
				if (player.weaponsRoot != null && tr.IsChildOf(player.weaponsRoot)) continue;
				if (hits[i].distance < maxRange) maxRange = hits[i].distance;
			}
			var end = barrel + aimDir * maxRange;

			var head = SulfurVR.VR.HeadRig.HeadWorldPosition;
			bool wall = SulfurVR.Hands.GunWall.Blocked(weapon, SulfurVR.Hands.GunWall.SpawnGuess(weapon), out var wallHit, out var behind);
			// When not blocked, the last contact point is kept for a pending flip still showing
			// the wall.
			if (wall) { wallPoint = wallHit; wallBehindEyes = behind; }
			// Hysteresis: a verdict change is committed only after it has persisted for 0.1 s;
			// the contact point still updates every frame.
			if (wallFresh)
			{
				wallShown = wall;             // first verdict after a gear change commits at once
				wallSince = -1f;
				wallFresh = false;
			}
			else if (wall == wallShown) wallSince = -1f;          // back on the committed side: nothing pending
			else if (wallSince < 0f) wallSince = Time.unscaledTime; // flip begins to be timed
			else if (Time.unscaledTime - wallSince >= 0.1f)
			{
				wallShown = wall;             // the new side persisted: commit
				wallSince = -1f;
			}
			bool laserWanted = aim == AimHelper.Laser;
			// A wall contact behind the eyes hides the dot.
			bool dotShown = !wallShown || !wallBehindEyes;
			if (wallShown)
			{
				laserWanted = false;
				end = wallPoint;
				// The direction is taken from the head, so the offset below pulls the dot toward
				// the viewer.
				aimDir = (wallPoint - head).normalized;
			}
			if (dot.gameObject.activeSelf != dotShown) dot.gameObject.SetActive(dotShown);
			laser.enabled = dotShown && laserWanted;
			// The laser is off whenever the dot is hidden.
			if (!dotShown) return;

			// Fixed angular size: the scale grows linearly with the distance from the head.
			var distance = Vector3.Distance(head, end);

			dot.SetPositionAndRotation(end - aimDir * 0.01f, Quaternion.LookRotation(end - head));
			// At 10 m the dot is 0.14 m wide, about 0.8° across at any distance.
			float s = distance * 0.014f;
			dot.localScale = new Vector3(s, s, 1f);

			if (laser.enabled)
			{
				laser.SetPosition(0, barrel);
				laser.SetPosition(1, end);
			}
		}

		private static Mesh Quad() => new Mesh
		{
			name = "SulfurVR Aim Dot",
			vertices = new[]
			{
				new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
				new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0),
			},
			uv = new[]
			{
				new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0),
			},
			colors = new[] { Color.white, Color.white, Color.white, Color.white },
			triangles = new[] { 0, 1, 2, 0, 2, 3 },
			// Bounds in LOCAL space: the renderer culls the mesh by it, and the object transform
			// supplies the scale.
			bounds = new Bounds(Vector3.zero, Vector3.one * 10f),
			hideFlags = HideFlags.HideAndDontSave,
		};

		/// <summary>The bullseye: an orange centre inside a dark band with a feathered outer edge.</summary>
		private static Texture2D DotTexture()
		{
			int res = 64;
			var t = new Texture2D(res, res, TextureFormat.RGBA32, false)
			{
				name = "SulfurVR Aim Dot",
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave,
			};
			var px = new Color32[res * res];
			for (int y = 0; y < res; y++)
			{
				for (int x = 0; x < res; x++)
				{
					float dx = (x + 0.5f) / res - 0.5f, dy = (y + 0.5f) / res - 0.5f;
					// Corner pixels reach about 1.41 and stay clear.
					float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f; // 0 centre .. 1 edge midpoint
					// orange out to 0.42, blending into a dark band from 0.50 to 0.72,
					// then feathered to clear by 0.80.
					var ring = new Color(0.98f, 0.70f, 0.30f, 1f);
					var fill = new Color(0.08f, 0.06f, 0.04f, 0.85f);
					var clear = new Color(0.08f, 0.06f, 0.04f, 0f);
					Color c = r < 0.42f ? ring
						: r < 0.50f ? Color.Lerp(ring, fill, (r - 0.42f) / 0.08f)
						: r < 0.72f ? fill
						: r < 0.80f ? Color.Lerp(fill, clear, (r - 0.72f) / 0.08f)
						: clear;
					px[y * res + x] = c;
				}
			}
			t.SetPixels32(px);
			// No mipmaps; the CPU copy is released once uploaded.
			t.Apply(false, true);
			return t;
		}
	}
}
