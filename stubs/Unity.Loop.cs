// Stand-in for Unity's player loop, Time, coroutines and yield instructions, plus the host-side driver
// HostLoop (not Unity API): HostLoop.Frame(deltaTime) runs one whole frame (Start for new scripts, Update,
// coroutines, LateUpdate, the destroy queue); HostLoop.CreatePrefab makes a prefab asset outside the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static float s_time;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static double s_lastFrameClock = -1;
        /// <summary>
        /// The stopwatch starts when the Time class is initialised, so realtimeSinceStartup counts
        /// from then in this stub, not from the start of the application as in Unity.
        /// </summary>
        internal static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time { get { return s_time; } }
        public static float deltaTime { get { return s_deltaTime; } }
        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get { return s_frameCount; } }
        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    /// <summary>An operation that finishes later (asset bundle loads); a coroutine yielding it waits for isDone.</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_isDone;

        public bool isDone { get { return m_isDone; } }

        internal void Finish()
        {
            m_isDone = true;
        }
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerator yields run inside it).</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_waitUntilTime;
        internal bool m_done;
        private bool m_running;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_stack.Clear();
            m_owner.m_coroutines.Remove(this);
        }

        /// <summary>Resumes the routine if what it waits for is over; runs it to its next yield.</summary>
        internal void Tick()
        {
            if (m_done || m_running)
                return;
            if (!Ready())
                return;
            Step();
        }

        private bool Ready()
        {
            switch (m_wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.time >= m_waitUntilTime;
                case Coroutine other:
                    return other.m_done;
                case AsyncOperation op:
                    return op.isDone;
                case IEnumerator e:
                    // CustomYieldInstruction and the like are polled once a frame.
                    return !e.MoveNext();
                default:
                    return true;
            }
        }

        internal void Step()
        {
            m_running = true;
            try
            {
                while (m_stack.Count > 0 && !m_done)
                {
                    var top = m_stack.Peek();
                    bool more;
                    try
                    {
                        more = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        HostLoop.ReportException(e);
                        Stop();
                        return;
                    }
                    if (!more)
                    {
                        m_stack.Pop();
                        m_wait = null;
                        continue;
                    }
                    var current = top.Current;
                    if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                    {
                        m_stack.Push(nested);
                        continue;
                    }
                    m_wait = current;
                    if (current is WaitForSeconds wfs)
                        m_waitUntilTime = Time.time + wfs.m_Seconds;
                    else if (current is CustomYieldInstruction cyi && !cyi.keepWaiting)
                        continue;
                    else if (current is Coroutine co && co.m_done)
                        continue;
                    return;
                }
                if (!m_done)
                {
                    m_done = true;
                    m_owner.m_coroutines.Remove(this);
                }
            }
            finally
            {
                m_running = false;
            }
        }
    }

    /// <summary>Host-side driver of the player loop (not Unity API).</summary>
    public static partial class HostLoop
    {
        private static readonly List<MonoBehaviour> s_scripts = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        private static readonly List<AsyncOperation> s_pending = new List<AsyncOperation>();

        /// <summary>Runs one whole frame: advances Time, then Start, Update, finishes pending asset loads, resumes coroutines, LateUpdate, and destroys what Destroy queued.</summary>
        public static void Frame(float deltaTime)
        {
            Time.s_frameCount++;
            // Unity caps deltaTime at Time.maximumDeltaTime; this driver applies no cap, so a
            // large step advances Time.time by the whole scaled step.
            Time.s_deltaTime = deltaTime * Time.timeScale;
            Time.s_time += Time.s_deltaTime;
            // As in Unity, the unscaled interval is the real time since the previous frame began, so a
            // slow frame shows in it; the game time above advances by the host's step.
            double now = Time.s_clock.Elapsed.TotalSeconds;
            Time.s_unscaledDeltaTime = Time.s_lastFrameClock < 0 ? deltaTime : (float)(now - Time.s_lastFrameClock);
            Time.s_lastFrameClock = now;

            foreach (var mb in Snapshot())
            {
                if (!mb.m_started && Runs(mb))
                {
                    mb.m_started = true;
                    mb.InvokeMessage("Start");
                }
            }
            foreach (var mb in Snapshot())
            {
                if (mb.m_started && Runs(mb))
                    mb.InvokeMessage("Update");
            }
            foreach (var op in s_pending.ToArray())
                op.Finish();
            s_pending.Clear();
            TickCoroutines();
            foreach (var mb in Snapshot())
            {
                if (mb.m_started && Runs(mb))
                    mb.InvokeMessage("LateUpdate");
            }
            FlushDestroyQueue();
        }

        /// <summary>A new prefab asset: a GameObject outside the scene. Its scripts get no life-cycle calls and
        /// FindObjectsByType does not see it; Object.Instantiate makes live scene copies of it.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go.m_asset = true;
            return go;
        }

        internal static void AddPending(AsyncOperation op)
        {
            s_pending.Add(op);
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        private static MonoBehaviour[] Snapshot()
        {
            return s_scripts.ToArray();
        }

        private static void TickCoroutines()
        {
            foreach (var mb in Snapshot())
            {
                if (mb.m_destroyed || mb.gameObject == null || !mb.gameObject.activeInHierarchy)
                    continue;
                foreach (var co in mb.m_coroutines.ToArray())
                    co.Tick();
            }
        }

        internal static void Register(MonoBehaviour mb)
        {
            s_scripts.Add(mb);
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            s_scripts.Remove(mb);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            obj.m_destroyQueued = true;
            s_destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.s_time + delay));
        }

        private static void FlushDestroyQueue()
        {
            var due = s_destroyQueue.Where(p => p.Value <= Time.s_time).ToList();
            s_destroyQueue.RemoveAll(p => p.Value <= Time.s_time);
            foreach (var pair in due)
            {
                pair.Key.m_destroyQueued = false;
                if (!pair.Key.m_destroyed)
                    pair.Key.DestroyNow();
            }
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            string key = type.AssemblyQualifiedName + "::" + name;
            lock (s_messages)
            {
                if (s_messages.TryGetValue(key, out var cached))
                    return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null)
                        break;
                }
                s_messages[key] = found;
                return found;
            }
        }

        internal static void ReportException(Exception e)
        {
            Debug.LogException(e);
        }
    }
}
