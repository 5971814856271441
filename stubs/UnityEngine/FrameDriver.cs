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

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        double resumeAt;
        int resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        /// <summary>Runs the routine on to its next wait: null for a frame, WaitForSeconds by Time.time.</summary>
        internal void Advance()
        {
            if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (done || Time.frameCount < resumeFrame || Time.timeAsDouble + 1e-6 < resumeAt) return;
            try { done = !routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; }
            if (done) return;
            // Any other yielded value, a nested coroutine included, waits one frame here; Unity
            // waits for that routine or condition.
            if (routine.Current is WaitForSeconds wait) resumeAt = Time.timeAsDouble + wait.seconds;
            else resumeFrame = Time.frameCount + 1;
        }
    }

    /// <summary>The one frame loop: the host steps it, nothing else loops.</summary>
    public static class FrameDriver
    {
        internal static readonly List<MonoBehaviour> live = new();
        internal static readonly List<Coroutine> routines = new();

        public static void Step(float deltaTime = .02f)
        {
            Time.Advance(deltaTime);
            live.RemoveAll(b => b.m_destroyed);
            var now = live.ToArray();
            foreach (var b in now)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
            // One FixedUpdate per step and no LateUpdate; Unity may run FixedUpdate zero or
            // several times a frame and sends LateUpdate.
            foreach (var message in new[] { "FixedUpdate", "Update" })
                foreach (var b in now)
                    if (b.started && b.isActiveAndEnabled) Messages.Send(b, message);
            foreach (var c in routines.ToArray()) c.Advance();
            routines.RemoveAll(c => c.done);
        }

        public static void Run(float seconds, float deltaTime = .02f)
        {
            int steps = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < steps; i++) Step(deltaTime);
        }
    }
}
