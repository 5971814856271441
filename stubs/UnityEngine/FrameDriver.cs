// Stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static double timeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; private set; } = .02f;
        public static float fixedTime => time;
        public static float fixedDeltaTime { get; private set; } = .02f;
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            timeAsDouble += step;
            deltaTime = fixedDeltaTime = step;
            frameCount++;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        readonly Stack<IEnumerator> stack = new();
        double resumeAt;
        int resumeFrame;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs the routine until it waits: null for a frame, WaitForSeconds by Time.time, a nested routine or coroutine until it ends.</summary>
        internal void Advance()
        {
            while (!done)
            {
                if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
                if (waitFor != null) { if (!waitFor.done) return; waitFor = null; }
                if (Time.frameCount < resumeFrame || Time.timeAsDouble + 1e-6 < resumeAt) return;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait: resumeAt = Time.timeAsDouble + wait.seconds; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine other: waitFor = other; continue;
                    default: resumeFrame = Time.frameCount + 1; return;
                }
            }
        }
    }

    /// <summary>The one frame loop: the host steps it, nothing else loops.</summary>
    public static class FrameDriver
    {
        internal static readonly List<MonoBehaviour> live = new();
        internal static readonly List<Coroutine> routines = new();
        internal static readonly List<(Object target, double at)> doomed = new();

        public static void Step(float deltaTime = .02f)
        {
            Time.Advance(deltaTime);
            live.RemoveAll(b => b.m_destroyed);
            var now = live.ToArray();
            foreach (var b in now)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in now)
                    if (b.started && b.isActiveAndEnabled) Messages.Send(b, message);
            foreach (var c in routines.ToArray()) c.Advance();
            routines.RemoveAll(c => c.done);
            foreach (var entry in doomed.ToArray())
                if (entry.at <= Time.timeAsDouble + 1e-6) { doomed.Remove(entry); Object.DestroyImmediate(entry.target); }
        }

        public static void Run(float seconds, float deltaTime = .02f)
        {
            int steps = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < steps; i++) Step(deltaTime);
        }
    }
}
