using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Gameplay.Items;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands;

/// <summary>
/// The gear on the free forearm: a leather bracer with gold rims, its plate (a world-space canvas
/// that BodyHud fills with health, the amulet's charge and the coins), and the amulet's medallion
/// on its thumb side. The game's amulet is never drawn in VR (HandRig hides it): while it is out
/// the medallion flies to the amulet's pivot and stands for it, and flies home when it is stowed.
/// Also keeps the two amulet states the game does not expose: a shrine's flashback and a shrine's
/// refill, from Harmony postfixes on the game's amulet.
/// Sizes are in hand lengths (HandRig's HandFrame): the bracer spans 0.1-0.8 behind the wrist.
/// </summary>
[DefaultExecutionOrder(10020)]
internal sealed class WristGear : MonoBehaviour
{
    public static WristGear Instance { get; private set; }
    /// <summary>The bracer was placed on the free forearm this frame.</summary>
    public static bool Visible { get; private set; }
    public static RectTransform Plate { get; private set; }
    public static CanvasGroup PlateGroup { get; private set; }

    /// <summary>A shrine's flashback is running: the game raised the amulet, hides the gun, blocks weapon changes.</summary>
    public static bool InFlashback => flashbackBy != null;
    /// <summary>A shrine's refill keeps the amulet up, until the game lowers it.</summary>
    public static bool AtShrine => shrineBy != null;

    private const float Centre = 0.45f;        // the bracer's middle, behind the wrist
    private const float PlateWidth = 0.70f;    // the plate's 600 canvas units along the forearm
    private const float PlateLift = 0.285f;    // the plate's face above the forearm's axis
    private const float FlyTime = 0.3f;        // medallion wrist <-> amulet
    private const float OutScale = 2f;         // the medallion in front of the eyes, times its wrist size

    private static AmuletHelper flashbackBy, shrineBy;
    private static float shrineAt;
    private static Texture2D radial;

    private Transform root, medallion, canvas;
    private GameObject bracer;
    private int meshLayer = -1, placedFrame = -1;
    private float nextBuild, fly, upSign = -1f;
    private int flyFrame = -1;
    private Vector3 seatPos, farPos;
    private Quaternion seatRot = Quaternion.identity, farRot = Quaternion.identity;
    private float seatLen = 0.098f;
    private bool seated;

