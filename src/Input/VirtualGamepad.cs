using System;
using System.Diagnostics.CodeAnalysis;
using CMF;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.UI;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SulfurVR.Input
{
    // Sulfur speaks Unity's standard gamepad. The VR controllers are turned into one,
    // reusing the game's own controller bindings. The one patch below catches the
    // game's rumble for that pad so it can be sent to the controllers instead.

    internal sealed class VirtualGamepad : MonoBehaviour
    {
        private static float rumbleLow;
        private static float rumbleHigh;

        // Move and turn swap sides with the left-handed setting.
        private Vector2 turnIn;
        /// <summary>
        /// -1 lets the very first frame feed.
        /// </summary>
        private int fedFrame = -1;
        private bool dashboard;

        // A trigger still held when a menu opens is ignored until it is let go.
        private bool leftLatched;
        private bool rightLatched;
        private bool snapArmed = true;

        // Dual wielding presses a trigger past half its travel and lets it go only
        // below a little over a third, so a trigger resting near the point does not chatter.
        private static bool dualDownL, dualDownR;

        private static bool gripLatchedL, gripLatchedR;

        // Simulated input from the dev commands.
        private static float simUntil;
        private static Vector2 simMove, simTurn;
        private static float simFire;
        private static string simButton;
        private static float simAimUntil;

        // Set once the held grip is a throw rather than a strike.
        private static bool gripHeldForThrow;
        private static float gripSince = -1f;

        private static int hookFailures;

        private float amuletUntil;
        private bool simAmuletWas;
        // Jump that closed the VR menu stays off the pad until it is let go, so the game menu it
        // returns to is not left at once by B.
        private bool jumpFromMenu;

        // A fast swing of the free hand while the blade is out counts as a strike.
        private Vector3 lastFree;
        private float freeSpeed;
        private float strikeUntil, nextStrike;
        private bool haveFree;

        // The head has to sink a little before the pad calls it a crouch, and rise back
        // past the other limit: without the gap, hovering at one height chatters.
        private bool physicalWish;
        private bool physicalCrouched;
        public static bool CrouchFromButton;

        /// <summary>
        /// -1 means no rumble burst is being traced for that motor.
        /// </summary>
        private static readonly float[] rumbleSince = { -1f, -1f };
        private static readonly float[] rumblePeak = new float[2];
        private float pulseUntil;
        private float nextPulse;
        public static Gamepad Pad { get; private set; }

        public static Vector2 WeaponStick { get; private set; }

        public static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Gamepad), nameof(Gamepad.SetMotorSpeeds)),
                new HarmonyMethod(typeof(VirtualGamepad), nameof(CatchRumble)));
        }

        /// <summary>
        /// Harmony prefix. Returning false skips SetMotorSpeeds only for this virtual pad, so a
        /// real pad still rumbles. The speeds are kept here and replayed on the controllers every
        /// frame by SendRumble.
        /// </summary>
        private static bool CatchRumble(Gamepad __instance, float lowFrequency, float highFrequency)
        {
            if (!ReferenceEquals(__instance, Pad))
                return true;
            rumbleLow = lowFrequency;
            rumbleHigh = highFrequency;
            return false;
        }

        private void Awake()
        {
            ButtonIcons.Detect();
            // Detect has to run first, since it picks the device name.
            Pad = InputSystem.AddDevice<Gamepad>(ButtonIcons.PlayStation
                ? "SulfurVR DualSense" : "SulfurVR Gamepad");
            InputSystem.onBeforeUpdate += Feed;

            // For checking the game's own screens without playing through them by hand.
            DevCommands.Register("vrpress", a =>
            {
                ResetSim();
                simButton = a[0];
                simUntil = Time.unscaledTime + (a.Length > 1 ? float.Parse(a[1]) : 0.2f);
                return "pressing " + a[0];
            });
            DevCommands.Register("vrmove", a =>
            {
                ResetSim();
                simMove = new Vector2(float.Parse(a[0]), float.Parse(a[1]));
                simUntil = Time.unscaledTime + float.Parse(a[2]);
                return "moving";
            });
            DevCommands.Register("vrfire", a =>
            {
                ResetSim();
                simFire = 1f;
                simUntil = Time.unscaledTime + float.Parse(a[0]);
                return "firing";
            });
            DevCommands.Register("vraim", a =>
            {
                simAimUntil = Time.unscaledTime + (a.Length > 0 ? float.Parse(a[0]) : 1f);
                return "aiming";
            });
            DevCommands.Register("vrstick", a =>
            {
                ResetSim();
                simTurn = new Vector2(float.Parse(a[0]), float.Parse(a[1]));
                simUntil = Time.unscaledTime + float.Parse(a[2]);
                return "turning stick " + simTurn;
            });

            Plugin.Log.LogInfo("Virtual gamepad added for the VR controllers.");
        }

        private static void ResetSim()
        {
            simMove = simTurn = Vector2.zero; simFire = 0f; simButton = null;
        }

        internal static void HoldFire(float seconds)
        {
            ResetSim();
            // Zero or less cancels any simulated fire.
            simFire = seconds > 0 ? 1f : 0f;
            simUntil = seconds > 0 ? Time.unscaledTime + seconds : 0f;
        }

        private void OnDestroy()
        {
            // Unhooked and removed so a destroyed instance is not fed and the game keeps no stale
            // pad.
            InputSystem.onBeforeUpdate -= Feed;
            if (Pad != null)
                InputSystem.RemoveDevice(Pad);
        }

        private static bool UiMode()
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerScript == null)
                return true; // In menus there is no current player.
            var s = gm.gameState;
            return s == GameState.PauseMenu || s == GameState.Inventory
                   || s == GameState.WorkBench || s == GameState.MainMenu || s == GameState.MenuInUI;
        }

        private void Feed()
        {
            // onBeforeUpdate can fire more than once in a frame. Feeding again would advance the
            // edge, latch and smoothing state twice.
            if (fedFrame == Time.frameCount || Pad == null)
                return; // Once per rendered frame.
            fedFrame = Time.frameCount;

            SteamVRInput.Update();
            try { SessionReplay.Apply(); }
            catch (Exception e) { HookFailed("replay", e); }
            try { Throwing.Sample(); }
            catch (Exception e) { HookFailed("throw sampling", e); }

            // System dashboard: SteamVR has taken the controllers. Hold the pad still and
            // pause the game for as long as it is open, so nothing happens to the player
            // while they are in it.
            if (SteamVRInput.DashboardOpen)
            {
                if (!dashboard)
                {
                    dashboard = true;
                    var gm = StaticInstance<GameManager>.Instance;
                    if (gm != null && gm.PlayerScript != null && gm.gameState == GameState.Playing)
                        gm.PauseGame(true);
                    Plugin.Log.LogInfo("SteamVR menu open: game paused, input held.");
                }
                // A default state releases every button and centres the sticks. Rumble is cleared
                // so the hands stay still in the dashboard.
                InputSystem.QueueStateEvent(Pad, new GamepadState());
                rumbleLow = rumbleHigh = 0f;
                return;
            }
            dashboard = false;

            bool sim = Time.unscaledTime < simUntil;
            bool Sim(string name) => sim && simButton == name;
            bool lh = VRConfig.LeftHanded;
            Vector2 moveIn = lh ? SteamVRInput.Turn : SteamVRInput.Move;
            turnIn = lh ? SteamVRInput.Move : SteamVRInput.Turn;
            float aimRaw = SteamVRInput.Aim;
            float fireRaw = SteamVRInput.Fire;
            if (sim && simTurn != Vector2.zero)
                turnIn = simTurn;
            // Exposed after the handedness swap and any simulated override.
            WeaponStick = turnIn;
            Vector2 move = sim && simMove != Vector2.zero ? simMove : moveIn;

            bool ui = UiMode();
            bool vrmenu = VRMenu.Open;
            if (vrmenu) jumpFromMenu = true; else if (!SteamVRInput.Jump.Down) jumpFromMenu = false;
            try { TwoHand.Tick(ui); }
            catch (Exception e) { HookFailed("two-handed hold", e); }

            // The simulated press has to arrive as an edge.
            bool simAmulet = Sim("amulet");
            // Edge detection fires the simulated amulet once, not every frame it is held.
            bool simAmuletPress = simAmulet && !simAmuletWas;
            simAmuletWas = simAmulet;

            // In a menu both triggers are latched, so a trigger still squeezed when play resumes
            // does not fire until it drops below 0.1.
            if (ui) { leftLatched = rightLatched = true; }
            if (leftLatched && aimRaw < 0.1f) leftLatched = false;
            if (rightLatched && fireRaw < 0.1f) rightLatched = false;
            float aimV = leftLatched ? 0f : aimRaw;
            float fireV = rightLatched ? 0f : fireRaw;

            bool simAim = Time.unscaledTime < simAimUntil;
            bool simFireOn = sim && simFire > 0f;
            float l, r, weapon;
            if (!ui && HandRig.IsDual)
            {
                if (simAim) aimV = 1f;
                if (simFireOn) fireV = Mathf.Max(fireV, simFire);
                // Hysteresis. At 0.4 a trigger that is already down stays down, and one that is up
                // does not press.
                dualDownL = dualDownL ? aimV > 0.35f : aimV >= 0.5f;
                dualDownR = dualDownR ? fireV > 0.35f : fireV >= 0.5f;
                weapon = dualDownL || dualDownR ? 1f : 0f;
                // In dual wield, either hand's trigger drives the pad's single fire trigger. Which
                // hand fired goes to HandRig on its own.
                l = 0f; r = weapon;
                HandRig.UpdateDualTriggers(dualDownL, dualDownR);
            }
            else
            {
                dualDownL = dualDownR = false;
                HandRig.ClearDualTriggers();
                // Left-handed, the left trigger fires and the right one aims.
                weapon = simFireOn ? simFire : (lh ? aimV : fireV);
                float aux = simAim ? 1f : (lh ? fireV : aimV);
                // In a menu the triggers are not passed on.
                l = ui ? 0f : aux; r = ui ? 0f : weapon;
            }

            // Grips latch the same way, so a grip held while leaving a menu neither strikes nor
            // throws.
            if (ui) { gripLatchedL = gripLatchedR = true; }
            if (gripLatchedL && !SteamVRInput.GripLeft.Down) gripLatchedL = false;
            if (gripLatchedR && !SteamVRInput.GripRight.Down) gripLatchedR = false;

            // A grip claimed by the inventory pointer presses no pad button.
            bool rightClaimed = InventoryPointer.GripClaimed(false);
            bool leftClaimed = InventoryPointer.GripClaimed(true);

            var state = new GamepadState
            {
                leftStick = Redirect(move, lh, !ui),
                rightStick = Vector2.zero,
                leftTrigger = l,
                rightTrigger = r,
            };

            if (ui)
            {
                var amuletGrip = lh ? SteamVRInput.GripRight : SteamVRInput.GripLeft;
                bool amuletChoice = amuletGrip.Pressed && !(lh ? rightClaimed : leftClaimed) && !vrmenu;
                // The press that works the amulet's dialogue is not its shoulder button too: a choice that
                // ends the dialogue is back in play at once, where L1 would raise the amulet again.
                bool rotate = SteamVRInput.GripRight.Down && !rightClaimed && !(lh && amuletChoice);
                bool quickslot = SteamVRInput.GripLeft.Down && !leftClaimed && !(!lh && amuletChoice);
                if (amuletChoice || simAmuletPress)
                    try { AmuletStow.DialogPress(); }
                    catch (Exception e) { HookFailed("amulet's leave choice", e); }
                state = state
                    .WithButton(GamepadButton.A, SteamVRInput.Interact.Down || SteamVRInput.Reload.Down
                        || Sim("interact") || Sim("reload"))
                    .WithButton(GamepadButton.B, !vrmenu && !jumpFromMenu && (SteamVRInput.Jump.Down || Sim("jump") || Sim("back")))
                    .WithButton(GamepadButton.X, !vrmenu && (SteamVRInput.Inventory.Down || Sim("inventory")))
                    .WithButton(GamepadButton.Y, !vrmenu && (SteamVRInput.Drop.Down || Sim("drop")))
                    .WithButton(GamepadButton.RightShoulder, !vrmenu && (rotate || Sim("rotate")))
                    .WithButton(GamepadButton.LeftShoulder, !vrmenu && (quickslot || Sim("quickslot")))
                    .WithButton(GamepadButton.RightStick, !vrmenu && SteamVRInput.Crouch.Down)
                    .WithButton(GamepadButton.LeftStick, !vrmenu && SteamVRInput.Sprint.Down)
                    .WithButton(GamepadButton.Start, !vrmenu && (SteamVRInput.Menu.Down || Sim("menu")));
                // Menus navigate with the D-pad, so the turn stick past 0.6 on an axis becomes a
                // direction press.
                Vector2 menuNav = turnIn;
                state = state
                    .WithButton(GamepadButton.DpadUp, menuNav.y > 0.6f)
                    .WithButton(GamepadButton.DpadDown, menuNav.y < -0.6f)
                    .WithButton(GamepadButton.DpadLeft, menuNav.x < -0.6f)
                    .WithButton(GamepadButton.DpadRight, menuNav.x > 0.6f);
            }
            else
            {
                bool strike = SwingStrike();
                state = state
                    .WithButton(GamepadButton.A, SteamVRInput.Reload.Down || SteamVRInput.Interact.Down
                        || Sim("reload") || Sim("interact"))
                    .WithButton(GamepadButton.B, SteamVRInput.Jump.Down || Sim("jump"))
                    .WithButton(GamepadButton.RightStick, PhysicalCrouchPulse()
                        || SteamVRInput.Crouch.Down || Sim("crouch"))
                    .WithButton(GamepadButton.X, SteamVRInput.Inventory.Down
                        || Sim("inventory"))
                    .WithButton(GamepadButton.RightShoulder, (MeleeGrip(weapon) || Sim("melee"))
                        || strike)
                    .WithButton(GamepadButton.LeftShoulder, AmuletPress(simAmulet))
                    .WithButton(GamepadButton.LeftStick, SteamVRInput.Sprint.Down || Sim("sprint"))
                    .WithButton(GamepadButton.Start, SteamVRInput.Menu.Down || Sim("menu"));

                // While the mechanism takes the stick, snap stays disarmed. A push still held when
                // it lets go needs to return to centre before it can snap.
                if (Rosary.Instance != null && Rosary.Instance.Tick(turnIn, Sim("rosary")))
                    snapArmed = false; // The turn stick belongs to the mechanism.
                else
                    TurnBody();
            }

            InputSystem.QueueStateEvent(Pad, state);

            if (SteamVRInput.Recenter.Pressed)
                HeadRig.Instance?.Recenter();

            SendRumble();
        }

        // The grip of the weapon hand, once any hold carried over from a menu has been let go.
        private static bool WeaponGrip()
        {
            return VRConfig.LeftHanded ? SteamVRInput.GripLeft.Down && !gripLatchedL
                : SteamVRInput.GripRight.Down && !gripLatchedR;
        }

        // Melee and throwing share the grip: once the hand has closed on a throwable, or
        // one is thrown with the trigger, the grip stays a throw rather than a strike.
        private static bool MeleeGrip(float fire)
        {
            bool held = WeaponGrip();
            if (!held)
            {
                gripHeldForThrow = false;
                gripSince = -1f;
                return false;
            }
            // -1 marks the grip as not held, and the first held frame records the start.
            if (gripSince < 0f)
                gripSince = Time.unscaledTime;

            bool throwableInHand = Throwing.HoldsThrowable;
            if (Throwing.HandClosed || (throwableInHand && fire > 0.3f))
                gripHeldForThrow = true;

            // With a throwable in hand the strike waits a moment, in case the grip
            // turns into a throw.
            return !gripHeldForThrow
                   && (!throwableInHand || Time.unscaledTime - gripSince >= 0.1f);
        }

        private static void HookFailed(string what, Exception e)
        {
            // Only the first five failures are logged, so one broken hook cannot flood the log
            // every frame.
            if (hookFailures++ < 5)
                Plugin.Log.LogError("Virtual gamepad: " + what + " failed: " + e);
        }

        // The free hand's grip takes the amulet out, or puts it away and brings back the
        // last weapon used.
        private bool AmuletPress(bool sim)
        {
            // While both hands hold the weapon, TwoHand decides what a grip press is.
            var grip = VRConfig.LeftHanded ? SteamVRInput.GripRight : SteamVRInput.GripLeft;
            // && binds tighter than ||, so EatsGrip blocks only real and faked grips. A simulated
            // press waits until 0.3 s after the last take-out pulse ended.
            if ((grip.Pressed || TwoHand.FakeGripPressed) && !TwoHand.EatsGrip
                || (sim && Time.unscaledTime >= amuletUntil + 0.3f))
            {
                var equipment = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
                if (equipment != null && equipment.IsAmuletSelected)
                {
                    HandRig.AmuletRaised = false;
                    bool putAway;
                    try { putAway = AmuletStow.PutAway(); }
                    catch (Exception e)
                    {
                        HookFailed("amulet put-away", e);
                        // Treating a failure as "put away" skips SelectLastUsedWeapon.
                        putAway = true; // Leave the selection as it is.
                    }
                    if (!putAway)
                    {
                        equipment.SelectLastUsedWeapon();
                        Plugin.Log.LogInfo(
                            "Amulet put back on the wrist (chosen, not in hand yet: the last weapon again).");
                    }
                }
                else if (HandRig.AmuletOwned)
                {
                    HandRig.AmuletRaised = true;
                    amuletUntil = Time.unscaledTime + 0.1f;
                    Plugin.Log.LogInfo("Amulet taken out.");
                }
            }
            // Taking the amulet out is a 0.1 s LeftShoulder pulse. Putting it away presses
            // nothing.
            return Time.unscaledTime < amuletUntil;
        }

        // The free hand strikes by moving quickly with the blade out.
        private bool SwingStrike()
        {
            var hand = VRConfig.LeftHanded ? SteamVRInput.LeftHand : SteamVRInput.RightHand;
            // The floor keeps a zero-length frame from dividing by zero.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            if (hand.Valid)
            {
                if (haveFree)
                    freeSpeed = Mathf.Lerp(freeSpeed,
                        (hand.Position - lastFree).magnitude / dt, 1 - Mathf.Exp(-dt / 0.04f));
                lastFree = hand.Position;
                haveFree = true;
            }
            if (Time.unscaledTime < strikeUntil)
                return true; // A strike is a short press, not a held one.
            // A swing faster than 2.2 per second presses for 0.08 s. The next strike is allowed
            // 0.45 s later.
            if (HandRig.BladeOut && freeSpeed > 2.2f && Time.unscaledTime >= nextStrike)
            {
                strikeUntil = Time.unscaledTime + 0.08f;
                nextStrike = Time.unscaledTime + 0.45f;
                SteamVRInput.Haptic(VRConfig.LeftHanded, 0.06f, 0.8f, 120f, true);
                return true;
            }
            return false;
        }

        private bool PhysicalCrouchPulse()
        {
            // A pulse already sent stays pressed for its short length.
            if (Time.unscaledTime < pulseUntil)
                return true;
            var player = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (!VRConfig.PhysicalCrouch.Value || player == null
                || player.movement == null || !HeadRig.HasPose)
            {
                physicalWish = false;
                return false;
            }
            float drop = HeadRig.HeadOffset.y;
            // The head must drop past -0.35 to want a crouch and rise above -0.25 to want to
            // stand.
            if (!physicalWish && drop < -0.35f)
                physicalWish = true;
            else if (physicalWish && drop > -0.25f)
                physicalWish = false;

            bool crouched = player.movement.isCrouching;

            // The crouch button toggles, so a pulse is sent whenever the head and the body
            // disagree, again after a pause if the first one did not take.
            if (Time.unscaledTime >= nextPulse)
            {
                // Stand up only from a crouch this method started, so a crouch made with the
                // button is not undone by a standing head.
                if ((physicalWish && !crouched)
                    || (!physicalWish && crouched && physicalCrouched))
                {
                    physicalCrouched = physicalWish;
                    CrouchFromButton = false;
                    // Each pulse is a 0.06 s press. If the body still disagrees, it is retried
                    // after 0.5 s.
                    pulseUntil = Time.unscaledTime + 0.06f;
                    nextPulse = Time.unscaledTime + 0.5f;
                    return true;
                }
            }
            // Once standing, no crouch is this one's to undo.
            if (!crouched)
                physicalCrouched = false;
            // Records whether the button crouched the player, read elsewhere.
            if (SteamVRInput.Crouch.Pressed)
                CrouchFromButton = !crouched;
            return false;
        }

        private void TurnBody()
        {
            float t = turnIn.x;
            if (VRConfig.TurnMode.Value == TurnMode.Smooth)
            {
                if (Mathf.Abs(t) > 0.15f)
                    HeadRig.Turn(t * VRConfig.SmoothTurnSpeed.Value * Time.unscaledDeltaTime);
            }
            else
            {
                // One snap per push: the stick has to come back near the centre before
                // the next one.
                if (snapArmed && Mathf.Abs(t) > 0.7f)
                {
                    snapArmed = false;
                    HeadRig.Turn(Mathf.Sign(t) * VRConfig.SnapTurnAngle.Value);
                }
                else if (Mathf.Abs(t) < 0.3f)
                    snapArmed = true;
            }
        }

        private static void SendRumble()
        {
            // Each pulse lasts 1.5 frames, with a floor of 0.011 s giving 0.0165 s, so pulses
            // overlap and a held rumble feels continuous.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.011f) * 1.5f;
            bool lh = VRConfig.LeftHanded;

            // The low motor goes to the free hand and the high motor goes to the weapon hand at
            // 160 Hz. The first Haptic argument is the left hand.
            if (rumbleLow > 0.02f)
                SteamVRInput.Haptic(!lh, dt, rumbleLow);
            if (rumbleHigh > 0.02f)
                SteamVRInput.Haptic(lh, dt, rumbleHigh, 160f);

            if (!SteamVRInput.LogPulses)
            {
                // With logging off, any open burst is dropped so a later trace does not span the
                // gap.
                rumbleSince[0] = rumbleSince[1] = -1f;
                return;
            }
            TraceRumble(0, rumbleLow, !lh);
            TraceRumble(1, rumbleHigh, lh);
        }

        // With pulse logging on, each burst of the game's rumble is summarised once it
        // ends: which hand, how long it lasted and how hard.
        private static void TraceRumble(int motor, float v, bool left)
        {
            float now = Time.unscaledTime;
            if (v > 0.02f)
            {
                // A new burst starts its clock and its peak.
                if (rumbleSince[motor] < 0f) { rumbleSince[motor] = now; rumblePeak[motor] = 0f; }
                rumblePeak[motor] = Mathf.Max(rumblePeak[motor], v);
                return;
            }
            if (rumbleSince[motor] < 0f)
                return;
            Plugin.Log.LogInfo("[haptic] " + (left ? "left" : "right")
                + " hand (" + (left == VRConfig.LeftHanded ? "weapon" : "free") + " hand): the game's rumble, "
                + (motor == 0 ? "low" : "high") + " motor, "
                + $"{now - rumbleSince[motor]:0.00} s, peak {rumblePeak[motor]:0.00}.");
            rumbleSince[motor] = -1f;
        }

        // The move stick follows the head, or the off hand's controller, rather than
        // the game camera.
        internal static bool MoveFrameOk { get; private set; }
        internal static float MoveYaw { get; private set; }
        internal static float MoveTurned { get; private set; }    // Angle from the game camera to the move direction.
        private static Vector2 Redirect(Vector2 stick, bool lh, bool turn)
        {
            MoveFrameOk = false;
            MoveTurned = 0f;
            if (!HeadRig.HasPose)
                return stick;
            var player = StaticInstance<GameManager>.Instance?.PlayerScript;
            if (player == null || player.movement == null)
                return stick;

            // The camera is Sulfur's own yaw.
            var cam = player.movement.cameraTransform != null
                ? player.movement.cameraTransform : player.movement.transform;
            float camYaw = Yaw(cam.rotation);
            float moveYaw = Yaw(HeadRig.HeadWorldRotation);

            if (VRConfig.MoveDirection.Value == MoveDirection.Controller)
            {
                var hand = lh ? SteamVRInput.RightHand : SteamVRInput.LeftHand;
                if (hand.Valid)
                {
                    HeadRig.TrackingToWorld(hand.Position, hand.Rotation, out _,
                        out var wr);
                    moveYaw = Yaw(wr);
                }
            }
            MoveFrameOk = true;
            MoveYaw = moveYaw;

            // In menus the stick is passed on as it is.
            if (!turn || stick.sqrMagnitude < 1f / 10000f)
                return stick;
            // The game turns the stick by its camera yaw, so the stick is first turned by head (or
            // hand) yaw minus camera yaw. Camera at 10° and head at 100° gives 90°, so forward
            // (0,1) becomes (1,0) and the player walks where the head faces.
            MoveTurned = Mathf.DeltaAngle(camYaw, moveYaw);
            var w = Quaternion.Euler(0, MoveTurned, 0) * new Vector3(stick.x, 0, stick.y);
            if (CharmPull.Grip > 0.001f)
            {
                // While the charm pulls, it bends the move direction (see CharmPull).
                float deg = CharmPull.BendMove(moveYaw + Mathf.Atan2(stick.x, stick.y) * Mathf.Rad2Deg,
                    player.transform.position);
                // The bent heading is rebuilt as a forward push of the stick's length, so speed is
                // kept.
                w = Quaternion.Euler(0, Mathf.DeltaAngle(camYaw, deg), 0)
                    * new Vector3(0, 0, stick.magnitude);
            }
            return new Vector2(w.x, w.z);
        }

        /// <summary>Yaw of a rotation; looking near straight up or down, its down or up axis gives the direction.</summary>
        private static float Yaw(Quaternion r)
        {
            Vector3 f = r * Vector3.forward;
            var flat = new Vector3(f.x, 0, f.z);
            // A flat length under 0.2 means the view is within about 12° of straight up or down,
            // where the forward yaw is unstable.
            if (flat.sqrMagnitude < 1f / 25f)
            {
                // Looking up, the view's down axis points the way the face turns, and looking
                // down, its up axis does.
                Vector3 v = r * (f.y > 0 ? Vector3.down : Vector3.up);
                flat = new Vector3(v.x, 0, v.z);
            }
            return Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        }
    }
}
