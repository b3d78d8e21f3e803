// Stand-in for MelonLoader's coroutines: iterators stepped once per frame by MelonHost.Frame.
// null (or anything else) resumes next frame, WaitForSecondsRealtime waits on unscaled time,
// a yielded IEnumerator runs as a sub-coroutine before its parent goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public float Until;
            public int Born = Time.frameCount;
        }

        static readonly List<Routine> _running = new List<Routine>();

        // Like Unity, the first step runs at once, up to the first yield.
        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            _running.Add(r);
            Step(r);
            return r;
        }

        public static void Stop(object token) => _running.Remove(token as Routine);

        internal static void Reset() => _running.Clear();

        // A routine started during this frame (in OnUpdate, say) takes its next step next frame.
        internal static void Run()
        {
            foreach (var r in _running.ToArray())
                if (_running.Contains(r) && r.Born != Time.frameCount && Time.unscaledTime >= r.Until) Step(r);
        }

        static void Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    MelonLogger.Write("MelonLoader", "ERROR", "a coroutine failed: " + e);
                    _running.Remove(r);
                    return;
                }
                if (!_running.Contains(r)) return; // stopped from inside
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSecondsRealtime w: r.Until = Time.unscaledTime + w.waitTime; return;
                    case IEnumerator sub: r.Stack.Push(sub); continue;
                    default: return;
                }
            }
            _running.Remove(r);
        }
    }
}
