using System.Collections.Generic;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using SulfurVR.Dev;
using SulfurVR.Input;
using UnityEngine;
using UnityEngine.Audio;
using static PerfectRandom.Sulfur.Core.UISounds;

namespace SulfurVR.Hands;

/// <summary>
/// Sound and hand feedback for the wooden rosary: the game's own UI clips, played where the event happens, and buzzes
/// on the main hand's controller.
/// </summary>
internal static class RosaryFeedback
{
    public enum Cue { Open, HoverWeapon, HoverGadget, HoverEmpty, HoverCross, Take, Quick, Cancel, Denied }

    struct Pending
    {
        public float At;
        public bool IsSound;
        public UISounds[] Clips;
        public float Seconds, Amp, Freq, Pitch, Volume;
        public Vector3 Pos;
    }

    static readonly List<Pending> pending = new List<Pending>();

    /// <summary>The game's own UI clips, by role; where the first has no clip, the next one plays.</summary>
    static readonly UISounds[] Sweep = { ICONSELECT_COPE_SELECTION3, ICONSELECT_COPE_SELECTION4 };
    static readonly UISounds[] HoverClip = { ITEM_DESELECT, BUTTON_BUTTON_DOWN }, Blip = { BUTTON_BUTTON_DOWN, ITEM_DESELECT };
    static readonly UISounds[] Click = { BUTTON_BUTTON_PRESS, BUTTON_BUTTON_PRESS_COPE }, Back = { BUTTONVALID_BUTTON_DOWN, BUTTONBACK_BUTTON_DOWN };
    /// <summary>
    /// Shared by the three hover cues; -1 lets the first hover play at once.
    /// </summary>
    static float lastHoverSound = -1f;
    const float ClipGap = 0.045f;
    public static void Play(Cue cue, Vector3 at, int slot = -1)
    {
        // Built only in test mode; elsewhere it is null and every log?. append is skipped.
        var log = TestMode.Active ? new StringBuilder() : null;
        // Slot 0 plays at 0.9, slot 3 at 1.11.
        float pitch = slot >= 0 ? 0.9f + 0.07f * slot : 1f;    // each medallion a little higher than the one before
        switch (cue)
        {
            case Cue.Open:
                // the wheel's sweep and three rising buzzes
                Sound(Sweep, at, 1.15f, 0.45f, 0, log);
                Buzz(0, 0.015f, 0.22f, 200, log);
                Buzz(0.035f, 0.015f, 0.30f, 210, log);
                Buzz(0.070f, 0.015f, 0.38f, 220, log);
                break;
            case Cue.HoverWeapon:
                // Hovers closer together than ClipGap play no further clip, but every hover still
                // buzzes.
                if (Time.unscaledTime - lastHoverSound > ClipGap) { lastHoverSound = Time.unscaledTime; Sound(HoverClip, at, pitch, 0.55f, 0, log); }
                Buzz(0, 0.016f, 0.5f, 180, log);                      // a heavier click: this one is loaded
                break;
            case Cue.HoverGadget:
                if (Time.unscaledTime - lastHoverSound > ClipGap) { lastHoverSound = Time.unscaledTime; Sound(HoverClip, at, pitch, 0.55f, 0, log); }
                Buzz(0, 0.012f, 0.38f, 250, log);
                break;
            case Cue.HoverEmpty:
                if (Time.unscaledTime - lastHoverSound > ClipGap) { lastHoverSound = Time.unscaledTime; Sound(Blip, at, 0.75f * pitch, 0.25f, 0, log); }
                Buzz(0, 0.012f, 0.18f, 110, log);
                break;
            case Cue.HoverCross: Buzz(0, 0.012f, 0.20f, 150, log); break;
            case Cue.Take:
                Sound(Click, at, 1f, 0.8f, 0, log);
                Buzz(0, 0.045f, 0.9f, 150, log);
                Buzz(0.07f, 0.03f, 0.35f, 80, log);
                break;
            case Cue.Quick:
                Sound(Click, at, 1.05f, 0.7f, 0, log);
                Buzz(0, 0.04f, 0.75f, 150, log);
                Buzz(0.06f, 0.025f, 0.3f, 80, log);
                break;
            case Cue.Cancel:
                Sound(Back, at, 1f, 0.5f, 0, log);
                Buzz(0, 0.035f, 0.22f, 90, log);
                break;
            case Cue.Denied:
                // Two low blips 90 ms apart, each with a buzz; the second of each waits for Tick.
                Sound(Blip, at, 0.55f, 0.6f, 0, log); Sound(Blip, at, 0.5f, 0.6f, 0.09f, log);
                Buzz(0, 0.025f, 0.55f, 65, log); Buzz(0.09f, 0.025f, 0.55f, 65, log);
                break;
        }
        if (log != null) Plugin.Log.LogInfo(
            "[rosary] cue " + cue + (slot >= 0 ? " on medallion " + (slot + 1) : "") + ":" + log);
    }

