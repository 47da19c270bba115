/*
 * Starts the VR mod and holds its settings. Awake stores the logger and binds every setting. It
 * then creates one hidden host object that lasts across scenes and adds the dev tools when test
 * mode is on. After that it decides between VR and flat play. In flat play it returns before any
 * Harmony patch or VR component is installed. In VR it applies every patch through one shared
 * Harmony instance and then attaches the VR components to the host. VRConfig owns the config
 * entries, upgrades old config files step by step through ConfigVersion, and keeps the comfort
 * preset in step with the individual comfort settings.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SulfurVR.VR;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.Hands;
using SulfurVR.Dev;

namespace SulfurVR
{
    /// <summary>
    /// The attribute reads the Guid and Version constants below, and Guid also names the Harmony
    /// instance in Awake, so the plugin and its patches share one identity.
    /// </summary>
    [BepInPlugin(Guid, "SULFUR: Sanctum VR", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "IxleVel.SulfurVR";
        public const string Name = "SULFUR: Sanctum VR";
        public const string Version = "0.4.1";

        /// <summary>
        /// Null until Awake assigns it. Other classes log through this static field, so they should
        /// only log after the plugin has woken.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// The single object that carries every component the mod adds. Being static, it gives
        /// other classes one place to find or add components.
        /// </summary>
        internal static GameObject Host;

        void Awake()
        {
            // Assigned first so that VRConfig.Bind and everything after it can already log.
            Log = Logger;
            Log.LogInfo(Name + " " + Version + " loaded. Unity " + Application.unityVersion
                + ", game " + Application.version + ", graphics " + SystemInfo.graphicsDeviceType
                + ", test mode " + TestMode.Active + ".");

            // Every VRConfig entry stays null until this call. It has to come before any component
            // or patch reads a setting; RecordSessions, for example, is read at the end of Awake.
            VRConfig.Bind(Config);

            // HideAndDontSave keeps the host out of the scene hierarchy and out of saving.
            // DontDestroyOnLoad on the next line keeps it, and everything added to it, alive when
            // the game changes scene.
            Host = new GameObject("SulfurVR Host") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(Host);

            // Dev test runs get the command window, the gun gallery and the session replay.
            if (TestMode.Active)
            {
                // These are added before the VR check, so test runs get them in flat play too.
                Host.AddComponent<DevCommands>();
                Host.AddComponent<SessionReplay>();
                Host.AddComponent<WeaponGallery>();
            }

            // The || short-circuits: Start is only tried when ShouldStart returns true. A false
            // from either call means flat play.
            if (!XRBoot.ShouldStart() || !XRBoot.Start())
            {
                Log.LogInfo("Playing flat (SteamVR not running, or StartInVR = Never).");
                // Returning here leaves the game unpatched, with no VR components; only the dev
                // components above are on the host, if test mode is on.
                return;
            }

            // One Harmony instance, keyed by the plugin's Guid, is passed to every Patch call
            // below, so all patches belong to the same owner.
            var harmony = new Harmony(Guid);
            ComfortPatches.Apply(harmony);
            VirtualGamepad.Patch(harmony);
            ButtonIcons.Patch(harmony);
            VRBindings.Patch(harmony);
            ControlHints.Patch(harmony);
            HandRig.Patch(harmony);
            TwoHand.Patch(harmony);
            GunRecoil.Patch(harmony);
            BarrelAssist.Patch(harmony);
            WristGear.Patch(harmony);
            AmuletStow.Patch(harmony);
            InventoryPointer.Patch(harmony);
            // Only this call is guarded. A failure here is logged as a warning, and the patches
            // and components after it are still installed. An exception from any other Patch call
            // leaves Awake, and nothing after it is added.
            try { VRUI.Patch(harmony); }
            catch (Exception e)
            {
                Log.LogWarning("VR UI: the game's render passes could not be patched ("
                    + e.GetType().Name + ": " + e.Message
                    + "); the sky can show as blocks on the UI panel.");
            }
            Throwing.Patch(harmony);
            BodyFollow.Patch(harmony);
            EnemyReactions.Patch(harmony);
            GunWall.Patch(harmony);
            LadderClimb.Patch(harmony);

            // Every patch is already applied at this point. AddComponent on the active host runs
            // each component's Awake immediately, so the components start in exactly the order
            // listed.
            Host.AddComponent<HeadRig>();
            Host.AddComponent<BodyFollow>();
            Host.AddComponent<VirtualGamepad>();
            Host.AddComponent<ButtonIcons>();
            Host.AddComponent<VRBindings>();
            Host.AddComponent<ControlHints>();
            Host.AddComponent<VRUI>();
            Host.AddComponent<Cinema>();
            Host.AddComponent<ViewOverlays>();
            Host.AddComponent<ScreenEffects>();
            Host.AddComponent<VRMenu>();
            Host.AddComponent<InventoryPointer>();
            Host.AddComponent<LaserPointer>();
            Host.AddComponent<HandRig>();
            Host.AddComponent<TwoHand>();
            Host.AddComponent<CharmPull>();
            Host.AddComponent<BarrelAssist>();
            Host.AddComponent<Throwing>();
            Host.AddComponent<GunWall>();
            Host.AddComponent<HandPush>();
            Host.AddComponent<WristGear>();
            Host.AddComponent<Rosary>();
            Host.AddComponent<BodyHud>();
            Host.AddComponent<AimDot>();
            Host.AddComponent<EnemyReactions>();
            Host.AddComponent<LadderClimb>();
            Host.AddComponent<CleanFrame>();
            Host.AddComponent<SpectatorView>();
            // RecordSessions is read only here, once at startup. Changing it later does not add or
            // remove the recorder in this session.
            if (VRConfig.RecordSessions.Value)
                Host.AddComponent<SessionRecorder>();
        }
    }

    /// <summary>
    /// Static holder for every BepInEx config entry the mod reads, with the file's version upgrades
    /// and the comfort preset logic. The entries are null until Bind runs.
    /// </summary>
    internal static class VRConfig
    {
        public static ConfigEntry<StartMode> StartInVR;
        public static ConfigEntry<float> WorldScale;
        public static ConfigEntry<ComfortPreset> Preset;
        public static ConfigEntry<TurnMode> TurnMode;
        public static ConfigEntry<float> SnapTurnAngle;
        public static ConfigEntry<float> SmoothTurnSpeed;
        public static ConfigEntry<VignetteLevel> Vignette;
        public static ConfigEntry<MoveDirection> MoveDirection;
        public static ConfigEntry<bool> CinemaScreen;
        public static ConfigEntry<EffectsLevel> ScreenEffects;
        public static ConfigEntry<HapticsLevel> Haptics;
        public static ConfigEntry<WeaponHand> DominantHand;
        public static ConfigEntry<float> GripPitch;
        public static ConfigEntry<float> HandSize;
        public static ConfigEntry<float> GripForward, GripUp, GripRight;
        public static ConfigEntry<float> RenderScale;
        public static ConfigEntry<int> ConfigVersion;
        public static ConfigEntry<HudMode> Hud;
        public static ConfigEntry<bool> RecordSessions;
        public static ConfigEntry<bool> PhysicalCrouch;
        public static ConfigEntry<bool> ResetHandStrays;
        public static ConfigEntry<AimHelper> AimHelp;
        public static ConfigEntry<float> ThrowFullSpeed;
        public static ConfigEntry<float> ThrowAimAssist;
        public static ConfigEntry<bool> HandPush;
        public static ConfigEntry<bool> TwoHandedHold;
        public static ConfigEntry<float> RecoilStrength;
        public static ConfigEntry<float> AimAssist;
        public static ConfigEntry<bool> InventoryHandGrab;
        public static ConfigEntry<float> InventoryReach;
        public static ConfigEntry<bool> ControlHints;
        public static ConfigEntry<bool> ControlsShown;
        public static ConfigEntry<string> HintsShown;
        // Spectator camera (OBS recording / streaming source).
        public static ConfigEntry<bool>   SpectatorEnabled;
        public static ConfigEntry<bool>   SpectatorHideVignette;
        public static ConfigEntry<string> SpectatorKey;
        public static ConfigEntry<string> CleanFrameKey;
        public static ConfigEntry<float>  SpectatorFov;
        public static ConfigEntry<float>  SpectatorSmoothing;
        public static ConfigEntry<float>  SpectatorTilt;
        public static ConfigEntry<SpectatorFormat> SpectatorFormat;

        /// <summary>
        /// True only while ApplyPreset is writing values. While it is set, ComfortChanged returns
        /// at once, so the preset's own writes cannot turn Preset into Custom halfway through.
        /// </summary>
        static bool applying;

        /// <summary>
        /// Binds each entry with its section, key, default and description, and runs each version
        /// upgrade right after the entries it changes are bound. An upgrade has to stay below the
        /// Bind of any entry it writes, or that field would still be null.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            StartInVR = cfg.Bind("General", "StartInVR", StartMode.Auto,
                "Auto: VR when SteamVR is already running, flat otherwise. Always: always VR (starts SteamVR). Never: flat. --vr / --novr in Steam's launch options override this.");
            WorldScale = cfg.Bind("General", "WorldScale", 1f,
                "How big the world feels (1 = the game's own scale, below 1 = the world looks bigger).");

            // The default Standard agrees with the defaults of TurnMode (Snap), Vignette (Light)
            // and ScreenEffects (Full), so a fresh file already satisfies Matches(Standard).
            Preset = cfg.Bind("Comfort", "Preset", ComfortPreset.Standard,
                "Comfort: snap turns, strong vignette, reduced screen effects. Standard: snap turns, light vignette. Veteran: smooth turning, no vignette. Custom: anything else (set when one of the settings below is changed).");
            TurnMode = cfg.Bind("Comfort", "TurnMode", SulfurVR.TurnMode.Snap, "Right stick turning: Snap (steps) or Smooth.");
            SnapTurnAngle = cfg.Bind("Comfort", "SnapTurnAngle", 45f, "Degrees per snap turn.");
            SmoothTurnSpeed = cfg.Bind("Comfort", "SmoothTurnSpeed", 150f, "Degrees per second for smooth turning.");
            Vignette = cfg.Bind("Comfort", "Vignette", VignetteLevel.Light,
                "Darkens the edges of the view while the stick moves or turns you, or when you fall.");
            MoveDirection = cfg.Bind("Comfort", "MoveDirection", SulfurVR.MoveDirection.Head,
                "The move stick takes you where you look (Head) or where the hand holding that stick points (Controller).");
            CinemaScreen = cfg.Bind("Comfort", "CinemaScreen", true,
                "Cutscenes play on a big curved screen in front of you; off, you see them from inside the cutscene camera.");
            ScreenEffects = cfg.Bind("Comfort", "ScreenEffects", EffectsLevel.Full,
                "Hits and low health at the edges of the view (the game's flat full-screen effects are always off in VR). Full: red flash on a hit and red pulse at low health. Reduced: the low-health pulse only. Off: none.");
            Haptics = cfg.Bind("Body", "Haptics", HapticsLevel.Full, "Controller vibration strength.");
            PhysicalCrouch = cfg.Bind("Body", "PhysicalCrouch", true,
                "Crouching for real crouches in the game.");
            AimHelp = cfg.Bind("Body", "AimHelper", AimHelper.Off, "Where the gun points: a dot on what it aims at, a laser from the barrel, or nothing (Off, the default).");
            ThrowFullSpeed = cfg.Bind("Body", "ThrowFullSpeed", 5f, "Grenades, knives and other throwables are thrown by hand: how fast the hand must move (m/s, at release) for the game's full throw (knives and other projectiles, thrown with the wrist: 70% of it). Slower throws go shorter (a gentle toss lands a few steps away). Lower it if you play seated or have little room (2.5 to 9).");
            ThrowAimAssist = cfg.Bind("Body", "ThrowAimAssist", 0.25f, "How much a throw leans toward where the throwing hand points, when it already points within about 35 degrees of the throw (0 = the hand's motion alone, 1 = fully toward the pointing direction). Never changes the strength.");
            HandPush = cfg.Bind("Body", "HandPush", true, "Your hands push loose props (barrels, crates, bottles...), like your body does when you walk into them.");
            TwoHandedHold = cfg.Bind("Body", "TwoHandedHold", true, "Guns can also be held with both hands: put the free hand on the gun's front and hold its grip (L1 on PS VR2; a gold glint shows where). On a gun the game holds with two hands (rifles, SMGs, shotguns...) it is steadier and it is the game's own aiming (tighter spread, slower walk, half the recoil); on a pistol or a revolver the free hand only rests on it, with no effect on the shot. Every gun still works with one hand. Off: the free grip near the gun is the amulet's, as everywhere else.");
            RecoilStrength = cfg.Bind("Body", "RecoilStrength", 1f, "How hard guns kick up in the hand when they fire (the view never moves). 1 = 70% of what the game lifts the view on a flat screen, 0 = no kick (0 to 2). Both hands on a two-handed gun halve it.");
            AimAssist = cfg.Bind("Body", "AimAssist", 1f, "Guns: shots bend a little toward an enemy just off the barrel's line (a few degrees), more while aiming (the free trigger, or both hands on a two-handed gun). The gun and the view never move; the aim dot shows the bent line. 1 = soft, 0 = off, up to 2. In VR it replaces the game's own aim assist settings.");
            DominantHand = cfg.Bind("Body", "DominantHand", WeaponHand.Right, "The hand that holds the weapons. Left also swaps the sticks (move on the right stick, turn on the left).");
            GripPitch = cfg.Bind("Hands", "GripPitch", 43f,
                "Angle between the controller's forward axis and the aim, in degrees (raise it if guns point too high). 43 is what a PS VR2 Sense needed in a real session.");
            HandSize = cfg.Bind("Hands", "HandSize", 100f, "Size of the gloved hands and the held items, in percent of a real hand.");
            GripForward = cfg.Bind("Hands", "GripForward", 0f, "Only for controllers without SteamVR hand tracking: moves the hand along the controller, in cm.");
            GripUp = cfg.Bind("Hands", "GripUp", 0f, "Same, up and down, in cm.");
            // The field is GripRight, but the key in the config file is GripOutward. Renaming
            // either one would break the link to values users already saved.
            GripRight = cfg.Bind("Hands", "GripOutward", 0f,
                "Same, outward (away from the other hand), in cm.");
            RenderScale = cfg.Bind("General", "RenderScale", 0.8f,
                "Rendering resolution, times SteamVR's own (0.5 to 1.2). Lower it if the hands or moving things stutter: the headset then had to drop to half its refresh rate (PS VR2 at 120 Hz leaves 8.3 ms a frame).");

            // v2 migration: the grip is now shipped close to its tuned value;
            // a config file written by the first beta keeps its own value.
            ConfigVersion = cfg.Bind("General", "ConfigVersion", 1, "Internal: lets new versions update old defaults. Do not change.");
            // ConfigVersion defaults to 1, so a brand-new file also passes through every upgrade
            // and ends at 4. On defaults the upgrades change nothing: GripPitch is already 43, not
            // 30, and AimHelp and InventoryHandGrab are already Off and false.
            if (ConfigVersion.Value < 2)
            {
                // Only a pitch approximately equal to 30 is moved to 43; any other value the user
                // set is kept. The version is raised whether or not the pitch changed, so this
                // runs once per file.
                if (Mathf.Approximately(GripPitch.Value, 30f)) GripPitch.Value = 43f;
                ConfigVersion.Value = 2;
            }
            // v3 migration: the aim helper is set to Off.
            if (ConfigVersion.Value < 3)
            {
                // Sets Off whatever the user had chosen, but only once. After this the version is
                // 3, and a later choice of AimHelper survives restarts.
                AimHelp.Value = AimHelper.Off;
                ConfigVersion.Value = 3;
            }
            RecordSessions = cfg.Bind("Dev", "RecordSessions", false,
                "Headset test sessions: record head and hand motion, performance, and L3 + R3 marks (screenshot + game state) to the BepInEx/SulfurVR-sessions folder. Off for releases.");
            // Described as a one-shot switch that goes back to false once handled. Nothing in Bind
            // resets it; it is only bound here.
            ResetHandStrays = cfg.Bind("Dev", "ResetHandStrays", false,
                "Set to true to forget which meshes of the throwables the hands found away from the hand (hidden) or kept with it (BepInEx/config/SulfurVR.handstrays): they are judged again. Goes back to false once done.");
            Hud = cfg.Bind("Interface", "Hud", HudMode.Wrist,
                "Wrist: health, the amulet's charge and the coins on the bracer; the ammo on a card beside the weapon hand; the held weapon's rank on the rosary; loot lines up and right of the view. Panel: the game's HUD on a floating panel.");
            InventoryHandGrab = cfg.Bind("Interface", "InventoryHandGrab", false,
                "Take items in the inventory with your hand: reach into the panel, squeeze the grip on an item, carry it and let go where it goes, or take it out of the panel and let go of an oil, a scroll or an attachment on the gun in your other hand. The inventory then opens within reach. Off (default): the laser alone, the inventory farther and larger.");
            InventoryReach = cfg.Bind("Interface", "InventoryReach", 0.50f,
                "With InventoryHandGrab: how far in front of the eyes the inventory opens, in metres (0.35 to 1). It looks about as big as at 1 m.");
            // A 0.4.1 dev build briefly defaulted this on; save files kept that value, which is not wanted: back to off once.
            if (ConfigVersion.Value < 4)
            {
                // InventoryHandGrab is bound just above, so the entry exists before this write.
                // Like the earlier upgrades, it runs once per file because the version becomes 4.
                InventoryHandGrab.Value = false;
                ConfigVersion.Value = 4;
            }
            ControlHints = cfg.Bind("Interface", "ControlHints", true,
                "Button hints in the game's own hint box, once each, the first time something can be done in VR: a throw, a two-handed hold, the amulet, the weapon rosary, the blade.");
            ControlsShown = cfg.Bind("Interface", "ControlsShown", false,
                "Internal: the Controls page (VR Options > Controls) opened by itself at the first VR start. Set to false to see it again at the next start.");
            // A comma-separated list of hint names, starting empty. Emptying it in the file makes
            // every hint count as not yet shown.
            HintsShown = cfg.Bind("Interface", "HintsShown", "",
                "Internal: the button hints already shown, comma-separated. Empty it to see them again.");
            SpectatorEnabled = cfg.Bind("Spectator", "Enabled", false,
                "Smooth, zero-roll desktop spectator camera for OBS recording and streaming (F8 toggles live). Off by default.");
            // The key is stored as text, a key name for the Unity Input System, not an enum, so
            // the config file does not check it. The same holds for CleanFrameKey below.
            SpectatorKey = cfg.Bind("Spectator", "ToggleKey", "F8", "Keyboard key (Unity Input System Key name) to toggle the spectator view live.");
            SpectatorFormat = cfg.Bind("Spectator", "Format", VR.SpectatorFormat.Landscape,
                "Landscape: 16:9 widescreen. Portrait: 9:16 pillarboxed. PortraitTurned: 9:16 sideways to use full 1920x1080 pixels for Shorts.");
            SpectatorFov = cfg.Bind("Spectator", "Fov", 76f,
                "Vertical field of view in degrees (45 to 100; default 76 ~= 108 deg horizontal in 16:9 so both hands stay in frame).");
            SpectatorSmoothing = cfg.Bind("Spectator", "Smoothing", 0.22f,
                "Head smoothing time in seconds (0 = raw, 0.22 = steady action camera, up to 0.8). Body turns always follow at once.");
            SpectatorTilt = cfg.Bind("Spectator", "Tilt", -5f,
                "Pitch offset in degrees (negative tilts down so guns, rosary and wrist amulet stay cleanly framed; default -5).");
            SpectatorHideVignette = cfg.Bind("Spectator", "HideVignette", true,
                "Hide the comfort vignette in the desktop spectator window while keeping it active inside your headset.");
            CleanFrameKey = cfg.Bind("Filming", "CleanFrameKey", "F2",
                "Keyboard key to toggle clean filming mode (hides aim dot, button hints, loot lines and edge rings; keeps hands, rosary and amulet).");
        }

        /// <summary>
        /// Writes the fixed values of a named preset. Comfort and Standard set the snap angle;
        /// Veteran sets the smooth turning speed and leaves the snap angle alone. Custom has no
        /// case, so only Preset itself changes and the current comfort values stay as they are.
        /// </summary>
        public static void ApplyPreset(ComfortPreset p)
        {
            // Any ComfortChanged call made while these values are written, for example from a
            // change handler, sees this flag and does nothing.
            applying = true;
            switch (p)
            {
                case ComfortPreset.Comfort:
                    TurnMode.Value = SulfurVR.TurnMode.Snap; SnapTurnAngle.Value = 45f;
                    Vignette.Value = VignetteLevel.Strong; ScreenEffects.Value = EffectsLevel.Reduced; CinemaScreen.Value = true; break;
                case ComfortPreset.Standard:
                    TurnMode.Value = SulfurVR.TurnMode.Snap; SnapTurnAngle.Value = 45f;
                    Vignette.Value = VignetteLevel.Light; ScreenEffects.Value = EffectsLevel.Full; CinemaScreen.Value = true; break;
                case ComfortPreset.Veteran:
                    TurnMode.Value = SulfurVR.TurnMode.Smooth; SmoothTurnSpeed.Value = 180f;
                    Vignette.Value = VignetteLevel.Off; ScreenEffects.Value = EffectsLevel.Full; CinemaScreen.Value = true; break;
            }
            // Written after the other values, so Preset always ends as p, even if a change to one
            // of the values above could have led to another preset.
            Preset.Value = p;
            applying = false;
        }

        /// <summary>
        /// Recomputes Preset from the current comfort values. The presets are tried in order, and
        /// the first one that matches wins; if none match, the result is Custom. Example: Smooth
        /// turning, Vignette Off and ScreenEffects Full gives Veteran. The same with Vignette Light
        /// matches no preset and gives Custom.
        /// </summary>
        public static void ComfortChanged()
        {
            if (applying) return;
            foreach (var p in new[] { ComfortPreset.Comfort, ComfortPreset.Standard, ComfortPreset.Veteran })
                if (Matches(p)) { Preset.Value = p; return; }
            Preset.Value = ComfortPreset.Custom;
        }

        /// <summary>
        /// Compares only TurnMode, Vignette and ScreenEffects. Changing SnapTurnAngle,
        /// SmoothTurnSpeed or CinemaScreen on their own never moves Preset; a 30-degree snap with
        /// Snap, Light and Full still reads as Standard. No two presets share all three values, so
        /// at most one can match.
        /// </summary>
        static bool Matches(ComfortPreset p)
        {
            switch (p)
            {
                case ComfortPreset.Comfort:
                    return TurnMode.Value == SulfurVR.TurnMode.Snap && Vignette.Value == VignetteLevel.Strong && ScreenEffects.Value == EffectsLevel.Reduced;
                case ComfortPreset.Standard:
                    return TurnMode.Value == SulfurVR.TurnMode.Snap && Vignette.Value == VignetteLevel.Light && ScreenEffects.Value == EffectsLevel.Full;
                case ComfortPreset.Veteran:
                    return TurnMode.Value == SulfurVR.TurnMode.Smooth && Vignette.Value == VignetteLevel.Off && ScreenEffects.Value == EffectsLevel.Full;
                default: return false;
            }
        }

        /// <summary>
        /// A multiplier for vibration strength: Off gives 0 and Low gives 0.4. Every other level,
        /// including Full, gives 1.
        /// </summary>
        public static float HapticsScale
        {
            get
            {
                if (Haptics.Value == HapticsLevel.Off) return 0f;
                return Haptics.Value == HapticsLevel.Low ? 0.4f : 1f;
            }
        }

        /// <summary>
        /// True only when the weapon hand is set to Left. As the DominantHand description says,
        /// that also swaps the move and turn sticks.
        /// </summary>
        public static bool LeftHanded { get { return DominantHand.Value == WeaponHand.Left; } }
    }
}
