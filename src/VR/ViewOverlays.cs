using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.UI;
using UnityEngine;

namespace SulfurVR.VR
{
	/// <summary>
	/// Full-view overlays, placed every frame at the head pose in front of the eyes:
	///   FADE. the game's fullscreen blacks. The mod registers the game's fade Graphics, which
	///         are culled here so they never draw flat, and their combined alpha is copied onto
	///         a black quad in front of the eyes (or the body-follow fade, whichever is darker).
	///   RING. the speed vignette: while the view moves or turns, a black ring narrows the
	///         field of view. It closes quickly and opens slowly; its size depends on the
	///         configured vignette level.
	///   HURT. a red ring that flashes on damage and pulses while health is low.
	///   CHARM. a pulsing ring in the charm-pull colour.
	/// </summary>
	[DefaultExecutionOrder(10020)]
	internal sealed class ViewOverlays : MonoBehaviour
	{
		/// <summary>
		/// Overlays sit this far in front of the eyes. A ring's scale is Distance ×
		/// tan(half-angle), so its unit inner radius lands at that angle from the view axis.
		/// </summary>
		const float Distance = 10f;

		public static ViewOverlays Instance { get; private set; }

		/// <summary>
		/// Sorting orders set in Awake put the vignette (32005) over hurt (32004) over charm
		/// (32003), with the fade (31990) below all three.
		/// </summary>
		Transform fade, ring, hurt, charm;
		MeshRenderer ringMr, hurtMr, charmMr;
		Material fadeMat, ringMat, hurtMat, charmMat;

		float hitFlash, hurtAlpha;   // seconds-of-flash eased away; the displayed red level
		float charmAlpha;            // the charm-pull strobe
		float fadeAlpha;             // the game's fullscreen black (0 transparent .. 1 opaque)
		float vignette;              // displayed 0..1
		/// <summary>
		/// Unscaled time until which the vignette is held at full depth; set by the "vignette" dev
		/// command.
		/// </summary>
		float forcedUntil;

		/// <summary>Hides the vignette and/or the effect rings for a spectator pass. No-op
		/// while this overlay's startup has not run.</summary>
		public void SetSpectatorPass(bool hideVignette, bool hideEffects)
		{
			if (ringMr != null) ringMr.forceRenderingOff = hideVignette;
			if (hurtMr != null) hurtMr.forceRenderingOff = hideEffects;
			if (charmMr != null) charmMr.forceRenderingOff = hideEffects;
		}

		void Awake()
		{
			Instance = this;
			int layer = VRUI.PanelLayer;
			fadeMat = Overlay("SulfurVR Fade");
			// A 120-unit square at distance 10 reaches far past the edge of view, so the black
			// covers the whole field.
			fade = Part("SulfurVR Fade", Quad(60f), fadeMat, layer, 31990);
			ringMat = Overlay("SulfurVR Vignette");
			ring = Part("SulfurVR Vignette", Ring(), ringMat, layer, 32005, out ringMr);
			hurtMat = Overlay("SulfurVR Hurt");
			hurt = Part("SulfurVR Hurt", Ring(), hurtMat, layer, 32004, out hurtMr);
			charmMat = Overlay("SulfurVR Charm");
			charm = Part("SulfurVR Charm", Ring(), charmMat, layer, 32003, out charmMr);
			DevCommands.Register("vignette", a =>
			{
				// First argument is the duration in seconds (default 3); an optional second names
				// a level, matched case-insensitively.
				forcedUntil = Time.unscaledTime + (a.Length > 0 ? float.Parse(a[0]) : 3f);
				if (a.Length > 1) VRConfig.Vignette.Value = (VignetteLevel)Enum.Parse(typeof(VignetteLevel), a[1], true);
				return $"vignette forced, level {VRConfig.Vignette.Value}";
			});
		}

