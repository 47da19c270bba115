// Stand-in for the game: its interface sound bank and mixer groups (written from the plug-in's calls; not the game's code).
using UnityEngine;
using UnityEngine.Audio;

namespace PerfectRandom.Sulfur.Core
{
    public enum UISounds
    {
        None, ICONSELECT_COPE_SELECTION3, ICONSELECT_COPE_SELECTION4, ITEM_DESELECT, BUTTON_BUTTON_DOWN, BUTTON_BUTTON_PRESS,
        BUTTON_BUTTON_PRESS_COPE, BUTTONVALID_BUTTON_DOWN, BUTTONBACK_BUTTON_DOWN, PlayErrorSound
    }

    // Clips per UISounds value (index = the value), a random variant played on its own source.
    public class SoundBankUI : StaticInstance<SoundBankUI>
    {
        public AudioClip[][] flatClipList;
        public AudioSource audioSource;

        public void PlayClip(UISounds sound)
        {
            int i = (int)sound;
            if (flatClipList == null || i <= 0 || i >= flatClipList.Length || flatClipList[i] == null || flatClipList[i].Length == 0) return;
            audioSource.PlayOneShot(flatClipList[i][Random.Range(0, flatClipList[i].Length)]);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Audio
{
    public enum MixerGroup { Interface }

    public static class MixerGroupExtensions
    {
        // The loaded mixer's group of that name.
        public static AudioMixerGroup GetMixerGroup(this MixerGroup group)
        {
            foreach (var g in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
                if (g.name == group.ToString()) return g;
            return null;
        }
    }
}
