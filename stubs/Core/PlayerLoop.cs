// Stand-in for Unity: the player loop (frames, Time, coroutines, main-thread SynchronizationContext).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class StandInPlayerLoop
    {
        public static readonly List<Action> UiUpdaters = new List<Action>();

        // Every object not yet destroyed, in creation order (what FindObjectsByType and Reset see).
        internal static readonly List<Object> Objects = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        static MainThreadContext Context = new MainThreadContext();

        // The thread that makes the first object (the one building the scene) gets the context
        // at once, so awaits made before the first frame resume on it too.
        static StandInPlayerLoop()
        {
            InstallContext();
        }

        public static void Frame()
        {
            InstallContext();
            Time.BeginFrame();
            var behaviours = Objects.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    MonoBehaviour.Message(behaviour, "Start");
                }
            }
            foreach (var behaviour in behaviours)
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    MonoBehaviour.Message(behaviour, "Update");
                }
            }
            foreach (var coroutine in Coroutines.ToList())
            {
                if (!coroutine.done && coroutine.Ready())
                {
                    coroutine.Step();
                }
            }
            Coroutines.RemoveAll(c => c.done);
            foreach (var updater in UiUpdaters.ToList())
            {
                try
                {
                    updater();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            Context.RunPosted();
            var doomed = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var obj in doomed)
            {
                Object.DestroyImmediate(obj);
            }
        }

        // Frames about 16 ms apart (real time) until that much time has passed.
        public static void RunFor(float seconds)
        {
            double end = Time.realtimeSinceStartupAsDouble + seconds;
            do
            {
                double next = Time.realtimeSinceStartupAsDouble + 0.016;
                Frame();
                double wait = next - Time.realtimeSinceStartupAsDouble;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
            while (Time.realtimeSinceStartupAsDouble < end);
        }

        // Destroys every object and clears the loop's static state, for a fresh scene.
        public static void Reset()
        {
            foreach (var obj in Objects.OfType<GameObject>().ToList())
            {
                Object.DestroyImmediate(obj);
            }
            foreach (var obj in Objects.ToList())
            {
                Object.DestroyImmediate(obj);
            }
            PendingDestroy.Clear();
            Coroutines.Clear();
            UiUpdaters.Clear();
            // Continuations still pending from the old scene post to the old context, which never runs again.
            Context = new MainThreadContext();
            Time.Reset();
            PlayerPrefs.Forget();
            Resources.Clear();
            InstallContext();
        }

        static void InstallContext()
        {
            if (SynchronizationContext.Current != Context)
            {
                SynchronizationContext.SetSynchronizationContext(Context);
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

            public override SynchronizationContext CreateCopy() => this;

            // Runs what was posted before this frame's turn; later posts wait for the next frame.
            internal void RunPosted()
            {
                for (int count = _posted.Count; count > 0 && _posted.TryDequeue(out var item); count--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _frameStart;

        // Seconds at the start of this frame; before the first frame, the time now.
        public static float time => frameCount == 0 ? realtimeSinceStartup : (float)_frameStart;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            unscaledDeltaTime = frameCount == 0 ? 0f : (float)(now - _frameStart);
            _frameStart = now;
            frameCount++;
        }

        // The clock itself keeps running: times kept by code across a reset must not go backwards.
        internal static void Reset()
        {
            frameCount = 0;
            unscaledDeltaTime = 0f;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingFor;
        float _resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready() => _waitingFor switch
        {
            WaitForSeconds _ => Time.time >= _resumeAt,
            Coroutine other => other.done,
            _ => true,
        };

        // Runs to the next yield; a yielded IEnumerator runs nested at once.
        internal void Step()
        {
            while (!done)
            {
                bool moved;
                try
                {
                    moved = _stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    done = _stack.Count == 0;
                    continue;
                }
                object current = _stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitingFor = current;
                if (current is WaitForSeconds wait)
                {
                    _resumeAt = Time.time + wait.seconds;
                }
                return;
            }
        }
    }
}