    private void Awake()
    {
        Instance = this;
        BuildPlate();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ------------------------------------------------------------------ the game's amulet states

    public static void Patch(Harmony h)
    {
        // Each patch on its own: a missing method is logged and skipped, never thrown.
        void post(string name, string hook)
        {
            try
            {
                var m = AccessTools.Method(typeof(AmuletHelper), name);
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(WristGear), hook));
                else Plugin.Log.LogWarning($"[amulet] AmuletHelper.{name} not found: the medallion may misjudge the shrine there.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[amulet] AmuletHelper.{name} could not be patched: {e.Message}"); }
        }
        post(nameof(AmuletHelper.UseShrine), nameof(ShrineStarts));
        post(nameof(AmuletHelper.PutDownAmulet), nameof(Lowered));
        post(nameof(AmuletHelper.Unselect), nameof(Lowered));
        post("StartFlashback", nameof(FlashbackStarts));
        post("EndFlashback", nameof(FlashbackEnds));
    }

    private static void ShrineStarts(AmuletHelper __instance)
    {
        if (__instance == null) return;
        shrineBy = __instance;
        shrineAt = Time.unscaledTime;
        Plugin.Log.LogInfo("[amulet] game: a shrine's refill, the amulet stays up until the game lowers it.");
    }

    private static void Lowered(AmuletHelper __instance)
    {
        if (__instance == null || __instance != shrineBy) return;
        shrineBy = null;
        Plugin.Log.LogInfo($"[amulet] the shrine's refill is over (the game lowers the amulet), +{Time.unscaledTime - shrineAt:0.00} s.");
    }

    private static void FlashbackStarts(AmuletHelper __instance)
    {
        if (__instance == null) return;
        flashbackBy = __instance;
        Plugin.Log.LogInfo("[amulet] game: a flashback starts (the amulet raised, the gun hidden, weapon changes blocked); the medallion stays on the wrist.");
    }

    private static void FlashbackEnds(AmuletHelper __instance)
    {
        if (flashbackBy == null) return;
        flashbackBy = null;
        Plugin.Log.LogInfo("[amulet] game: the flashback is over.");
    }

    private void Update()
    {
        // An amulet gone with its object lets go.
        if (shrineBy is not null && (shrineBy == null || !shrineBy.isActiveAndEnabled))
        {
            Plugin.Log.LogInfo("[amulet] the shrine's refill is over (the amulet went).");
            shrineBy = null;
        }
        if (flashbackBy is not null && flashbackBy == null) flashbackBy = null;
    }

    // ------------------------------------------------------------------ placing

    /// <summary>Called by HandRig each LateUpdate after the gloves are placed (VR, head pose).</summary>
    public void Place()
    {
        placedFrame = Time.frameCount;
        if (root == null) BuildPlate();
        if (root == null) { Visible = false; return; }
        if (bracer == null && Time.unscaledTime >= nextBuild) TryBuild();

        var gm = GameManager.Instance;
        Player p = gm != null ? gm.PlayerScript : null;
        bool playing = p != null && p.playerCamera != null && p.playerCamera.isActiveAndEnabled && !Cinema.Active;
        bool free = !VRConfig.LeftHanded;
        bool placed = false;
        if (playing && HandRig.HandFrame(free, out Vector3 wrist, out Vector3 f, out Vector3 n, out float len)
            && f.sqrMagnitude > 1e-6f && n.sqrMagnitude > 1e-6f)
        {
            placed = true;
            root.SetPositionAndRotation(wrist, Quaternion.LookRotation(f, n));
            root.localScale = Vector3.one * len;
            FacePlate();
            SyncLayer();
            // The medallion's seat: the thumb side of the bracer (+x for a left hand, -x for a right).
            float thumb = free ? 1f : -1f;
            seatPos = root.TransformPoint(new Vector3(thumb * 0.34f, 0f, -Centre));
            seatRot = Quaternion.LookRotation(root.rotation * new Vector3(thumb, 0f, 0f), f);
            seatLen = len;
            seated = true;
        }
        Visible = placed;
        if (root.gameObject.activeSelf != placed) root.gameObject.SetActive(placed);
        PlaceMedallion(placed, playing);
    }

    private void LateUpdate()
    {
        // HandRig (10010) places first; a frame it did not call Place hides the gear.
        if (placedFrame == Time.frameCount) return;
        Visible = false;
        if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
        if (medallion != null && medallion.gameObject.activeSelf) medallion.gameObject.SetActive(false);
    }

    // The plate's text runs along the forearm, its top on the side the head sees as up
    // (flipped with a margin, so it does not flutter when the wrist is side-on).
    private void FacePlate()
    {
        if (canvas == null) return;
        float up = Vector3.Dot(root.rotation * Vector3.right, HeadRig.HeadWorldRotation * Vector3.up);
        if (up * upSign < -0.15f) upSign = -upSign;
        canvas.localPosition = new Vector3(0f, PlateLift, -Centre);
        canvas.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.right * upSign);
    }

    private void SyncLayer()
    {
        var smr = HandRig.FreeGlove?.Renderer;
        if (smr == null || bracer == null) return;
        int to = smr.gameObject.layer;
        if (to == meshLayer) return;
        meshLayer = to;
        foreach (var r in bracer.GetComponentsInChildren<Renderer>(true)) r.gameObject.layer = to;
        if (medallion != null) foreach (var r in medallion.GetComponentsInChildren<Renderer>(true)) r.gameObject.layer = to;
    }

    // Out: the medallion flies to the amulet's pivot and faces the eyes there; back: it flies to
    // its seat on the bracer, and landing is the stow's end (AmuletStow.MedallionHome).
    private void PlaceMedallion(bool placed, bool playing)
    {
        if (medallion == null) return;
        Transform pivot = HandRig.AmuletPivot;
        bool outNow = playing && HandRig.AmuletOut && pivot != null;
        if (outNow)
        {
            farPos = pivot.position;
            Vector3 look = farPos - HeadRig.HeadWorldPosition;
            farRot = look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look, HeadRig.HeadWorldRotation * Vector3.up) : HeadRig.HeadWorldRotation;
            // Nowhere to leave from: it appears at the amulet.
            if (!seated) fly = 1f;
        }
        float was = fly;
        // HandRig places several times a frame (LateUpdate, before render...): the flight steps once.
        if (flyFrame != Time.frameCount) fly = Mathf.MoveTowards(fly, outNow ? 1f : 0f, Time.unscaledDeltaTime / FlyTime);
        flyFrame = Time.frameCount;
        if (was > 0f && fly <= 0f)
        {
            AmuletStow.MedallionHome();
            if (placed) SteamVRInput.Haptic(!VRConfig.LeftHanded, 0.02f, 0.4f, 150f, true);   // clac
        }
        bool shown = fly > 0f ? playing : placed && HandRig.AmuletOwned;
        if (medallion.gameObject.activeSelf != shown) medallion.gameObject.SetActive(shown);
        if (!shown) return;
        float e = Mathf.SmoothStep(0f, 1f, fly);
        // The flight arcs up a little (10 cm at its middle) so it does not pass through the hand.
        Vector3 arc = Vector3.up * (0.1f * Mathf.Sin(e * Mathf.PI));
        medallion.SetPositionAndRotation(Vector3.Lerp(seatPos, farPos, e) + arc, Quaternion.Slerp(seatRot, farRot, e));
        medallion.localScale = Vector3.one * (seatLen * Mathf.Lerp(1f, OutScale, e));
    }

    // ------------------------------------------------------------------ building

    // The plate canvas needs only the panel layer, so it exists from the start: BodyHud builds
    // its rows on it as soon as a HUD shows.
    private void BuildPlate()
    {
        if (root != null || VRUI.PanelLayer < 0) return;
        var go = new GameObject("SulfurVR Wrist Gear") { layer = VRUI.PanelLayer };
        DontDestroyOnLoad(go);
        root = go.transform;
        var plateGo = new GameObject("Plate", typeof(RectTransform)) { layer = VRUI.PanelLayer };
        Plate = (RectTransform)plateGo.transform;
        Plate.SetParent(root, false);
        Plate.sizeDelta = new Vector2(600f, 360f);
        Plate.localScale = Vector3.one * (PlateWidth / 600f);
        var c = plateGo.AddComponent<Canvas>();
        c.renderMode = RenderMode.WorldSpace;
        c.sortingOrder = 10;
        PlateGroup = plateGo.AddComponent<CanvasGroup>();
        PlateGroup.interactable = false;
        PlateGroup.blocksRaycasts = false;
        canvas = Plate;
        FacePlate();
        go.SetActive(false);
    }

    private void TryBuild()
    {
        nextBuild = Time.unscaledTime + 1f;
        var smr = HandRig.FreeGlove?.Renderer;
        if (smr == null || smr.sharedMaterial == null || root == null) return;
        try { Build(smr); }
        catch (Exception e)
        {
            nextBuild = Time.unscaledTime + 30f;
            if (bracer != null) Destroy(bracer);
            if (medallion != null) Destroy(medallion.gameObject);
            bracer = null; medallion = null;
            Plugin.Log.LogWarning("Wrist gear could not be built: " + e);
        }
    }

    private void Build(SkinnedMeshRenderer smr)
    {
        int layer = meshLayer = smr.gameObject.layer;
        Material leather = Tinted(smr.sharedMaterial, new Color(0.20f, 0.13f, 0.08f));
        Material gold = Tinted(smr.sharedMaterial, new Color(0.86f, 0.64f, 0.28f));
        Material teal = Tinted(smr.sharedMaterial, new Color(0.06f, 0.15f, 0.16f));

        bracer = new GameObject("Bracer") { layer = layer };
        var b = bracer.transform;
        b.SetParent(root, false);
        // The band round the forearm (x across, y toward the back of the hand, z along), rims at its ends.
        var inner = FlatMesh.RoundedRect(0.29f, 0.22f, 0.14f, 4);
        Part("Band", FlatMesh.Frame(FlatMesh.RoundedRect(0.32f, 0.25f, 0.16f, 4), inner, 0.70f), leather, b, new Vector3(0f, 0f, -Centre), Quaternion.identity);
        var rim = FlatMesh.Frame(FlatMesh.RoundedRect(0.335f, 0.265f, 0.17f, 4), inner, 0.06f);
        Part("Rim", rim, gold, b, new Vector3(0f, 0f, -Centre + 0.35f), Quaternion.identity);
        Part("Rim", rim, gold, b, new Vector3(0f, 0f, -Centre - 0.35f), Quaternion.identity);
        // The plate's seat under the canvas: a dark face in a gold frame, lying on the band.
        Quaternion flat = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        Part("Plate", FlatMesh.Plate(FlatMesh.RoundedRect(0.22f, 0.36f, 0.04f, 3), 0.03f), teal, b, new Vector3(0f, PlateLift - 0.02f, -Centre), flat);
        Part("Frame", FlatMesh.Frame(FlatMesh.RoundedRect(0.245f, 0.385f, 0.05f, 3), FlatMesh.RoundedRect(0.22f, 0.36f, 0.04f, 3), 0.04f), gold, b, new Vector3(0f, PlateLift - 0.02f, -Centre), flat);

        // The medallion: its own object, as it leaves the wrist.
        var mgo = new GameObject("SulfurVR Medallion") { layer = layer };
        DontDestroyOnLoad(mgo);
        medallion = mgo.transform;
        Part("Face", FlatMesh.Plate(FlatMesh.RoundedRect(0.14f, 0.14f, 0.14f, 6), 0.03f), teal, medallion, Vector3.zero, Quaternion.identity);
        Part("Rim", FlatMesh.Frame(FlatMesh.RoundedRect(0.17f, 0.17f, 0.17f, 6), FlatMesh.RoundedRect(0.14f, 0.14f, 0.14f, 6), 0.05f), gold, medallion, Vector3.zero, Quaternion.identity);
        Part("Boss", FlatMesh.Plate(FlatMesh.RoundedRect(0.05f, 0.05f, 0.05f, 4), 0.05f), gold, medallion, Vector3.zero, Quaternion.identity);
        mgo.SetActive(false);
        Plugin.Log.LogInfo($"Wrist gear built: bracer on the {(VRConfig.LeftHanded ? "right" : "left")} forearm, HUD plate on layer {VRUI.PanelLayer}, amulet medallion on its thumb side.");
    }

    private static void Part(string name, Mesh mesh, Material mat, Transform parent, Vector3 pos, Quaternion rot)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // ------------------------------------------------------------------ materials (also the rosary's)

    /// <summary>A copy of the glove's lit material in one flat colour (its texture taken off).</summary>
    public static Material Tinted(Material src, Color c)
    {
        var m = new Material(src) { name = "SulfurVR tinted " + Rgb(c), hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (HasMainTexture(m)) m.mainTexture = null;
        m.color = c;
        return m;
    }

    /// <summary>A copy of the glove's lit material showing an atlas, untinted.</summary>
    public static Material Textured(Material src, Texture2D tex, string name)
    {
        var m = new Material(src) { name = "SulfurVR " + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        m.mainTexture = tex;
        m.color = Color.white;
        return m;
    }

    /// <summary>
    /// Unlit and transparent (the UI shader): the colour's alpha fades it, a texture is optional
    /// (white without one); depth-tested, so a hand in front hides it.
    /// </summary>
    public static Material Overlay(string name)
    {
        var m = new Material(Shader.Find("UI/Default")) { name = name, renderQueue = 3000, hideFlags = HideFlags.DontUnloadUnusedAsset };
        m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        return m;
    }

    /// <summary>A white disc whose alpha falls off softly from the centre to clear at the edge (one, shared).</summary>
    public static Texture RadialTexture()
    {
        if (radial != null) return radial;
        const int n = 64;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "SulfurVR Radial", wrapMode = TextureWrapMode.Clamp };
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                float a = 1f - Mathf.SmoothStep(0f, 1f, r);
                px[y * n + x] = new Color(1f, 1f, 1f, a * a);
            }
        t.SetPixels(px);
        t.Apply(false, true);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return radial = t;
    }

    private static bool HasMainTexture(Material m) => m.HasProperty("_BaseMap") || m.HasProperty("_MainTex");

    private static string Rgb(Color c) => $"{c.r:0.00} {c.g:0.00} {c.b:0.00}";
}
