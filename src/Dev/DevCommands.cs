using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.World;
using BepInEx;
using SulfurVR.VR;
using SulfurVR.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using SulfurVR.Hands;

namespace SulfurVR.Dev
{
    // Development harness: runs text commands written into a file in the
    // config folder, so the game state can be driven and inspected from
    // outside the VR rig.
    internal sealed class DevCommands : MonoBehaviour
    {
        // The command file, and the name it is renamed to while its lines are
        // read.
        private static readonly string FilePath = Path.Combine(Paths.ConfigPath, "SulfurVR.devcmd");
        private static readonly string TakenPath = FilePath + ".reading";
        // When the command file is checked next (four times a second).
        private float nextPoll;
        // The taken copy was read but could not be deleted: the next poll only
        // cleans it up instead of running the same commands again.
        private bool takenRan;

        private static readonly Dictionary<string, Func<string[], string>> Commands =
            new Dictionary<string, Func<string[], string>>();

        // Other parts of the mod can add their own commands.
        public static void Register(string name, Func<string[], string> run)
        {
            // Registering a name that already exists replaces the earlier command.
            Commands[name] = run;
        }

        // Runs a registered command with its arguments.
        internal static string Run(string name, params string[] args)
        {
            Func<string[], string> run;
            if (!Commands.TryGetValue(name, out run))
            {
                throw new Exception("no command " + name);
            }
            // Exceptions from the command reach the caller as they are.
            return run(args);
        }

        // One line: the command word, then its arguments separated by spaces.
        internal static string RunLine(string line)
        {
            // A blank line leaves words[0] as "", which fails with "no command".
            var words = line.Trim().Split(' ');
            return Run(words[0], words.Skip(1).ToArray());
        }