    /// <summary>The item's own inventory "up" sound, so the wheel and the game's inventory sound the same.</summary>
    public static void ItemSound(InventoryItem item)
    {
        if (item == null || item.itemDefinition == null) return;
        // Errors from the game's sound call are logged and swallowed, so the pick goes on.
        try { item.itemDefinition.PlayInventorySoundUp(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Rosary: item sound: " + e.Message); return; }
        if (TestMode.Active) Plugin.Log.LogInfo("[rosary] item sound: " + item.itemDefinition.displayName + " (its inventory \"up\" sound).");
    }

    /// <summary>Fires the delayed cues that are due. Called every frame.</summary>
    public static void Tick()
    {
        if (pending.Count == 0) return;
        // Unscaled time, so queued cues still fire while Time.timeScale is zero or low.
        float now = Time.unscaledTime;
        // Backwards, so RemoveAt never shifts an entry not yet checked.
        for (int i = pending.Count - 1; i >= 0; i--)
            if (pending[i].At <= now) { Fire(pending[i]); pending.RemoveAt(i); }
    }

    static void Buzz(float delay, float seconds, float amp, float freq, StringBuilder log)
    {
        var p = new Pending { At = Time.unscaledTime + delay, Seconds = seconds, Amp = amp, Freq = freq };
        // A zero delay fires in this frame, not at the next Tick.
        if (delay <= 0) Fire(p); else pending.Add(p);
        log?.Append($" buzz {(delay > 0 ? $"+{delay * 1000:0} ms " : "")}{seconds * 1000:0} ms {amp:0.00} {freq:0} Hz on the {(VRConfig.LeftHanded ? "left" : "right")} hand;");
    }

    static void Sound(UISounds[] prefs, Vector3 at, float pitch, float volume, float delay, StringBuilder log)
    {
        var p = new Pending { At = Time.unscaledTime + delay, IsSound = true, Clips = prefs, Pitch = pitch, Volume = volume, Pos = at };
        if (delay <= 0) Fire(p, log);
        else { pending.Add(p); log?.Append($" sound {prefs[0]} +{delay * 1000:0} ms pitch {pitch:0.00};"); }
    }

    static void Fire(Pending p, StringBuilder log = null)
    {
        if (!p.IsSound) { SteamVRInput.Haptic(VRConfig.LeftHanded, p.Seconds, p.Amp, p.Freq, true); return; }
        ListClipsOnce();
        AudioClip clip = null; var pref = p.Clips[0];
        // The first preference with a clip wins; pref records which one, for the log.
        foreach (var pr in p.Clips) { clip = Clip(pr); if (clip != null) { pref = pr; break; } }
        if (clip == null) { log?.Append($" sound {p.Clips[0]}: no clip;"); return; }
        var voice = Voice();
        // A null voice means the pool was just dropped; this sound is skipped.
        if (voice == null) return;
        voice.transform.position = p.Pos;   // the sound is where it happens
        voice.clip = clip; voice.pitch = p.Pitch; voice.volume = p.Volume; voice.Play();
        log?.Append($" sound {pref} ({clip.name}) pitch {p.Pitch:0.00} volume {p.Volume:0.00};");
    }

    static AudioClip Clip(UISounds s)
    {
        var bank = StaticInstance<SoundBankUI>.Instance;
        if (bank == null) return null;
        var all = bank.flatClipList; int i = (int)s;
        // Index 0, anything past the bank, and missing or empty entries count as no clip, so the
        // caller moves on to the next preference.
        if (all == null || i <= 0 || i >= all.Length || all[i] == null || all[i].Length == 0) return null;
        // A random variant each play; the int Range excludes its upper bound, so the index stays
        // inside.
        return all[i][Random.Range(0, all[i].Length)];
    }

    static AudioSource[] voices;
    static int nextVoice;

    /// <summary>A small pool, so sounds can overlap; voices stop on their own. Played on the game's interface mixer
    /// group, like the game's own UI sounds.</summary>
    static AudioSource Voice()
    {
        if (voices == null)
        {
            var host = new GameObject("SulfurVR Rosary Sounds");
            Object.DontDestroyOnLoad(host);
            // Four voices taken in turn: a fifth sound while four play restarts the one used
            // longest ago, since Play on a playing source starts it over.
            voices = new AudioSource[4];
            for (int i = 0; i < voices.Length; i++)
            {
                var go = new GameObject("Voice " + i);
                go.transform.SetParent(host.transform, false);
                var a = go.AddComponent<AudioSource>();
                // Mostly 3D; it fades beyond 0.5 m and fades no further past 8 m.
                a.playOnAwake = false; a.spatialBlend = 0.85f; a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 0.5f; a.maxDistance = 8;
                a.dopplerLevel = 0;             // a hand moving fast must not bend the pitch, which here is itself information
                a.reverbZoneMix = 0;            // the sound is close to the hand and must not take on a room's reverb
                voices[i] = a;
            }
        }
        var v = voices[nextVoice]; nextVoice = (nextVoice + 1) % voices.Length;
        // A destroyed voice drops the whole pool, and the next call builds a fresh set.
        if (v == null) { voices = null; return null; }   // rebuild next time
        var group = Group();
        // Checked on each play because the bank's own group can appear later.
        if (v.outputAudioMixerGroup != group) v.outputAudioMixerGroup = group;
        return v;
    }

    static AudioMixerGroup interfaceGroup;
    static float nextGroupTry;

    /// <summary>The game UI bank's own output group where it has one; otherwise the Interface group.</summary>
    static AudioMixerGroup Group()
    {
        var live = StaticInstance<SoundBankUI>.Instance;
        if (live != null && live.audioSource != null && live.audioSource.outputAudioMixerGroup != null)
            return live.audioSource.outputAudioMixerGroup;
        if (interfaceGroup == null && Time.unscaledTime >= nextGroupTry)
        {
            // retried every five seconds until it is found
            nextGroupTry = Time.unscaledTime + 5;
            // nextGroupTry starts at 0, so the first lookup is immediate; an exception counts as
            // not found.
            try { interfaceGroup = MixerGroup.Interface.GetMixerGroup(); } catch { interfaceGroup = null; }
        }
        return interfaceGroup;
    }

    static bool listed;

    /// <summary>In test mode, once per run: how many clips the bank holds for each sound the cues play, and the mixer
    /// group they play on.</summary>
    static void ListClipsOnce()
    {
        if (listed || !TestMode.Active) return;
        var bank = StaticInstance<SoundBankUI>.Instance;
        if (bank == null) return;
        // Set only once a bank exists, so a call before it loads tries again later.
        listed = true;
        var log = new StringBuilder();
        foreach (var s in new[] { Sweep[0], Sweep[1], HoverClip[0], Blip[0], Click[0], Click[1], Back[0], Back[1] })
        {
            var all = bank.flatClipList;
            int count = all != null && (int)s < all.Length && all[(int)s] != null ? all[(int)s].Length : 0;
            log.Append($" {s} {count};");
        }
        var group = Group();
        Plugin.Log.LogInfo($"[rosary] the game's interface clips:{log} mixer group {(group != null ? group.name : "none")}.");
    }
}
