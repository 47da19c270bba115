/*
 * Tracks one held amulet from TakenOut to Gone and decides when the medallion leaves it for the
 * wrist (a stow), when the game's own PutDownAmulet is called, and what L1 does. Patch must run
 * first: its Harmony postfixes and the Finalize prefix record the game's transitions and choices
 * in static fields. Tick reads those fields with the dialogue, shrine, loading, flashback and
 * weapon-lock state once per frame. DialogPress and PutAway turn L1 into a stow, a leave request
 * or a haptic refusal. Choices are judged by walking the NodeCanvas dialogue graph from each
 * option, and Clear resets everything between amulets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Gameplay.Items;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SulfurVR.Hands;

/// <summary>
/// The amulet for the VR player. While the amulet is out, its dialogue is watched: once it has
/// spoken (or said nothing) the medallion goes back to the wrist, L1 takes the dialogue's leave
/// choice where there is one, and an amulet the game keeps up after its dialogue is put down the
/// game's way (PutDownAmulet, its hidden lowering sped up, Unselect as a watchdog). A return to the
/// church (StartChanneling, or a choice that leads to it) and a shrine's refill keep it up.
/// The transitions are watched with harmony patches; a patch whose method is missing is logged and
/// skipped, never aborting setup.
/// </summary>
internal static class AmuletStow
{
    /// <summary>
    /// All times below are in unscaled seconds; PutDownSpeed is the animator speed Tick sets while
    /// the game's lowering plays, and only inside the Watchdog window after putDownAt.
    /// </summary>
    private const float PutDownSpeed = 4f;
    /// <summary>
    /// During the first Grace seconds after it comes out, no idle time is counted, and an L1 before
    /// any dialogue counts as a wish to leave.
    /// </summary>
    private const float Grace = 1f;
    /// <summary>
    /// Idle time needed before a stow; also the delay after a put-down before its lowering clip is
    /// logged.
    /// </summary>
    private const float IdleStow = 0.1f;
    /// <summary>
    /// After a stow that followed speech, the forced put-down waits at least this long.
    /// </summary>
    private const float ForceAfter = 0.3f;
    /// <summary>
    /// Seconds after PutDownAmulet before Unselect is called if the amulet is still held; also
    /// bounds the sped-up window.
    /// </summary>
    private const float Watchdog = 1.5f;
    /// <summary>
    /// A non-looping animation holds off idle counting only within this many seconds of coming out.
    /// </summary>
    private const float AnimHold = 8f;
    /// <summary>
    /// How long an L1 leave request waits for choices or an end before it is resolved.
    /// </summary>
    private const float LeaveWait = 4f;
    /// <summary>
    /// Once the dialogue has ended, the forced put-down waits at most this long for a playing
    /// animation.
    /// </summary>
    private const float AnimWait = 2.5f;

    private static AmuletHelper? helper;
    /// <summary>
    /// Timestamps from Time.unscaledTime; -1 means unset, and Ago prints "-" for it.
    /// </summary>
    private static float outAt = -1, stowAt = -1, choiceAt = -1, putDownAt = -1, idleSince = -1;
    private static float leaveWanted = -1, lastStowAt = -1, endedAt = -1;
    /// <summary>
    /// Per-amulet flags, all reset by Clear; committed blocks every stow path once a return to the
    /// church is chosen.
    /// </summary>
    private static bool stowed, committed, spoke, wasRunning, forced, modPutDown, sped, clipLogged;
    private static bool pickingByL1, byPlayer, wasFlashback, animWaitLogged;
    private static string stowReason = "", choiceText = "";
    /// <summary>
    /// Frame guard, so calling Tick more than once in a frame runs its body once.
    /// </summary>
    private static int tickFrame = -1;
    /// <summary>
    /// Last choice request shown by the amulet's own dialogue, set by ChoicesShown and cleared by
    /// ChoiceTaken.
    /// </summary>
    private static MultipleChoiceRequestInfo? choice;
    private static DialogController? choiceDc;
    /// <summary>
    /// Calls a walked path may pass through and still count as leaving; any other call makes Walk
    /// return Talk.
    /// </summary>
    private static readonly HashSet<string> LeaveCalls = new() { nameof(AmuletHelper.PutDownAmulet), nameof(AmuletHelper.Unselect), nameof(AmuletHelper.StopAmuletLoop), nameof(AmuletHelper.RestoreFog), nameof(AmuletHelper.PlayRustle), nameof(GameManager.SetInDialog) };
    /// <summary>
    /// Finding any of these calls on a path makes it Commit.
    /// </summary>
    private static readonly HashSet<string> ReturnCalls = new() { nameof(AmuletHelper.StartChanneling), nameof(AmuletHelper.DoneChanneling), nameof(AmuletHelper.DoAmuletTeleport), nameof(AmuletHelper.RemoveAllCharges) };

    /// <summary>
    /// Talk: stays in the dialogue or can't be known; Leave: reaches an end with no further line;
    /// LeaveAfterLine: reaches an end after at least one line; Commit: reaches a return call.
    /// </summary>
    private enum Path { Talk, Leave, LeaveAfterLine, Commit }

    /// <summary>
    /// True from a Stow until an Unstow or Clear.
    /// </summary>
    public static bool Stowed => stowed;

    public static void Patch(Harmony h)
    {
        // A method is found by name, or by name and argument types when args is given; a missing
        // one only logs a warning.
        void PatchAfter(Type t, string name, string hook, Type[]? args = null)
        {
            var m = args != null ? AccessTools.Method(t, name, args) : AccessTools.Method(t, name);
            if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(AmuletStow), hook));
            else Plugin.Log.LogWarning($"[amulet] {t.Name}.{name} not found: the medallion may stay out longer.");
        }
        // Its own leave, watched: PutDownAmulet starts its lowering, Unselect ends it;
        // StartChanneling is the game's own decision that binds the teleport.
        PatchAfter(typeof(AmuletHelper), nameof(AmuletHelper.PutDownAmulet), nameof(GamePutDown));
        PatchAfter(typeof(AmuletHelper), nameof(AmuletHelper.Unselect), nameof(GameUnselect));
        PatchAfter(typeof(AmuletHelper), nameof(AmuletHelper.StartChanneling), nameof(GameChannels));
        PatchAfter(typeof(AmuletHelper), nameof(AmuletHelper.DoneChanneling), nameof(GameTeleports));
        PatchAfter(typeof(AmuletHelper), nameof(AmuletHelper.UseShrine), nameof(GameShrine));
        PatchAfter(typeof(DialogController), nameof(DialogController.OnMultipleChoiceRequest), nameof(ChoicesShown));
        // The choice taken, read before the game acts on it.
        var finalize = AccessTools.Method(typeof(DialogController), "Finalize", new[] { typeof(MultipleChoiceRequestInfo), typeof(int) });
        if (finalize != null) h.Patch(finalize, prefix: new HarmonyMethod(typeof(AmuletStow), nameof(ChoiceTaken)));
        else Plugin.Log.LogWarning("[amulet] DialogController.Finalize not found: a leave choice sends the medallion back only when the game puts the amulet down.");
        // "clips" lists animation clips, "choice X" clicks a choice, "next" advances a line, and
        // anything else (or no argument) returns State.
        DevCommands.Register("amuletstow", a =>
            a.Length != 0 && a[0] == "clips" ? Clips()
            : a.Length > 1 && a[0] == "choice" ? Click(a[1])
            : a.Length != 0 && a[0] == "next" ? Next()
            : State());
    }

    // ------------------------------------------------------------------ the game's own transitions

    public static void TakenOut(Component item)
    {
        // Clear first, so state from an earlier amulet cannot carry over.
        Clear();
        helper = item != null ? item.GetComponent<AmuletHelper>() : null;
        outAt = Time.unscaledTime;
        lastStowAt = -1;
        // byPlayer is set only when L1 raised it and the game has not triggered its dialogue; it
        // later decides whether L1 on a line may leave.
        byPlayer = HandRig.AmuletRaised && (helper == null || !helper.dialogTriggered);
        wasFlashback = WristGear.InFlashback;
        if (helper != null && helper.animator != null) helper.animator.speed = 1f;
        string charges = "-";
        // A failing Charges read leaves "-" in the log.
        try { if (helper != null) charges = helper.Charges.ToString(); } catch { }
        Plugin.Log.LogInfo($"[amulet] out ({(HandRig.AmuletRaised ? "L1" : "brought out by the game")}), charge {charges}/5.");
    }

    public static void Gone(Component? now)
    {
        // Nothing to report or reset unless a session was started by TakenOut.
        if (helper == null && outAt < 0) return; // nothing of ours was out
        float t = Time.unscaledTime;
        if (helper != null && helper.animator != null) helper.animator.speed = 1f;
        // Its lowering was sped up and ended within moments of the put-down: the music's low-pass
        // goes back to open.
        if (sped && putDownAt >= 0 && t - putDownAt < 0.6f) StaticInstance<GameManager>.Instance?.SetMusicLowPassCutoff(22000f);
        // A change with no stow still records lastStowAt, so MedallionHome can log the return
        // time.
        if (!stowed) lastStowAt = t;
        Plugin.Log.LogInfo($"[amulet] away: {(now != null ? now.name : "nothing")} in hand, {Ago(outAt)} after it came out"
            + (choiceAt >= 0 ? $", {Ago(choiceAt)} after the choice" : "")
            + (stowed ? $", {Ago(stowAt)} after the stow ({stowReason})" : ", no stow before (the game changed the item)")
            + (putDownAt >= 0 ? $", {Ago(putDownAt)} after the game's put-down" + (sped ? $" (its lowering played x{PutDownSpeed:0})" : "") : "") + ".");
        Clear();
    }

    private static void Clear()
    {
        helper = null;
        leaveWanted = idleSince = putDownAt = choiceAt = stowAt = outAt = -1;
        animWaitLogged = wasFlashback = byPlayer = pickingByL1 = clipLogged = sped = modPutDown = forced = wasRunning = spoke = committed = stowed = false;
        endedAt = -1;
        stowReason = choiceText = "";
        choice = null;
        choiceDc = null;
    }

    public static void MedallionHome()
    {
        // Logs at most once per stow, since lastStowAt is cleared after.
        if (lastStowAt < 0) return;
        Plugin.Log.LogInfo($"[amulet] medallion back on the wrist (clac), {Ago(lastStowAt)} after the stow.");
        lastStowAt = -1;
    }

    private static void Stow(string reason)
    {
        // Only the first stow of a session counts, so its reason and time are kept.
        if (stowed || helper == null) return;
        stowed = true;
        stowAt = lastStowAt = Time.unscaledTime;
        stowReason = reason;
        Plugin.Log.LogInfo($"[amulet] stow: {reason}, {Ago(outAt)} after it came out" + (choiceAt >= 0 ? $", {Ago(choiceAt)} after the choice" : "") + "; the medallion flies back to the wrist.");
    }

    private static void Unstow(string reason)
    {
        if (!stowed) return;
        stowed = false;
        // Clearing idleSince makes idle time count from zero again before the next stow.
        idleSince = -1;
        lastStowAt = -1;
        Plugin.Log.LogInfo($"[amulet] out again: {reason}.");
    }

    private static bool DialogRunning
    {
        get
        {
            // Any exception while reading the dialogue counts as not running.
            try { return helper != null && helper.dialog != null && helper.dialog.isRunning; }
            catch { return false; }
        }
    }

    private static DialogController? Dc => StaticInstance<GameManager>.Instance?.PlayerScript?.dialogController;

    /// <summary>
    /// The dialogue is the amulet's only when the controller's current speakable is the helper's
    /// own speaker.
    /// </summary>
    private static bool IsAmuletDialog(DialogController? dc) =>
        helper != null && dc != null && dc.CurrentSpeakable != null && dc.CurrentSpeakable == helper.dialogSpeaker;

    private static bool InIntro
    {
        get
        {
            var gm = StaticInstance<GameManager>.Instance;
            return gm != null && (gm.IsOnboarding || gm.IsOnboardingLoopAround);
        }
    }

    private static EquipmentManager? Em => StaticInstance<GameManager>.Instance?.EquipmentManager;

    private static bool StillHeld
    {
        get
        {
            if (helper == null || !helper.isActiveAndEnabled) return false;
            var em = Em;
            // Held means the equipment manager's current holdable is the helper's own object.
            return em != null && em.CurrentHoldable != null && em.CurrentHoldable.gameObject == helper.gameObject;
        }
    }

    private static bool SwitchBlocked
    {
        get
        {
            var em = Em;
            return em != null && em.weaponSwitchingPrevented;
        }
    }

    private static bool Animating
    {
        get
        {
            var anim = helper != null ? helper.animator : null;
            if (anim == null || !anim.isActiveAndEnabled) return false;
            // A transition counts as animating; otherwise only a non-looping state that hasn't
            // reached its end (normalizedTime < 1) does, so a looping idle never holds anything
            // up.
            if (anim.IsInTransition(0)) return true;
            var state = anim.GetCurrentAnimatorStateInfo(0);
            return !state.loop && state.normalizedTime < 1f;
        }
    }

    public static void Tick()
    {
        if (tickFrame == Time.frameCount) return;
        tickFrame = Time.frameCount;
        // The state machine runs only while a session is open and the amulet is still the held
        // item.
        if (helper == null || outAt < 0 || !StillHeld) return;
        var gm = StaticInstance<GameManager>.Instance;
        float now = Time.unscaledTime;
        bool running = DialogRunning;
        bool atShrine = WristGear.AtShrine;
        bool loading = gm != null && gm.gameState == GameState.Loading;
        bool flashback = WristGear.InFlashback;
        bool blocked = SwitchBlocked;

        // When a flashback ends, the session clock restarts and the amulet is treated as freshly
        // raised by the game.
        if (wasFlashback && !flashback)
        {
            outAt = now;
            animWaitLogged = modPutDown = forced = byPlayer = spoke = false;
            putDownAt = endedAt = -1;
            Unstow("back from a flashback, the game raises it again");
        }
        wasFlashback = flashback;

        // When the dialogue starts, a pending put-down is dropped and the end time is cleared; a
        // stow is undone unless an L1 leave is still pending.
        if (running && !wasRunning)
        {
            if (putDownAt >= 0)
            {
                putDownAt = -1;
                modPutDown = forced = false;
            }
            if (helper.dialogTriggered) byPlayer = false;
            endedAt = -1;
            animWaitLogged = false;
            if (stowed && leaveWanted < 0) Unstow("the amulet speaks again");
        }
        // endedAt marks when the dialogue stopped, for the AnimWait limit.
        if (!running && wasRunning) endedAt = now;
        if (running) spoke = true;
        wasRunning = running;

        // A level load stows it unless a return is committed.
        if (loading && !committed) Stow("a level is loading");

        // Example: out at 10 s and a non-looping clip at half-way at 13 s gives holding, so idle
        // resets; at 18.1 s AnimHold is past and holding is false whatever plays.
        bool holding = putDownAt < 0 && now - outAt < AnimHold && Animating;
        // Example: the dialogue stops at 20 s, so idleSince becomes 20 on the first idle frame and
        // the stow comes at 20.1 s or later, reason "its dialogue is over".
        if (committed || atShrine || running || now - outAt < Grace || holding) idleSince = -1;
        else if (idleSince < 0) idleSince = now;
        else if (now - idleSince >= IdleStow) Stow(spoke ? "its dialogue is over" : "it said nothing");

        // The forced put-down runs at most once (forced), only after speech and a stow at least
        // ForceAfter ago, and never at a shrine, in the intro, while loading, in a flashback,
        // under a weapon lock or while a put-down is already known.
        if (stowed && spoke && !committed && !atShrine && !running && !loading && !flashback && !blocked && putDownAt < 0 && !forced && now - stowAt >= ForceAfter && !InIntro)
        {
            bool animating = Animating;
            // Example: dialogue ended at 20 s, so from 22.5 s on the put-down goes ahead even if a
            // clip still plays.
            bool waitedOut = endedAt >= 0 && now - endedAt >= AnimWait;
            if (animating && !waitedOut)
            {
                if (!animWaitLogged)
                {
                    animWaitLogged = true;
                    Plugin.Log.LogInfo($"[amulet] up after its dialogue, its animation still playing ({ClipNames(helper.animator.GetCurrentAnimatorClipInfo(0))}): the put-down waits for it, {AnimWait:0.0} s after the dialogue at most.");
                }
            }
            else
            {
                forced = modPutDown = true;
                Plugin.Log.LogInfo("[amulet] the game kept the amulet up after its dialogue: put down the game's way (PutDownAmulet)"
                    + (animating ? $", its animation still playing {AnimWait:0.0} s after the dialogue ({ClipNames(helper.animator.GetCurrentAnimatorClipInfo(0))})." : "."));
                helper.PutDownAmulet();
            }
        }

        // An L1 leave request ends once the dialogue has spoken and stopped; after LeaveWait it
        // either undoes the stow (still speaking) or puts down an amulet that never spoke.
        if (leaveWanted >= 0)
        {
            if (spoke && !running) leaveWanted = -1;
            else if (now - leaveWanted > LeaveWait)
            {
                leaveWanted = -1;
                if (running) Unstow("L1 on its line, but no choices came: it still speaks");
                else if (!spoke && !committed && !atShrine && !flashback && !blocked && putDownAt < 0)
                {
                    modPutDown = true;
                    Plugin.Log.LogInfo("[amulet] L1 as it came out, and it never spoke: put down the game's way (PutDownAmulet).");
                    helper.PutDownAmulet();
                }
            }
            else if (choice != null && choiceDc != null && choiceDc.InChoices && !PickLeave())
            {
                leaveWanted = -1;
                NoLeave();
                if (running) Unstow("L1, but none of its choices leaves the dialogue");
            }
        }

        // If the game has not removed the amulet within Watchdog seconds of a put-down this class
        // asked for, Unselect is called and the rest of this frame is skipped.
        if (modPutDown && putDownAt >= 0 && now - putDownAt > Watchdog)
        {
            modPutDown = false;
            putDownAt = -1;
            if (!committed && !atShrine && !flashback && !blocked)
            {
                Plugin.Log.LogInfo($"[amulet] still up {Watchdog:0.0} s after PutDownAmulet: Unselect, as at the end of its lowering.");
                if (helper.animator != null) helper.animator.speed = 1f;
                helper.Unselect();
                return;
            }
        }

        var anim = helper.animator;
        // The speed-up applies only inside the Watchdog window, only with XRBoot.Active, and never
        // while committed, at a shrine, in a flashback or under a weapon lock.
        float speed = putDownAt >= 0 && now - putDownAt < Watchdog && !committed && !atShrine && !flashback && !blocked && XRBoot.Active ? PutDownSpeed : 1f;
        if (anim != null && !Mathf.Approximately(anim.speed, speed))
        {
            anim.speed = speed;
            // sped lets Gone and GameUnselect reopen the music's low-pass after a quick lowering.
            if (speed > 1f) sped = true;
        }
        // The lowering clip is logged once, IdleStow seconds after the put-down.
        if (anim != null && putDownAt >= 0 && !clipLogged && now - putDownAt > IdleStow)
        {
            clipLogged = true;
            Plugin.Log.LogInfo($"[amulet] its lowering: now {ClipNames(anim.GetCurrentAnimatorClipInfo(0))}{(anim.IsInTransition(0) ? ", going to " + ClipNames(anim.GetNextAnimatorClipInfo(0)) : "")}, speed {anim.speed:0.#}.");
        }
    }

    // ------------------------------------------------------------------ the player's L1

    public static void DialogPress()
    {
        var dc = Dc;
        // Acts only on the amulet's own running dialogue while the amulet is held.
        if (helper == null || !StillHeld || !IsAmuletDialog(dc) || !DialogRunning) return;
        if (committed)
        {
            Plugin.Log.LogInfo("[amulet] L1: a return to the church is chosen, the amulet stays up.");
            return;
        }
        // With its choices showing, L1 picks the leave choice or buzzes when there is none.
        if (dc!.InChoices && choice != null && choiceDc == dc)
        {
            if (!PickLeave()) NoLeave();
            return;
        }
        // In a dialogue the game started, or in the intro, L1 on a line only buzzes.
        if (!byPlayer || helper.dialogTriggered || InIntro)
        {
            Plugin.Log.LogInfo("[amulet] L1 on a line of a dialogue the game started: heard out (L1 works on its choices).");
            Buzz();
            return;
        }
        // The request is kept for Tick, which resolves it when choices show or after LeaveWait.
        leaveWanted = Time.unscaledTime;
        Stow("L1 on its line (its leave choice is taken when the choices show)");
    }

    /// <summary>
    /// Returns false only when no amulet of this session is held; every other case, refusals
    /// included, returns true.
    /// </summary>
    public static bool PutAway()
    {
        if (helper == null || !StillHeld) return false;
        if (committed || WristGear.AtShrine)
        {
            Plugin.Log.LogInfo($"[amulet] L1: {(committed ? "a return to the church is under way" : "a shrine's refill")}, the amulet stays up.");
            return true;
        }
        if (WristGear.InFlashback || SwitchBlocked)
        {
            Plugin.Log.LogInfo("[amulet] L1: the game blocks weapon changes now (a flashback, the straitjacket, a car), the amulet stays up.");
            Buzz();
            return true;
        }
        float now = Time.unscaledTime;
        // Within Grace, before any speech, L1 is either refused or kept as a leave request; no
        // put-down is called.
        if (!spoke && now - outAt < Grace && !DialogRunning)
        {
            if (!byPlayer || helper.dialogTriggered || InIntro)
            {
                Plugin.Log.LogInfo("[amulet] L1 as the game brings it out to speak: heard out (L1 works on its choices).");
                Buzz();
                return true;
            }
            leaveWanted = now;
            Stow("L1 right as it came out (its leave choice is taken when the choices show)");
            return true;
        }
        // Otherwise it stows and asks for the game's put-down, unless one is already under way.
        Stow("L1");
        if (putDownAt < 0)
        {
            modPutDown = true;
            helper.PutDownAmulet();
        }
        return true;
    }

    /// <summary>
    /// The last option in enumeration order that classifies as Leave wins; failing that, the last
    /// option if it is LeaveAfterLine; else -1. Example: options to indices 0, 1, 2 as Talk, Leave,
    /// Leave give 2.
    /// </summary>
    private static int LeaveChoice(MultipleChoiceRequestInfo? info)
    {
        if (info == null || info.options == null || info.options.Count == 0) return -1;
        int leave = -1;
        foreach (var option in info.options)
            if (Classify(info, option.Value, out _) == Path.Leave) leave = option.Value;
        if (leave >= 0) return leave;
        int last = info.options.Values.Last();
        return Classify(info, last, out _) == Path.LeaveAfterLine ? last : -1;
    }

    private static bool PickLeave()
    {
        if (choice == null || choiceDc == null || !choiceDc.InChoices || choiceDc.cachedButtons == null) return false;
        int leave = LeaveChoice(choice);
        if (leave < 0) return false;
        // The button is found by the index it maps to; a missing entry gives a null key and no
        // click.
        Button button = choiceDc.cachedButtons.FirstOrDefault(kv => kv.Value == leave).Key;
        if (button == null) return false;
        leaveWanted = -1;
        // pickingByL1 is set around the click so ChoiceTaken, if reached during it, logs the pick
        // as L1 and stows on LeaveAfterLine; finally clears it even if the click throws.
        pickingByL1 = true;
        try { button.onClick.Invoke(); }
        finally { pickingByL1 = false; }
        return true;
    }

    private static void NoLeave()
    {
        Plugin.Log.LogInfo($"[amulet] L1: none of its choices leaves the dialogue ({Describe(choice)}), nothing done.");
        Buzz();
    }

    /// <summary>
    /// Short haptic pulse, the signal that L1 did nothing.
    /// </summary>
    private static void Buzz() => SteamVRInput.Haptic(!VRConfig.LeftHanded, 0.04f, 0.35f, 60f, true);

    // ------------------------------------------------------------------ patches

    private static void GamePutDown(AmuletHelper __instance)
    {
        // Each patch ignores amulets other than the one of this session.
        if (__instance == null || __instance != helper) return;
        // Only the first put-down time is kept, so the Watchdog and speed windows run from it.
        if (putDownAt < 0) putDownAt = Time.unscaledTime;
        Plugin.Log.LogInfo($"[amulet] game: PutDownAmulet, {Ago(outAt)} after it came out"
            + (choiceAt >= 0 ? $", {Ago(choiceAt)} after the choice" : "")
            + (stowAt >= 0 ? $", {Ago(stowAt)} after the stow" : "")
            + (XRBoot.Active ? $"; its lowering (hidden) plays x{PutDownSpeed:0}" : "") + ".");
        Stow("the game puts it away");
    }

    private static void GameUnselect(AmuletHelper __instance)
    {
        if (__instance == null || __instance != helper) return;
        float t = Time.unscaledTime;
        if (sped && putDownAt >= 0 && t - putDownAt < 0.6f) StaticInstance<GameManager>.Instance?.SetMusicLowPassCutoff(22000f);
        if (__instance.animator != null) __instance.animator.speed = 1f;
        Plugin.Log.LogInfo("[amulet] game: Unselect (end of its lowering)" + (putDownAt >= 0 ? $", {Ago(putDownAt)} after PutDownAmulet" : "") + ".");
    }

    private static void GameChannels(AmuletHelper __instance)
    {
        if (__instance == null || __instance != helper) return;
        // After this, Tick never stows or puts it down; pending put-down and leave request are
        // dropped.
        committed = true;
        putDownAt = leaveWanted = -1;
        Unstow("a return to the church (StartChanneling): it stays out until the teleport");
        Plugin.Log.LogInfo($"[amulet] game: StartChanneling, {Ago(outAt)} after it came out: the return is committed, nothing stows it now.");
    }

    private static void GameTeleports(AmuletHelper __instance)
    {
        if (__instance == null || __instance != helper) return;
        Plugin.Log.LogInfo($"[amulet] game: DoneChanneling (teleport), {Ago(outAt)} after it came out.");
    }

    private static void GameShrine(AmuletHelper __instance)
    {
        if (__instance == null || __instance != helper) return;
        // A shrine's refill cancels any put-down or leave this class started and brings the
        // medallion back.
        putDownAt = leaveWanted = -1;
        forced = modPutDown = false;
        Unstow("a shrine's refill");
    }

    private static void ChoicesShown(DialogController __instance, MultipleChoiceRequestInfo info)
    {
        if (!IsAmuletDialog(__instance)) return;
        choice = info;
        choiceDc = __instance;
        Plugin.Log.LogInfo($"[amulet] choices, {Ago(outAt)} after it came out: {Describe(info)}.");
    }

    private static void ChoiceTaken(DialogController __instance, MultipleChoiceRequestInfo info, int index)
    {
        if (!IsAmuletDialog(__instance) || info == null) return;
        // A second Finalize for the amulet within 0.05 s of the last is ignored, so a pick is
        // logged and acted on once.
        if (choiceAt >= 0 && Time.unscaledTime - choiceAt < 0.05f) return;
        choiceAt = Time.unscaledTime;
        var path = Classify(info, index, out var how);
        choiceText = Text(info, index);
        Plugin.Log.LogInfo($"[amulet] choice \"{choiceText}\" taken{(pickingByL1 ? " by L1" : "")}, {Ago(outAt)} after it came out: {Name(path)} ({how}).");
        // Clearing choice stops Tick and PickLeave from acting on choices already answered.
        choice = null;
        if (path == Path.Commit)
        {
            committed = true;
            return;
        }
        // A LeaveAfterLine taken by the pointer still has a line to play, so it stows only when L1
        // picked it.
        if (path == Path.Leave || (path == Path.LeaveAfterLine && pickingByL1))
            Stow(pickingByL1 ? "L1: its leave choice" : "a choice that leaves the dialogue");
    }

    // ------------------------------------------------------------------ reading the dialogue tree

    private static Path Classify(MultipleChoiceRequestInfo info, int index, out string how)
    {
        // Any exception in the walk classifies as Talk with an "error" step; how joins the steps
        // with " > ", such as "a line > end".
        var steps = new List<string>();
        Path path;
        try { path = Walk(info, index, steps); }
        catch (Exception e)
        {
            steps.Add("error " + e.GetType().Name);
            path = Path.Talk;
        }
        how = string.Join(" > ", steps);
        return path;
    }

    private static Path Walk(MultipleChoiceRequestInfo? info, int index, List<string> steps)
    {
        var parent = info?.parentNode;
        // The walk starts at the node the chosen out connection leads to; an index out of range
        // gives null, "nothing" and Talk.
        Node? node = parent != null && index >= 0 && index < parent.outConnections.Count ? parent.outConnections[index].targetNode : null;
        bool line = false;
        Path Leaves() => line ? Path.LeaveAfterLine : Path.Leave;
        // Follows the first out connection at most 16 nodes; going deeper gives "too deep" and
        // Talk.
        for (int depth = 0; node != null && depth < 16; node = node.outConnections[0].targetNode, depth++)
        {
            if (node is FinishNode)
            {
                steps.Add("end");
                return Leaves();
            }
            if (node is StatementNode)
            {
                steps.Add("a line");
                line = true;
            }
            else if (node is ActionNode actionNode)
            {
                // Each call in the action: a return call gives Commit at once, and any call
                // outside LeaveCalls gives Talk.
                foreach (var call in Calls(actionNode.action))
                {
                    steps.Add(call);
                    if (ReturnCalls.Contains(call)) return Path.Commit;
                    if (!LeaveCalls.Contains(call)) return Path.Talk;
                }
            }
            else
            {
                // Any other node type ends the walk as Talk.
                steps.Add(node.GetType().Name);
                return Path.Talk;
            }
            if (node.outConnections.Count == 0)
            {
                steps.Add("end");
                return Leaves();
            }
            // More than one way on can't be followed, so it counts as Talk. Example: a line, then
            // PutDownAmulet, then no connection gives "a line > PutDownAmulet > end" and
            // LeaveAfterLine.
            if (node.outConnections.Count > 1)
            {
                steps.Add("branches");
                return Path.Talk;
            }
        }
        steps.Add(node == null ? "nothing" : "too deep");
        return Path.Talk;
    }

    private static IEnumerable<string> Calls(ActionTask? task)
    {
        // Nested ActionLists are flattened depth-first; a function task yields its method name
        // ("?" with no target), and any other task yields its type name.
        if (task == null) yield break;
        if (task is ActionList list)
        {
            foreach (var sub in list.actions)
                foreach (var call in Calls(sub))
                    yield return call;
        }
        else if (task is ExecuteFunction_Multiplatform function)
            yield return function.targetMethod != null ? function.targetMethod.Name : "?";
        else
            yield return task.GetType().Name;
    }

    private static string Name(Path p) => p switch
    {
        Path.Commit => "return",
        Path.LeaveAfterLine => "leave after a line",
        Path.Leave => "leave",
        _ => "talk",
    };

    private static string Text(MultipleChoiceRequestInfo info, int index)
    {
        // "?" when the option or its text is missing, or the read throws.
        try { return info.options.FirstOrDefault(kv => kv.Value == index).Key?.text ?? "?"; }
        catch { return "?"; }
    }

    private static string Describe(MultipleChoiceRequestInfo? info)
    {
        if (info == null || info.options == null) return "none";
        // Every option is classified again here, for logs and dev output.
        return string.Join("; ", info.options.Select(kv =>
        {
            var path = Classify(info, kv.Value, out var how);
            return $"\"{kv.Key?.text}\" {Name(path)} ({how})";
        }));
    }

    /// <summary>
    /// Example: t = 10 and now 12.5 give "+2.50 s".
    /// </summary>
    private static string Ago(float t) => t < 0 ? "-" : $"+{Time.unscaledTime - t:0.00} s";

    private static string ClipNames(AnimatorClipInfo[]? clips)
    {
        if (clips == null || clips.Length == 0) return "nothing";
        // Each clip as name and length, "?" where the clip is null.
        return string.Join(", ", clips.Select(c => c.clip != null ? $"{c.clip.name} {c.clip.length:0.00} s" : "?"));
    }

    // ------------------------------------------------------------------ dev commands

    private static string State()
    {
        // One-line snapshot of the session for the dev console.
        var em = StaticInstance<GameManager>.Instance?.EquipmentManager;
        var dc = Dc;
        var anim = helper != null ? helper.animator : null;
        return $"held {(em != null && em.CurrentHoldable != null ? em.CurrentHoldable.name : "-")}, amulet {(helper != null ? "out" : "away")}, medallion {(HandRig.AmuletOut ? "out in front" : "on the wrist")}, "
            + $"by L1 {byPlayer}, stowed {stowed} ({stowReason}), committed {committed}, weapon changes {(SwitchBlocked ? "blocked" : "free")}, dialogue {(DialogRunning ? "running" : "-")}, amulet's choices {(dc != null && IsAmuletDialog(dc) && dc.InChoices ? Describe(choice) : "-")}, "
            + $"out {Ago(outAt)}, choice {Ago(choiceAt)}, stow {Ago(stowAt)}, put-down {Ago(putDownAt)}, animator "
            + (anim != null ? $"speed {anim.speed:0.#}, {ClipNames(anim.GetCurrentAnimatorClipInfo(0))}" : "-");
    }

    private static string Clips()
    {
        var em = StaticInstance<GameManager>.Instance?.EquipmentManager;
        // With no session open, falls back to the equipment manager's amulet holdable; no animator
        // controller throws.
        var amulet = helper != null ? helper : em?.AmuletHoldable?.GetComponent<AmuletHelper>();
        var controller = amulet != null && amulet.animator != null ? amulet.animator.runtimeAnimatorController : null;
        if (controller == null) throw new Exception("no amulet animator");
        // Distinct drops repeated clips; each clip lists its events as function@time.
        return string.Join(" | ", controller.animationClips.Distinct().Select(c =>
            $"{c.name} {c.length:0.00} s" + (c.events.Length != 0 ? ": " + string.Join(", ", c.events.Select(e => $"{e.functionName}@{e.time:0.00}")) : "")));
    }

    private static string Click(string which)
    {
        var dc = Dc;
        if (!IsAmuletDialog(dc) || !dc!.InChoices || choice == null || dc.cachedButtons == null)
            throw new Exception("no amulet choices on screen");
        int index = -1;
        // which is "leave", "last" or a 1-based position: "2" gives n = 1, the second option's
        // index; a non-number makes int.Parse throw.
        if (which == "leave") index = LeaveChoice(choice);
        else if (which == "last") index = choice.options.Values.Last();
        else
        {
            int n = int.Parse(which) - 1;
            var values = choice.options.Values.ToList();
            if (n >= 0 && n < values.Count) index = values[n];
        }
        if (index < 0) throw new Exception("no such choice: " + Describe(choice));
        Button button = dc.cachedButtons.FirstOrDefault(kv => kv.Value == index).Key;
        if (button == null) throw new Exception("its button is gone");
        // A button not yet interactable is refused rather than clicked.
        if (!button.IsInteractable()) throw new Exception("not clickable yet (the choices are still opening)");
        string text = Text(choice, index);
        // The click goes through the EventSystem's pointer-click handler rather than
        // onClick.Invoke, as a pointer would.
        var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute<IPointerClickHandler>(button.gameObject, click, ExecuteEvents.pointerClickHandler);
        return $"clicked \"{text}\"";
    }

    private static string Next()
    {
        var dc = Dc;
        if (!IsAmuletDialog(dc) || !DialogRunning) throw new Exception("the amulet is not speaking");
        // With choices showing there is no line to advance; one must be clicked instead.
        if (dc!.InChoices) throw new Exception("its choices are on screen: " + Describe(choice));
        dc.AcceptDialogOption();
        return "next line (the game's Submit)";
    }
}