        private void Awake()
        {
            // Commands that can be written to SulfurVR.devcmd, one per line.
            Register("log", args => string.Join(" ", args));
            Register("quit", args =>
            {
                Application.Quit();
                return "quitting";
            });
            // The slot uses int.Parse with the current culture and defaults to 0, while "load"
            // defaults to slot 1.
            Register("newgame", args => NewGame(args.Length > 0 ? int.Parse(args[0]) : 0));
            Register("continue", args =>
            {
                Gm().ContinueFromTransition();
                return "continued";
            });
            Register("load", args =>
            {
                var menu = FindFirstObjectByType<MenuManager>();
                if (menu == null)
                {
                    throw new Exception("not in the main menu");
                }
                int slot = args.Length > 0 ? int.Parse(args[0]) : 1;
                menu.LaunchGameForSlot(slot, false, null, null);
                return "loading save slot " + slot;
            });
            Register("state", args =>
            {
                // Gamepad.current is null when no gamepad is connected, and the gamepad field then
                // prints empty.
                return Gm() == null ? "no GameManager"
                    : string.Format("state {0}, awaitingStartLevel {1}, player {2}, gamepad {3}",
                        Gm().gameState, Gm().awaitingStartLevel,
                        Gm().PlayerScript == null ? "none"
                            : Gm().PlayerScript.transform.position.ToString("F2")
                              + " yaw " + Gm().PlayerScript.cameraControls.eulerAngles.y.ToString("F0"),
                        Gamepad.current?.name);
            });
            Register("dump", args => Dump(args.Length > 0 ? args[0] : "player"));
            // Parsing uses the invariant culture, so "0.5" reads the same on any system locale.
            // The default radius is 0.25 m.
            Register("nearhead", args => NearHead(args.Length > 0
                ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0.25f));
            Register("shot", args =>
            {
                // All the arguments together form the file name. The image is written later, at
                // the end of the frame, so the result only says it was queued.
                ScreenCapture.CaptureScreenshot(string.Join(" ", args));
                return "screenshot queued";
            });
            // Ends the running cinematics.
            Register("skip", args => SkipCinematics());
            Register("hub", args => GoToHub(args.Length > 0 ? args[0] : null));
            // Inventory: adds an item to the backpack by its item id name; the
            // result says whether the backpack accepted it.
            Register("give", args =>
            {
                // GetField matches the public static field name exactly, including case. A missing
                // argument throws IndexOutOfRangeException, which Update logs.
                var field = typeof(ItemIds).GetField(args[0]);
                if (field == null)
                {
                    throw new Exception("unknown item id " + args[0]);
                }
                var item = AssetAccess.GetAsset((ItemId)field.GetValue(null));
                bool added = StaticInstance<UIManager>.Instance.PlayerBackpackGrid
                    .AddItem(item, true, true, null);
                return string.Format("{0} added: {1}", args[0], added);
            });
            Register("equip", args =>
            {
                // Matching ignores case, and Enum.Parse also accepts a plain number.
                var slot = (InventorySlot)Enum.Parse(typeof(InventorySlot), args[0], true);
                Gm().EquipmentManager.ChangeWeapon(slot, true, true);
                return "equipping " + slot;
            });
            // Equips a loadout through the game's own dev tools.
            Register("loadout", args =>
            {
                var devTools = StaticInstance<DevToolsManager>.Instance;
                if (devTools == null)
                {
                    throw new Exception("no DevToolsManager");
                }
                // Words are joined with commas, so "loadout a b" passes "a,b".
                devTools.EquipLoadout(string.Join(",", args));
                return "loadout " + string.Join(",", args);
            });

            // A stale command file from a crashed earlier run would otherwise run
            // its commands at the first poll of a new game.
            try
            {
                // Both names are cleared, so a taken copy that was left from a crash does not run
                // either.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                if (File.Exists(TakenPath))
                {
                    File.Delete(TakenPath);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[devcmd] stale command file not removed: " + ex.Message);
            }
            Plugin.Log.LogInfo("[devcmd] ready, polling " + FilePath);
        }

        private static GameManager Gm()
        {
            return StaticInstance<GameManager>.Instance;
        }

        // Deactivates every cinematic that has started.
        private static string SkipCinematics()
        {
            int skipped = 0;
            foreach (var cinematic in FindObjectsByType<CinematicHandler>(FindObjectsSortMode.None))
            {
                if (!cinematic.hasStarted)
                {
                    continue;
                }
                cinematic.DeactivateCinematic();
                skipped++;
            }
            return string.Format("{0} cinematic(s) skipped, state now {1}",
                skipped, Gm()?.gameState);
        }

        // Goes to the church hub with the named loading mode (the first one
        // when none is given).
        private static string GoToHub(string mode)
        {
            var modes = Enum.GetNames(typeof(LoadingMode));
            var chosen = mode == null
                ? (LoadingMode)Enum.GetValues(typeof(LoadingMode)).GetValue(0)
                : (LoadingMode)Enum.Parse(typeof(LoadingMode), mode, true);
            Gm().GoToChurchHub(chosen, "");
            // The valid mode names are listed in the result so the next command can pick one.
            return string.Format("going to the church hub ({0}; modes: {1})",
                chosen, string.Join("/", modes));
        }

        private void Update()
        {
            if (Time.unscaledTime < nextPoll)
            {
                return;
            }
            // Unscaled time keeps the polling going while the game's time scale is zero, such as
            // in a pause menu; nextPoll starts at zero, so the first Update polls at once.
            nextPoll = Time.unscaledTime + 0.25f;
            string[] lines = Take();
            if (lines == null)
            {
                return;
            }
            foreach (string raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Split on single spaces gives an empty argument for every extra space. For
                // example, "give  X" (two spaces) passes "" as args[0] and "X" as args[1].
                var parts = line.Split(' ');
                // Each line is caught on its own, so a failing line is logged and the later lines
                // still run.
                try
                {
                    Func<string[], string> run;
                    // Command names are matched case-sensitively, because the dictionary uses the
                    // default string comparer.
                    if (!Commands.TryGetValue(parts[0], out run))
                    {
                        throw new Exception("unknown command");
                    }
                    string result = run(parts.Skip(1).ToArray());
                    Plugin.Log.LogInfo("[devcmd] done " + line + ": " + result);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[devcmd] failed " + line + ": " + ex.Message);
                }
            }
        }

        // Takes the command file: renamed aside first, so new commands land in
        // a fresh file. Null when there is nothing to read or the file is in use.
        private string[] Take()
        {
            try
            {
                // The lines of the leftover copy were already run, so it is only deleted here.
                // While the delete keeps failing, every poll returns null and newer commands wait.
                if (takenRan)
                {
                    try
                    {
                        File.Delete(TakenPath);
                        // Cleared only after the delete succeeds, so a failed delete is retried on
                        // the next poll.
                        takenRan = false;
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                }
                // A taken copy already in place means an earlier poll renamed it but could not
                // read it, so it is read now. The command file is left alone until then, so newer
                // commands wait behind the older ones.
                if (!File.Exists(TakenPath))
                {
                    if (!File.Exists(FilePath))
                    {
                        return null;
                    }
                    // Renaming before reading means a writer adding commands during the read
                    // creates a new command file instead of writing into the one being read.
                    File.Move(FilePath, TakenPath);
                }
                string[] lines = File.ReadAllLines(TakenPath);
                // A failed Delete leaves the taken copy in place: its lines are
                // delivered now and must not run again on the next poll.
                try
                {
                    File.Delete(TakenPath);
                }
                catch (Exception)
                {
                    // Every exception is caught here so the lines already read are still returned;
                    // the flag stops them running twice.
                    takenRan = true;
                }
                return lines;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        // Starts a new game in the given save slot from the main menu.
        private static string NewGame(int slot)
        {
            var menu = FindFirstObjectByType<MenuManager>();
            if (menu == null)
            {
                throw new Exception("not in the main menu");
            }
            menu.LaunchGameForSlot(slot, true, null, null);
            return "launching a new game in test slot " + slot;
        }

        // Lists the visible renderers whose bounds come within the radius of
        // the head, skipping hidden renderers, the player's own visuals and
        // layers the player camera does not draw.
        private static string NearHead(float radius)
        {
            if (!HeadRig.HasPose)
            {
                throw new Exception("no head pose");
            }
            var head = HeadRig.HeadWorldPosition;
            var held = HandRig.Held != null ? HandRig.Held.transform : null;
            var player = Gm()?.PlayerScript;
            var cam = player != null ? player.playerCamera : null;
            var playerVisuals = new HashSet<Renderer>(player != null && player.playerVisuals != null
                ? player.playerVisuals : new Renderer[0]);
            var found = new List<string>();
            int unlocalized = 0;
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Shadow-only renderers draw no visible surface, so they cannot be what is in
                // view.
                if (!r.enabled || r.forceRenderingOff
                    || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                    || HandRig.Hidden.Contains(r) || playerVisuals.Contains(r))
                {
                    continue;
                }
                // Each bit of the culling mask stands for one layer. For layer 8, a mask of 0x100
                // shifted right by 8 leaves 1, so the renderer is kept. With no player camera, no
                // layer is filtered.
                if (cam != null && ((cam.cullingMask >> r.gameObject.layer) & 1) == 0)
                {
                    continue;
                }
                var b = r.bounds;
                // SqrDistance is zero when the head is inside the bounds, so a renderer that
                // encloses the head reports 0.00 m.
                float d = Mathf.Sqrt(b.SqrDistance(head));
                if (d > radius)
                {
                    continue;
                }
                // Large bounds are counted but not listed.
                if (b.extents.sqrMagnitude > 1f)
                {
                    unlocalized++;
                    continue;
                }
                // IsChildOf is also true for the held transform itself.
                bool isHeld = held != null && r.transform.IsChildOf(held);
                found.Add(string.Format("{0} [{1}, layer {2}{3}] {4:0.00} m, {5:0.00} m across",
                    PathOf(r.transform), r.GetType().Name, r.gameObject.layer,
                    isHeld ? ", held item" : "", d, b.size.magnitude));
            }
            return found.Count + " renderer(s) within " + radius.ToString("0.00") + " m of the head"
                + (unlocalized > 0 ? " (" + unlocalized + " with bounds over a metre not counted)" : "")
                + (found.Count > 0 ? ": " + string.Join("; ", found) : "");
        }

        // Logs a transform subtree with its local transforms and component
        // names ("player", "weapon"), the root canvases ("canvases"), the
        // cameras ("cameras"), or every graphic under the active root canvases
        // with its colour, size, alpha, shader, fill amount and text ("ui").
        private static string Dump(string what)
        {
            var sb = new System.Text.StringBuilder();
            if (what == "player")
            {
                var p = Gm()?.PlayerScript;
                if (p == null)
                {
                    throw new Exception("no player");
                }
                DumpTree(p.transform, sb, 0, 7);
            }
            else if (what == "weapon")
            {
                // From the weapons root, or the player camera when there is none.
                var p = Gm()?.PlayerScript;
                if (p == null)
                {
                    throw new Exception("no player");
                }
                DumpTree(p.weaponsRoot != null ? p.weaponsRoot : p.playerCamera.transform, sb, 0, 14);
            }
            else if (what == "canvases")
            {
                // Inactive canvases are included, so disabled ones still appear with active False.
                foreach (var c in FindObjectsByType<Canvas>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None).Where(c => c.isRootCanvas))
                {
                    sb.AppendLine(string.Format("canvas {0} mode {1} cam {2} sort {3} active {4}",
                        PathOf(c.transform), c.renderMode,
                        c.worldCamera ? c.worldCamera.name : "-", c.sortingOrder, c.isActiveAndEnabled));
                }
            }
            else if (what == "cameras")
            {
                var cams = FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < cams.Length; i++)
                {
                    var c = cams[i];
                    sb.AppendLine(string.Format("camera {0} enabled {1} depth {2} mask {3:X} fov {4:0.0} target {5}",
                        PathOf(c.transform), c.isActiveAndEnabled, c.depth, c.cullingMask,
                        c.fieldOfView, c.targetTexture ? c.targetTexture.name : "-"));
                }
            }
            else if (what == "ui")
            {
                // Unlike "canvases", this skips inactive canvases, and
                // GetComponentsInChildren(false) skips inactive graphics.
                foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.isRootCanvas))
                {
                    var graphics = c.GetComponentsInChildren<Graphic>(false);
                    for (int gi = 0; gi < graphics.Length; gi++)
                    {
                        var g = graphics[gi];
                        var rect = g.rectTransform.rect;
                        // Newlines are flattened so each graphic stays on one log line.
                        string extra = g is TMP_Text text ? " \"" + text.text.Replace("\n", " ") + "\"" : "";
                        string fill = g is Image img && img.type == Image.Type.Filled
                            ? " fill " + img.fillAmount.ToString("0.00") : "";
                        // The null check matters because a canvas with no world camera would
                        // otherwise compare equal to a null UI camera.
                        string px = c.worldCamera == VRUI.UiCamera && VRUI.UiCamera != null
                            ? " px " + VRUI.PixelRect(g.rectTransform) : "";
                        var material = g.materialForRendering;
                        sb.AppendLine(string.Format("{0} [{1}] col {2} size {3:0}x{4:0}",
                            PathOf(g.transform), g.GetType().Name, ColorUtility.ToHtmlStringRGBA(g.color),
                            rect.width, rect.height)
                            + string.Format(" alpha {0:0.##}{1} shader {2}{3}{4}",
                            g.canvasRenderer.GetInheritedAlpha(), px,
                            material != null && material.shader != null ? material.shader.name : "-",
                            fill, extra));
                    }
                }
            }
            else
            {
                throw new Exception("dump player|weapon|canvases|cameras|ui");
            }
            Plugin.Log.LogInfo("[dump " + what + "]\n" + sb);
            return "dumped";
        }

        private static void DumpTree(Transform t, System.Text.StringBuilder sb, int depth, int maxDepth)
        {
            var comps = string.Join(",",
                t.GetComponents<Component>().Where(c => c != null && !(c is Transform))
                 .Select(c => c.GetType().Name));
            // The doubled braces print literal braces around the component list.
            sb.AppendLine(string.Format("{0}{1} [{2}] lp {3} le {4} layer {5} {{{6}}}",
                new string(' ', depth * 2), t.name, t.gameObject.activeSelf ? "on" : "off",
                t.localPosition, t.localEulerAngles, t.gameObject.layer, comps));
            // The root is depth 0, so maxDepth 7 prints eight levels; anything deeper is left out.
            if (depth >= maxDepth)
            {
                return;
            }
            foreach (Transform child in t)
            {
                DumpTree(child, sb, depth + 1, maxDepth);
            }
        }

        internal static string PathOf(Transform t)
        {
            // Builds the path from the scene root, for example "Root/Arm/Hand".
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }
    }
}