		static Material Overlay(string name)
		{
			// Alpha starts at 0; Place writes the real colour every frame a part is shown.
			var mat = new Material(Shader.Find("UI/Default"))
			{
				name = name,
				color = new Color(0, 0, 0, 0),
				renderQueue = 3000,
			};
			// Z-test mode 8 is CompareFunction.Always, so the overlay draws over world geometry
			// however close it is.
			mat.SetInt("unity_GUIZTestMode", 8);
			mat.hideFlags = HideFlags.HideAndDontSave;
			return mat;
		}

		/// <summary>A head-locked overlay part: its own mesh, layer, sorting order and material.</summary>
		static Transform Part(string name, Mesh mesh, Material mat, int layer, int order)
			=> Part(name, mesh, mat, layer, order, out _);

		static Transform Part(string name, Mesh mesh, Material mat, int layer, int order, out MeshRenderer mr)
		{
			var go = new GameObject(name) { layer = layer };
			// Parts outlive scene loads, so one set serves the whole session.
			DontDestroyOnLoad(go);
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
			mr.sortingOrder = order;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
			// Parts start hidden; Place activates each one only while its alpha exceeds 0.003.
			go.SetActive(false);
			return go.transform;
		}

		// ------------------------------------------------------------------ mirror: game fade graphics

		// The game's fullscreen fade graphics, registered by the mod. Each frame their visible
		// alpha (colour alpha × CanvasRenderer alpha × inherited alpha) is read; the strongest
		// active one drives the fade quad.
		readonly List<UnityEngine.UI.Graphic> gameFades = new List<UnityEngine.UI.Graphic>();

		/// <summary>Track a game-menu Graphic whose alpha the view fade follows.</summary>
		public void AddGameFade(UnityEngine.UI.Graphic g)
		{
			// Null and duplicate registrations are ignored, so each graphic counts once.
			if (g == null || gameFades.Contains(g)) return;
			gameFades.Add(g);
			Plugin.Log.LogInfo($"View fade follows {DevCommands.PathOf(g.transform)}.");
		}

		void LateUpdate()
		{
			float a = 0f;
			// Cull the game's fade graphics so they never draw flat; they keep running, so their
			// alpha stays readable.
			gameFades.RemoveAll(g => g == null);
			foreach (var g in gameFades)
			{
				var cr = g.canvasRenderer;
				// Culling stops the flat draw without disabling the graphic, so isActiveAndEnabled
				// and the alpha below still follow the game.
				if (!cr.cull) cr.cull = true;
				if (!g.isActiveAndEnabled) continue;
				// Example: colour alpha 1, renderer alpha 0.5, inherited 0.8 gives 0.4. With no
				// active fades the result is 0.
				a = Mathf.Max(a, g.color.a * cr.GetAlpha() * cr.GetInheritedAlpha());
			}
			fadeAlpha = a;

			UpdateVignette();
			UpdateHurt();
			UpdateCharm();
		}

		/// <summary>Charm-pull strobe: the pull's tint, pulsing slowly, scaled by the
		/// screen-effects level.</summary>
		void UpdateCharm()
		{
			var level = VRConfig.ScreenEffects.Value;
			float tint = XRBoot.Active && level != EffectsLevel.Off ? Hands.CharmPull.Tint : 0f;
			// Pulse swings 0.8..1.0 at 0.6 Hz. Peak alpha is 0.3 at full tint, 0.18 when Reduced.
			float pulse = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * 0.6f);
			charmAlpha = tint * 0.3f * pulse * (level == EffectsLevel.Reduced ? 0.6f : 1f);
		}

		// ------------------------------------------------------------------ hurt + heartbeat: player health

		/// <summary>Player health overlay: red flash on a health drop (haptics too), then a
		/// heartbeat-paced red pulse while health is at or below a quarter, faster as health
		/// drops.</summary>
		float lastHealth = -1f;

