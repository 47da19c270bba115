// Stand-in for the Unity engine: Animator with its parameters and a current state per clip of its controller, advanced once a frame; animation clips (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    // The controller's states are its clips, named by the clip; the first is the default state.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
        public bool loop;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        AnimationClip state;
        float seconds;
        Dictionary<int, object> parameters = new();
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; state = value?.animationClips.FirstOrDefault(); seconds = 0f; }
        }

        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        // A trigger stays set (no transition here consumes it).
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var clip = controller?.animationClips.FirstOrDefault(c => c != null && (StringToHash(c.name) == stateNameHash || StringToHash("Base Layer." + c.name) == stateNameHash));
            if (clip == null) { Debug.LogWarning($"Animator.GotoState: State could not be found ({name})"); return; }
            if (clip != state) seconds = 0f;
            state = clip;
            if (!float.IsNegativeInfinity(normalizedTime)) seconds = normalizedTime * clip.length;
        }
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state == null ? default : new AnimatorStateInfo
        {
            fullPathHash = StringToHash("Base Layer." + state.name),
            loop = state.isLooping, normalizedTime = state.length > 0 ? seconds / state.length : 0f,
        };
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => state == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { clip = state } };
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();

        // Unity's name hash: CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return (int)(c ^ 0xFFFFFFFFu);
        }

        // Once a frame: each playing animator's state time moves on by the frame's time and its speed.
        internal static void Advance()
        {
            foreach (var a in FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (a.enabled && a.state != null) a.seconds += Time.deltaTime * a.speed;
        }
    }
}
