// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>
    /// Only isDone exists in this stub, and nothing but m_done sets it; Unity's AsyncOperation also
    /// offers progress, priority, allowSceneActivation and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        public bool isDone => m_done;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_finished;
        // What the coroutine waits on.
        private object m_wait;
        private int m_resumeFrame;
        private float m_resumeTime;
        internal bool m_endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_finished = true;
            m_stack.Clear();
        }

        // Whether the wait is over in the update phase of this frame.
        internal bool Ready()
        {
            if (m_finished || m_endOfFrame) return false;
            switch (m_wait)
            {
                case null:
                    return EngineLoop.FrameCount >= m_resumeFrame;
                case WaitForSeconds _:
                    return Time.time >= m_resumeTime - 1e-6f;
                case Coroutine c:
                    return c.m_finished;
                case AsyncOperation op:
                    return op.isDone;
                case CustomYieldInstruction y:
                    return !y.keepWaiting;
                default:
                    return EngineLoop.FrameCount >= m_resumeFrame;
            }
        }

        // Runs the routine to its next yield.
        internal void Step()
        {
            m_endOfFrame = false;
            while (!m_finished)
            {
                if (m_owner == null || m_stack.Count == 0) { Finish(); return; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_finished) return;
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_wait = y;
                m_resumeFrame = EngineLoop.FrameCount + 1;
                if (y is WaitForSeconds w) m_resumeTime = Time.time + w.m_Seconds;
                if (y is WaitForEndOfFrame) m_endOfFrame = true;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) m_wait = null;
                return;
            }
        }

        private void Finish()
        {
            m_finished = true;
            m_stack.Clear();
            m_owner?.m_coroutines.Remove(this);
        }
    }

    // The running coroutines and pending Invoke calls of every behaviour.
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private static readonly List<MonoBehaviour> s_invokers = new List<MonoBehaviour>();

        internal static void Reset()
        {
            s_running.Clear();
            s_invokers.Clear();
        }

        internal static void Register(Coroutine c) => s_running.Add(c);

        private static bool OwnerRuns(Coroutine c) =>
            c.m_owner != null && c.m_owner.gameObject != null && c.m_owner.gameObject.activeInHierarchy;

        // The coroutine phase after Update: yield null, WaitForSeconds and the rest.
        internal static void RunUpdatePhase()
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                // An inactive owner only pauses its coroutines in this stub, and they go on once
                // the GameObject is active again; Unity stops all coroutines of a behaviour when
                // its GameObject is deactivated.
                if (c.m_finished || !OwnerRuns(c)) continue;
                if (c.Ready()) c.Step();
            }
            s_running.RemoveAll(c => c.m_finished || c.m_owner == null);
            foreach (MonoBehaviour b in s_invokers.ToArray())
            {
                if (b == null) continue;
                b.RunInvokes();
            }
            s_invokers.RemoveAll(b => b == null || b.m_invokes.Count == 0);
        }

        // The coroutines waiting for the end of the frame.
        internal static void RunEndOfFramePhase()
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                if (c.m_finished || !c.m_endOfFrame || !OwnerRuns(c)) continue;
                c.Step();
            }
            s_running.RemoveAll(c => c.m_finished || c.m_owner == null);
        }
    }
}