		void UpdateHurt()
		{
			var unit = StaticInstance<GameManager>.Instance?.PlayerUnit;

			var level = VRConfig.ScreenEffects.Value;
			float dt = Time.unscaledDeltaTime;
			float bleed = 0f;
			if (unit != null && XRBoot.Active)
			{
				float hp = unit.normalizedHealth;
				// A lastHealth of -1 means no baseline yet, so a newly found unit never flashes.
				// Drops of 0.004 or less are ignored.
				if (lastHealth >= 0f && hp < lastHealth - 0.004f && level == EffectsLevel.Full)
				{
					// Example: a drop from 0.8 to 0.6 adds 0.45 + 0.8, clamped to 1. A drop of
					// 0.05 adds 0.65.
					hitFlash = Mathf.Min(1f, hitFlash + 0.45f + (lastHealth - hp) * 4f);
					SteamVRInput.Haptic(true, 0.08f, 0.6f, 70f, true);
					SteamVRInput.Haptic(false, 0.08f, 0.6f, 70f, true);
				}
				lastHealth = hp;

				if (hp <= 0.25f && unit.UnitState != UnitState.Dead && level != EffectsLevel.Off)
				{
					// 150 bpm at zero health, easing to 85 bpm at a quarter. Cubing the sine
					// sharpens each beat.
					float bpm = Mathf.Lerp(150f, 85f, hp / 0.25f);
					float lub = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * bpm / 60f), 3f);
					// The floor keeps the tint visible between beats.
					bleed = (0.25f + 0.25f * lub) * (level == EffectsLevel.Reduced ? 0.6f : 1f);
				}
			}
			else lastHealth = -1f;

			// A full flash fades out in 0.45 s, and contributes at most 0.7 alpha.
			hitFlash = Mathf.MoveTowards(hitFlash, 0f, dt / 0.45f);
			hurtAlpha = Mathf.Max(hitFlash * 0.7f, bleed);
		}

		// ------------------------------------------------------------------ speed vignette: body velocity and turning

		// Body velocity and yaw rate: EMA-filtered from the anchor pose. Attack and release
		// times are asymmetric: the vignette closes quickly and opens slowly.
		const float VelTau = 0.10f, YawTau = 0.10f, AttackTau = 0.15f, ReleaseTau = 0.6f;

		bool measuring;
		Vector3 lastPos, vel;
		float lastYaw, yawRate;

		/// <summary>The current 0..1 alpha of the game's fullscreen fade.</summary>
		public float GameFade => fadeAlpha;

		/// <summary>
		/// Frame-rate independent EMA weight. dt equal to tau gives 0.63; at 90 Hz (dt ≈ 0.011)
		/// with tau 0.1 it gives about 0.105.
		/// </summary>
		static float Blend(float dt, float tau) => 1f - Mathf.Exp(-dt / tau);

		/// <summary>0 below <paramref name="start"/>, smooth to 1 at <paramref name="full"/>.</summary>
		static float Knee(float x, float start, float full)
		{
			// full must differ from start. Example: Knee(3.2, 0.4, 6) has t = 0.5 and returns 0.5.
			float t = Mathf.Clamp01((x - start) / (full - start));
			return t * t * (3f - 2f * t);
		}

		void UpdateVignette()
		{
			float dt = Time.unscaledDeltaTime;
			var gm = StaticInstance<GameManager>.Instance;
			var player = gm != null ? gm.PlayerScript : null;
			// Only during live gameplay; a frozen time scale or a long frame suspends measuring.
			bool active = XRBoot.Active && player != null && gm.gameState == GameState.Playing
				&& !Cinema.Active && Time.timeScale > 0.01f && dt < 0.1f;

			float target = 0f;
			if (active && HeadRig.HasPose)
			{
				Vector3 p = HeadRig.AnchorPosition;
				float yaw = HeadRig.AnchorYaw.eulerAngles.y;
				// The first sample seeds the previous pose, so velocity starts at zero instead of
				// jumping from a stale position.
				if (!measuring)
				{
					measuring = true;
					lastPos = p;
					lastYaw = yaw;
					vel = Vector3.zero;
					yawRate = 0f;
				}

				// The dt floor avoids a division by zero on a zero-length frame.
				Vector3 rawVel = (p - lastPos) / Mathf.Max(dt, 1e-4f);
				// DeltaAngle takes the short way round, so 359° to 1° reads as +2°.
				float rawYaw = Mathf.DeltaAngle(lastYaw, yaw) / Mathf.Max(dt, 1e-4f);
				lastPos = p;
				lastYaw = yaw;

				// Implausible spikes (a teleport, a pose hiccup) reset rather than drag the
				// filtered value.
				if (rawVel.sqrMagnitude > 1600f || Mathf.Abs(rawYaw) > 600f)
				{
					vel = Vector3.zero;
					yawRate = 0f;
				}
				else
				{
					vel += (rawVel - vel) * Blend(dt, VelTau);
					yawRate += (rawYaw - yawRate) * Blend(dt, YawTau);
				}

				// Horizontal speed, vertical speed and yaw rate each ramp in above a threshold;
				// the strongest one drives the vignette.
				float px = Knee(new Vector2(vel.x, vel.z).magnitude, 0.4f, 6f);
				float py = Knee(Mathf.Abs(vel.y), 2.5f, 9f);
				float pyaw = Knee(Mathf.Abs(yawRate), 15f, 120f);
				target = Mathf.Max(px, Mathf.Max(py, pyaw));
			}
			else
			{
				measuring = false;
			}

			// The level sets the hole size; strength is all or nothing.
			float strength = VRConfig.Vignette.Value == VignetteLevel.Off ? 0f : 1f;

			// Forcing overrides even the Off level.
			if (Time.unscaledTime < forcedUntil) { target = 1f; strength = 1f; }

			float wanted = target * strength;
			// Closing uses tau 0.15 s and opening 0.6 s.
			vignette += (wanted - vignette) * Blend(Mathf.Max(dt, 0.0001f), wanted > vignette ? AttackTau : ReleaseTau);
			// Snaps the asymptotic tail to exactly zero once nothing is wanted.
			if (wanted <= 0f && vignette < 0.003f) vignette = 0f;
		}

		/// <summary>Half-angle of the clear hole at full vignette depth, by vignette level.</summary>
		static float MinHalfAngle() => VRConfig.Vignette.Value switch
		{
			VignetteLevel.Medium => 36f,
			VignetteLevel.Strong => 27f,
			_ => 46f,
		};

		// ------------------------------------------------------------------ placement

		public void Place()
		{
			// Without a head pose the parts keep their previous placement and visibility.
			if (!HeadRig.HasPose) return;

			// All overlays sit at the eyes, facing along the head's view.
			Vector3 eyes = HeadRig.HeadWorldPosition;
			Quaternion headRot = HeadRig.HeadWorldRotation;
			Vector3 pos = eyes + headRot * new Vector3(0, 0, Distance);

			// FADE: the greater of the game black and the body-follow fade.
			float fadeLevel = Mathf.Max(fadeAlpha, BodyFollow.ViewFade);
			bool fadeShown = fadeLevel > 0.003f;
			if (fade.gameObject.activeSelf != fadeShown) fade.gameObject.SetActive(fadeShown);
			if (fadeShown)
			{
				fade.SetPositionAndRotation(pos, headRot);
				fadeMat.color = new Color(0f, 0f, 0f, fadeLevel);
			}

			// HURT RING: red, alpha-blended, at a 40-degree half-angle.
			bool hurtShown = hurtAlpha > 0.003f;
			if (hurt.gameObject.activeSelf != hurtShown) hurt.gameObject.SetActive(hurtShown);
			if (hurtShown)
			{
				// 10 × tan 40° ≈ 8.39.
				float s = Distance * Mathf.Tan(40f * Mathf.Deg2Rad);
				hurt.SetPositionAndRotation(pos, headRot);
				hurt.localScale = new Vector3(s, s, 1f);
				hurtMat.color = new Color(0.55f, 0.02f, 0.02f, hurtAlpha);
			}

			// CHARM STROBE: a ring at a 35-degree half-angle in the charm-pull colour.
			bool charmShown = charmAlpha > 0.003f;
			if (charm.gameObject.activeSelf != charmShown) charm.gameObject.SetActive(charmShown);
			if (charmShown)
			{
				float s = Distance * Mathf.Tan(35f * Mathf.Deg2Rad);
				charm.SetPositionAndRotation(pos, headRot);
				charm.localScale = new Vector3(s, s, 1f);
				var c = Hands.CharmPull.Colour;
				charmMat.color = new Color(c.r, c.g, c.b, charmAlpha);
			}

			// VIGNETTE: the hole narrows from 65 degrees toward the level's half-angle.
			bool ringShown = vignette > 0.003f;
			if (ring.gameObject.activeSelf != ringShown) ring.gameObject.SetActive(ringShown);
			if (ringShown)
			{
				// Example: Medium at vignette 0.5 gives a half-angle of 50.5°.
				float half = Mathf.Lerp(65f, MinHalfAngle(), vignette);
				float s = Distance * Mathf.Tan(half * Mathf.Deg2Rad);
				ring.SetPositionAndRotation(pos, headRot);
				ring.localScale = new Vector3(s, s, 1f);
				// Full ring alpha is reached at a vignette of 0.2.
				ringMat.color = new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, vignette / 0.2f));
			}
		}

		static Mesh Quad(float half) => new Mesh
		{
			name = "SulfurVR Fade",
			vertices = new[]
			{
				new Vector3(-half, -half, 0), new Vector3(-half, half, 0),
				new Vector3(half, half, 0), new Vector3(half, -half, 0),
			},
			colors = new[] { Color.white, Color.white, Color.white, Color.white },
			uv = new Vector2[4],
			triangles = new[] { 0, 1, 2, 0, 2, 3 },
			// Bounds in LOCAL space: the renderer culls the mesh by it, and the object transform
			// supplies the scale.
			bounds = new Bounds(Vector3.zero, Vector3.one * 200f),
			hideFlags = HideFlags.HideAndDontSave,
		};

		static Mesh Ring()
		{
			// Unit inner radius: clear inside, a soft edge out to 1.7, then solid far outward.
			float[] radii = { 1.0f, 1.7f, 40f };
			float[] alphas = { 0f, 1f, 1f };
			int seg = 64;
			var verts = new Vector3[seg * radii.Length];
			var cols = new Color[verts.Length];
			for (int r = 0; r < radii.Length; r++)
				for (int i = 0; i < seg; i++)
				{
					float ang = i * Mathf.PI * 2f / seg;
					verts[r * seg + i] = new Vector3(Mathf.Cos(ang) * radii[r], Mathf.Sin(ang) * radii[r], 0f);
					cols[r * seg + i] = new Color(1f, 1f, 1f, alphas[r]);
				}
			// 2 bands × 64 segments × 2 triangles × 3 indices gives 768 entries.
			var tris = new int[(radii.Length - 1) * seg * 6];
			int t = 0;
			for (int r = 0; r < radii.Length - 1; r++)
				for (int i = 0; i < seg; i++)
				{
					// The modulo joins the last segment back to vertex 0, closing the loop.
					int a = r * seg + i, b = r * seg + (i + 1) % seg;
					int a2 = a + seg, b2 = b + seg;
					tris[t++] = a; tris[t++] = a2; tris[t++] = b;
					tris[t++] = b; tris[t++] = a2; tris[t++] = b2;
				}
			return new Mesh
			{
				name = "SulfurVR Vignette",
				vertices = verts,
				colors = cols,
				uv = new Vector2[verts.Length],
				triangles = tris,
				bounds = new Bounds(Vector3.zero, Vector3.one * 200f),
				hideFlags = HideFlags.HideAndDontSave,
			};
		}
	}
}
