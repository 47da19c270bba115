/*
 * WallPull keeps held items or pointer points in front of walls: it sphere-casts from an eye
 * position to each point and gives back one shared fraction of the distance. Each call to its
 * Update eases that fraction from the latest casts, snapping in at once and easing back out only
 * after a short hold. InventoryFeedback is a scene singleton that plays controller haptics, a
 * rate-limited error sound, and text pops plus a quick-slot caption. Delayed pulses and live pops
 * are queued in lists that its own Update drains. The caption and pops sit on a screen-space
 * canvas on the VR UI camera, built lazily the first time one is needed.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Input;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurVR.UI
{
   internal sealed class WallPull
   {
      /// <summary>
      /// Margin keeps points short of the surface they hit, Back is the time constant in seconds
      /// for easing back out, and Hold is how long a snap stays before easing may start.
      /// </summary>
      const float Margin = 0.02f, Back = 0.25f, Hold = 0.2f;
      public const float Radius = 0.032f;
      /// <summary>
      /// One buffer shared by every instance; a cast with more than 16 hits only reports 16 of
      /// them.
      /// </summary>
      static readonly RaycastHit[] Hits = new RaycastHit[16];
      /// <summary>
      /// The mask is cached for one GameManager instance, and maskText is kept only for Note.
      /// </summary>
      static int mask;
      static GameManager maskFor;
      static string maskText = "";
      Collider hit;
      /// <summary>
      /// Fraction of each eye-to-point distance that is kept; 1 means nothing pulls the points in.
      /// </summary>
      public float Ratio { get; private set; } = 1f;
      public float Min { get; private set; } = 1f;
      /// <summary>
      /// Frame of the last Update, so easing back advances at most once per frame.
      /// </summary>
      int frame = -1;
      float heldUntil = -1f;

      /// <summary>
      /// Min is left as it was; only the pull, its blocker and the hold are cleared.
      /// </summary>
      public void Reset()
      {
         Ratio = 1f;
         hit = null;
         heldUntil = -1f;
      }

      // General World and the props on it, minus what is only in the way because a
      // hand is attached. Triggers and dead bodies are not obstacles.
      static int Mask(GameManager gm)
      {
         // The mask is rebuilt only when the GameManager instance changes.
         if (gm == maskFor) return mask;
         maskFor = gm;
         // Starts from the game's geometry layers and adds the prop layers that exist in this
         // build.
         var m = gm.geometryLayer.value;
         foreach (var layer in new[] { "StaticDoodad", "Breakable", "Interactable" })
         {
            var n = LayerMask.NameToLayer(layer);
            if (n >= 0) m |= 1 << n;
         }
         var entities = LayerMask.NameToLayer("Entities");
         var player = LayerMask.NameToLayer("Player");
         if (entities >= 0) m &= ~(1 << entities);
         if (player >= 0) m &= ~(1 << player);
         // Layer 2 is Unity's built-in Ignore Raycast layer.
         m &= ~(1 << 2); // Ignore Raycast
         if (VRUI.PanelLayer >= 0) m &= ~(1 << VRUI.PanelLayer);

         // Unnamed layers are listed by their index so Note still shows them.
         var names = new List<string>();
         for (var i = 0; i < 32; i++)
            if ((m & 1 << i) != 0)
            {
               var s = LayerMask.LayerToName(i);
               names.Add(string.IsNullOrEmpty(s) ? i.ToString() : s);
            }
         maskText = string.Join("/", names);
         return mask = m;
      }

      /// <summary>
      /// True for colliders under the player, the weapons root, the player unit or its rigidbody,
      /// or the hitbox, so the player's own body and gun never count as walls.
      /// </summary>
      static bool Own(Collider c, Player p)
      {
         if (p == null) return false;
         var t = c.transform;
         if (t.IsChildOf(p.transform) || (p.weaponsRoot != null && t.IsChildOf(p.weaponsRoot))
            || c == p.hitboxCollider) return true;
         var u = p.playerUnit;
         return u != null && (t.IsChildOf(u.transform)
            || (c.attachedRigidbody != null && c.attachedRigidbody == u.Rigidbody));
      }

      /// <summary>
      /// Diagnostic text; a Ratio of 0.4 reads "pulled in to 40% of its distance".
      /// </summary>
      public string Note => Ratio > 0.999f
         ? "no wall in the way (checks " + maskText + ")"
         : "pulled in to " + (Ratio * 100f).ToString("0") + "% of its distance by "
            + (hit != null ? hit.name + " [" + LayerMask.LayerToName(hit.gameObject.layer) + "]" : "?")
            + (Ratio <= Min + 0.001f ? " (as near as it comes: the wall cuts it)" : "");

      /// <summary>
      /// Takes the first n entries of pts and returns one Ratio for all of them, set by the nearest
      /// blocker over every point, so the group moves together.
      /// </summary>
      public float Update(Vector3 eye, Vector3[] pts, int n, float minRatio)
      {
         var target = 1f;
         Collider blocker = null;
         var gm = StaticInstance<GameManager>.Instance;
         if (gm != null)
         {
            var m = Mask(gm);
            var player = gm.PlayerScript;
            for (var i = 0; i < n; i++)
            {
               var d = pts[i] - eye;
               var len = d.magnitude;
               // Skips points sitting on the eye, which would divide by zero.
               if (len < 0.001f) continue;
               var dir = d / len;
               // Casting Margin past the point lets a wall just behind it still pull it in.
               // Example: len 0.5 and a hit at 0.3 give (0.3 - 0.02) / 0.5 = 0.56.
               var hc = Physics.SphereCastNonAlloc(eye, Radius, dir, Hits, len + Margin, m,
                  QueryTriggerInteraction.Ignore);
               var overlap = false;
               for (var j = 0; j < hc; j++)
               {
                  var c = Hits[j].collider;
                  if (c == null || Own(c, player)) continue;
                  // A distance of zero means the sphere starts inside the collider and gives no
                  // usable distance, so the ray below is used for this direction instead.
                  if (Hits[j].distance <= 0f) { overlap = true; continue; }
                  var r = (Hits[j].distance - Margin) / len;
                  if (r < target) { target = r; blocker = c; }
               }
               if (overlap)
               {
                  // A thin ray finds the surface that the overlapping sphere could not measure;
                  // hits at zero still mean the eye is inside and are skipped.
                  hc = Physics.RaycastNonAlloc(eye, dir, Hits, len + Margin, m,
                     QueryTriggerInteraction.Ignore);
                  for (var j = 0; j < hc; j++)
                  {
                     var c = Hits[j].collider;
                     if (c == null || Hits[j].distance <= 0f || Own(c, player)) continue;
                     var r = (Hits[j].distance - Margin) / len;
                     if (r < target) { target = r; blocker = c; }
                  }
               }
            }
         }
         // With minRatio 0.3 and a wall at 0.1, target becomes 0.3, which Note reports as "as near
         // as it comes".
         Min = Mathf.Clamp01(minRatio);
         target = Mathf.Clamp(target, Min, 1f);
         var now = Time.unscaledTime;
         // Snapping in and holding it on the wall: no way to both hold a gun
         // there and have a free hand, and an ease-back would flicker against
         // whatever is between this frame and mid-swing.
         if (target <= Ratio)
         {
            // Pulling in is immediate and records the blocker; each new snap restarts the hold.
            Ratio = target;
            hit = blocker;
            heldUntil = now + Hold;
         }
         else if (frame != Time.frameCount && now >= heldUntil)
         {
            // At most once a frame: the right hand projects twice, to build
            // the plane and to show where the dot lands.
            Ratio += (target - Ratio) * (1f - Mathf.Exp(-Mathf.Min(Time.unscaledDeltaTime, 0.1f) / Back));
            // Exponential ease: at 90 fps the step is 1 - exp(-0.0111 / 0.25) ≈ 0.043, so 0.5
            // toward 1 becomes about 0.52. dt is capped at 0.1 s so a long hitch does not jump.
            // The last 0.01 snaps, and the blocker is forgotten only once fully clear.
            if (target - Ratio < 0.01f) { Ratio = target; if (target >= 1f) hit = null; }
         }
         frame = Time.frameCount;
         return Ratio;
      }
   }
   /// <summary>
   /// Instance is whichever component ran Awake last; the static helpers below quietly do nothing,
   /// or only the immediate pulse, while it is null.
   /// </summary>
   internal sealed class InventoryFeedback : MonoBehaviour
   {
      public static InventoryFeedback Instance { get; private set; }

      /// <summary>
      /// Shared colours for callers' pops; Gold also tints the caption.
      /// </summary>
      public static readonly Color Gold = new Color(0.98f, 0.76f, 0.36f);
      public static readonly Color Good = new Color(0.55f, 0.95f, 0.5f);
      public static readonly Color Bad = new Color(1f, 0.42f, 0.35f);

      /// <summary>
      /// A haptic pulse waiting in pulses until At, in unscaled time.
      /// </summary>
      struct Pulse
      {
         public float At;
         public float Seconds;
         public float Amplitude;
         public float Frequency;
         public bool Left;
      }

      /// <summary>
      /// Born and Pixel let Update work out each pop's age and rise from its starting point.
      /// </summary>
      sealed class Pop
      {
         public TMP_Text Text;
         public float Born;
         public Vector2 Pixel;
      }

      RectTransform root;
      TMP_Text caption;
      TMP_FontAsset font;
      /// <summary>
      /// Unscaled time before which InvalidSound stays silent.
      /// </summary>
      float invalidSoundAt;
      readonly List<Pulse> pulses = new List<Pulse>();
      readonly List<Pop> pops = new List<Pop>();

      void Awake()
      {
         Instance = this;
      }

      /// <summary>
      /// Haptic presets; the arguments after the hand are seconds, amplitude and frequency, the
      /// same order Update uses for queued pulses.
      /// </summary>
      public static void Cell(bool left) { SteamVRInput.Haptic(left, 0.005f, 0.1f, 200, true); }
      public static void Item(bool left) { SteamVRInput.Haptic(left, 0.012f, 0.3f, 170, true); }
      public static void Take(bool left) { SteamVRInput.Haptic(left, 0.03f, 0.55f, 120, true); }
      public static void Place(bool left) { SteamVRInput.Haptic(left, 0.025f, 0.45f, 90, true); }
      public static void Turn(bool left) { SteamVRInput.Haptic(left, 0.015f, 0.35f, 150, true); }

      /// <summary>
      /// Two rising pulses: a second, higher one follows 0.09 s later.
      /// </summary>
      public static void Assign(bool left)
      {
         SteamVRInput.Haptic(left, 0.02f, 0.5f, 140, true);
         Instance?.Later(0.09f, left, 0.02f, 0.6f, 180);
      }

      /// <summary>
      /// A low double thud, repeated 0.11 s later.
      /// </summary>
      public static void Invalid(bool left)
      {
         SteamVRInput.Haptic(left, 0.04f, 0.75f, 60, true);
         Instance?.Later(0.11f, left, 0.04f, 0.75f, 60);
      }

      public static void Leave(bool left) { SteamVRInput.Haptic(left, 0.02f, 0.35f, 110, true); }

      // A low buzz on the card's hand when refused, else a short tick on both hands.
      public static void Near(bool cardLeft, bool gunLeft, bool ok)
      {
         if (!ok) { SteamVRInput.Haptic(cardLeft, 0.035f, 0.5f, 55, true); return; }
         SteamVRInput.Haptic(cardLeft, 0.012f, 0.35f, 190, true);
         SteamVRInput.Haptic(gunLeft, 0.012f, 0.35f, 190, true);
      }

      public static void Anointed(bool gunLeft)
      {
         SteamVRInput.Haptic(gunLeft, 0.05f, 0.7f, 90, true);
         Instance?.Later(0.08f, gunLeft, 0.06f, 0.35f, 140);
      }

      /// <summary>
      /// Queued in unscaled time, so it still fires while game time is paused or scaled.
      /// </summary>
      void Later(float delay, bool left, float seconds, float amplitude, float frequency)
      {
         pulses.Add(new Pulse { At = Time.unscaledTime + delay, Left = left, Seconds = seconds, Amplitude = amplitude, Frequency = frequency });
      }

      // One tone however many ways a grab is refused at once.
      public static void InvalidSound()
      {
         // Calls within 0.2 s of the last played tone are dropped.
         if (Instance == null || Time.unscaledTime < Instance.invalidSoundAt) return;
         Instance.invalidSoundAt = Time.unscaledTime + 0.2f;
         var sound = StaticInstance<SoundBankUI>.Instance;
         if (sound != null) sound.PlayClip(UISounds.PlayErrorSound);
      }

      // Small pops that rise from a point on the canvas and fade out.
      public static void Say(string text, Vector2 pixel, Color color, float size = 34f)
      {
         // Does nothing until Ready can build the canvas. Each pop is its own text object,
         // destroyed by Update after 0.9 s.
         if (Instance == null || !Instance.Ready()) return;
         var go = new GameObject("Pop", typeof(RectTransform)) { layer = Instance.root.gameObject.layer };
         var rt = (RectTransform)go.transform;
         rt.SetParent(Instance.root, false);
         // Bottom-left anchoring plus the constant scale factor of 1 make pixel a pixel offset
         // from the canvas's bottom-left corner.
         rt.anchorMin = rt.anchorMax = Vector2.zero;
         rt.pivot = new Vector2(0.5f, 0.5f);
         rt.sizeDelta = new Vector2(420f, 80f);
         rt.anchoredPosition = pixel;
         var t = go.AddComponent<TextMeshProUGUI>();
         if (Instance.font != null) t.font = Instance.font;
         t.text = text;
         t.fontSize = size;
         t.color = color;
         t.alignment = TextAlignmentOptions.Center;
         t.raycastTarget = false;
         t.outlineWidth = 0.25f;
         t.outlineColor = new Color32(10, 14, 18, 255);
         Instance.pops.Add(new Pop { Text = t, Born = Time.unscaledTime, Pixel = pixel });
      }

      // The game's quick-slot button sprite where its style sheet has one,
      // else the pad's name for the button.
      static string QuickSlotButton()
      {
         var sheet = TMP_Settings.GetStyleSheet();
         if (sheet != null && sheet.GetStyle("Font/OnFoot/SelectAmulet") != null)
            return "<style=font/OnFoot/SelectAmulet>";
         // Falls back to the pad's bumper label when the style sheet lacks the sprite style.
         return ButtonIcons.PlayStation ? "L1" : "LB";
      }

      public static void Caption(bool show, Vector2 pixel = default)
      {
         // Hiding works before the canvas exists; only showing needs Ready.
         if (Instance == null || (show && !Instance.Ready())) return;
         if (Instance.caption == null) return;
         if (Instance.caption.gameObject.activeSelf != show)
            Instance.caption.gameObject.SetActive(show);
         if (!show) return;
         Instance.caption.text = QuickSlotButton() + " Quick slot";
         ((RectTransform)Instance.caption.transform).anchoredPosition = pixel;
      }

      /// <summary>
      /// Builds the canvas and caption once and returns false while there is no UI camera, so later
      /// calls retry.
      /// </summary>
      bool Ready()
      {
         if (root != null) return true;
         if (VRUI.UiCamera == null) return false;
         font = GameFont();

         var go = new GameObject("SulfurVR Inventory Feedback", typeof(RectTransform));
         // Layer 5 is Unity's UI layer; the canvas survives scene loads and its high sorting order
         // keeps it over lower-ordered canvases.
         go.layer = 5;
         DontDestroyOnLoad(go);
         var canvas = go.AddComponent<Canvas>();
         canvas.renderMode = RenderMode.ScreenSpaceCamera;
         canvas.worldCamera = VRUI.UiCamera;
         canvas.planeDistance = 1f;
         canvas.sortingOrder = 20000;
         var scaler = go.AddComponent<CanvasScaler>();
         scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
         scaler.scaleFactor = 1f;
         root = (RectTransform)go.transform;

         var cgo = new GameObject("Quick slot caption", typeof(RectTransform)) { layer = 5 };
         var crt = (RectTransform)cgo.transform;
         crt.SetParent(root, false);
         crt.anchorMin = crt.anchorMax = Vector2.zero;
         // A bottom-left pivot makes the caption's pixel its lower-left corner.
         crt.pivot = new Vector2(0f, 0f);
         crt.sizeDelta = new Vector2(360f, 34f);
         caption = cgo.AddComponent<TextMeshProUGUI>();
         if (font != null) caption.font = font;
         caption.fontSize = 22f;
         caption.color = Gold;
         caption.alignment = TextAlignmentOptions.BottomLeft;
         caption.raycastTarget = false;
         cgo.SetActive(false);
         return true;
      }

      static TMP_FontAsset GameFont()
      {
         // Uses the first font found on the Paperdoll's text, inactive ones included, else
         // TextMesh Pro's default.
         var pd = StaticInstance<UIManager>.Instance?.Paperdoll;
         if (pd != null)
         {
            foreach (var t in pd.GetComponentsInChildren<TMP_Text>(true))
               if (t.font != null) return t.font;
         }
         return TMP_Settings.defaultFontAsset;
      }

      void Update()
      {
         var now = Time.unscaledTime;
         // Walks backwards so RemoveAt does not skip entries.
         for (var i = pulses.Count - 1; i >= 0; i--)
         {
            if (now < pulses[i].At) continue;
            var p = pulses[i];
            SteamVRInput.Haptic(p.Left, p.Seconds, p.Amplitude, p.Frequency, true);
            pulses.RemoveAt(i);
         }
         for (var i = pops.Count - 1; i >= 0; i--)
         {
            var p = pops[i];
            var age = now - p.Born;
            // Pops whose text was destroyed elsewhere are dropped too.
            if (p.Text == null || age > 0.9f)
            {
               if (p.Text != null) Destroy(p.Text.gameObject);
               pops.RemoveAt(i);
               continue;
            }
            // Overshoots on the way in, then sets.
            var s = age < 0.12f ? Mathf.Lerp(1.35f, 1f, age / 0.12f) : 1f;
            p.Text.rectTransform.localScale = new Vector3(s, s, 1f);
            // Rises 26 px over the first 0.5 s, then holds; the alpha stays 1 until 0.5 s and
            // falls to 0 at 0.9 s, so at 0.7 s it is 0.5.
            p.Text.rectTransform.anchoredPosition = p.Pixel + new Vector2(0f, 26f * Mathf.Clamp01(age / 0.5f));
            var col = p.Text.color;
            col.a = age < 0.5f ? 1f : 1f - (age - 0.5f) / 0.4f;
            p.Text.color = col;
         }
      }
   }
}
