// Stand-in for the Unity engine: the frame loop, Time, coroutines and yield instructions (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Takes one required type; Unity's attribute also has two- and three-type constructors with
    /// m_Type1 and m_Type2.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public static class Engine
    {
        /// <summary>
        /// Each RunFrame advances time by this fixed step, not by elapsed wall-clock time as
        /// Unity's player does.
        /// </summary>
        public static float FrameDelta = 1f / 90f;
        public static bool QuitRequested;
        internal static event Action InputUpdate;
        internal static event Action Render;
        public static event Action<Scene> SceneContent;
        internal static void BuildScene(Scene s) => SceneContent?.Invoke(s);
        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }
        public static void RunFrame()
        {
            SceneManager.ProcessPending();
            Time.Advance(FrameDelta);
            Safe(InputUpdate);
            Loop.StartPass();
            // Fixed steps catch up with no ceiling; Unity bounds how much time one frame may add
            // through Time.maximumDeltaTime.
            while (Time.fixedTimeRaw + Time.fixedDeltaTime <= Time.timeRaw + 1e-6f && Time.timeScale > 0 && Time.fixedDeltaTime > 0)
            {
                Time.fixedTimeRaw += Time.fixedDeltaTime; Time.inFixed = true;
                Loop.Each(c => c.fixedFn);
                if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Simulate(Time.fixedDeltaTime);
                Time.inFixed = false;
            }
            Loop.StartPass();
            if (Physics.simulationMode == SimulationMode.Update) Physics.Simulate(Time.deltaTime);
            Loop.Each(c => c.updateFn);
            Loop.Resume(Loop.Phase.Update);
            Loop.Each(c => c.lateFn);
            foreach (var d in Application.BeforeRenderList) try { ((Events.UnityAction)d)(); } catch (Exception e) { Debug.LogException(e); }
            Safe(Render);
            Loop.Resume(Loop.Phase.EndOfFrame);
            Loop.DestroyPending();
            // Application.Quit: the live behaviours hear OnApplicationQuit once, before the loop ends.
            if (QuitRequested && !quitSent)
            {
                quitSent = true;
                foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) Messages.Call(b, "OnApplicationQuit");
            }
        }
        static bool quitSent;
        static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList()) try { d(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static class Loop
    {
        internal enum Phase { Update, EndOfFrame }
        internal static readonly List<(Object obj, float due)> pendingDestroy = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static void StartPass()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var c in Messages.Sorted())
                {
                    if (c.started || c.destroyed || !(c is Behaviour b && b.isActiveAndEnabled)) continue;
                    c.started = true; any = true;
                    c.updateFn = Fn(c, "Update"); c.lateFn = Fn(c, "LateUpdate"); c.fixedFn = Fn(c, "FixedUpdate");
                    Messages.Call(c, "Start");
                }
                if (!any) break;
            }
        }
        static Action Fn(Component c, string n) { var m = Messages.Find(c.GetType(), n); return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), c, m); }
        internal static void Each(Func<Component, Action> pick)
        {
            foreach (var c in Messages.Sorted())
            {
                if (!c.started || c.destroyed) continue;
                var f = pick(c);
                if (f == null || !((Behaviour)c).isActiveAndEnabled) continue;
                try { f(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        internal static void Resume(Phase phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) { coroutines.Remove(co); continue; }
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.Stop(); coroutines.Remove(co); continue; }
                if (co.Ready(phase)) co.Step();
            }
        }
        internal static void DestroyPending()
        {
            var due = pendingDestroy.Where(p => p.due <= Time.time + 1e-6f).ToList();
            foreach (var p in due) pendingDestroy.Remove(p);
            foreach (var p in due) Object.DestroyImmediate(p.obj);
        }
    }

    public static class Time
    {
        internal static float timeRaw, fixedTimeRaw; internal static bool inFixed;
        static float dt, udt;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => inFixed ? fixedTimeRaw : timeRaw;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => udt;
        public static float fixedTime => fixedTimeRaw;
        public static int frameCount { get; private set; }
        internal static void Advance(float frame)
        {
            frameCount++; udt = frame; unscaledTime += frame;
            dt = frame * timeScale; timeRaw += dt;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1; return false;
            }
        }
        public override void Reset() => until = -1;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object wait; int waitFrame; float waitUntil;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal void Stop() { done = true; stack.Clear(); owner?.routines.Remove(this); }
        internal bool Ready(Loop.Phase phase)
        {
            switch (wait)
            {
                case WaitForEndOfFrame: return phase == Loop.Phase.EndOfFrame;
                case WaitForSeconds: return phase == Loop.Phase.Update && Time.frameCount > waitFrame && Time.time >= waitUntil;
                case Coroutine c: return phase == Loop.Phase.Update && c.done;
                default: return phase == Loop.Phase.Update && Time.frameCount > waitFrame;
            }
        }
        internal void Step()
        {
            wait = null;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator e2) { stack.Push(e2); continue; }
                if (cur is Coroutine c && c.done) continue;
                wait = cur; waitFrame = Time.frameCount;
                if (cur is WaitForSeconds w) waitUntil = Time.time + w.m_Seconds;
                return;
            }
            Stop();
        }
    }
}
