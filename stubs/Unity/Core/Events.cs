// Stand-in for the Unity engine: UnityEngine.Events (written from the callers; not Unity's code).
using System;
using System.Collections.Generic;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only listeners added at runtime are kept and called here; unlike Unity, this stub has no
        /// persistent listeners set in the Inspector.
        /// </summary>
        [NonSerialized] internal List<Delegate> calls = new();
        internal void Fire(Action<Delegate> each) { foreach (var d in calls.ToArray()) try { each(d); } catch (Exception e) { Debug.LogException(e); } }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() => Fire(d => ((UnityAction)d)());
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) => Fire(d => ((UnityAction<T0>)d)(arg0));
    }
}
