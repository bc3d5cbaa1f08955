// Stand-in for the Unity engine's player loop and clock: a frame advances Time, runs the fixed steps
// (FixedUpdate, then Physics.Simulate), then Update and LateUpdate, then the destroys that are due.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>
    /// What the host does each frame. The mod loaders hang their per-frame calls on the events.
    /// </summary>
    public static class Engine
    {
        private static readonly List<(Object Target, float At)> PendingDestroys = new List<(Object, float)>();
        private static double _clock;
        private static double _fixedClock;

        public static event Action FixedStepped;
        public static event Action Updated;
        public static event Action LateUpdated;

        public static void Frame(float deltaTime)
        {
            _clock += deltaTime;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            while (_fixedClock + Time.fixedDeltaTime <= _clock + 1e-6)
            {
                _fixedClock += Time.fixedDeltaTime;
                Time.realtimeSinceStartup = (float)_fixedClock;
                Send("FixedUpdate");
                FixedStepped?.Invoke();
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.realtimeSinceStartup = (float)_clock;
            Send("Update");
            Updated?.Invoke();
            Send("LateUpdate");
            LateUpdated?.Invoke();
            foreach (var pending in PendingDestroys.Where(p => p.At <= Time.realtimeSinceStartup + 1e-6f).ToList())
            {
                PendingDestroys.Remove(pending);
                if (pending.Target) pending.Target.DestroyNow();
            }
        }

        /// <summary>
        /// Destroys every object and starts the clock again, as a fresh start of the game does.
        /// </summary>
        public static void Reset()
        {
            foreach (Object obj in Object.Live.ToArray()) obj.DestroyNow();
            PendingDestroys.Clear();
            Physics.Reset();
            _clock = _fixedClock = 0;
            Time.realtimeSinceStartup = Time.deltaTime = Time.unscaledDeltaTime = 0f;
        }

        internal static void ScheduleDestroy(Object target, float at) => PendingDestroys.Add((target, at));

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.enabled) behaviour.SendMessage(message);
        }
    }
}
