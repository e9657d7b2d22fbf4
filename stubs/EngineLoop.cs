/*
 * Stand-in for Unity's player loop, written for this plug-in: one call to Step is one frame at a
 * fixed step. It advances Time, finishes a requested scene load, calls Start, FixedUpdate (one
 * physics step a frame), Update and LateUpdate on the live behaviours by name as Unity does, resumes coroutines after Update and
 * at the end of the frame, lets each enabled camera "render" (Camera.onPreCull; nothing is
 * drawn), and ends the frame's key presses. Also the plain engine state the game reads: Time,
 * Screen, Application, Debug and Input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>The length of one frame, in seconds of real time.</summary>
        public static float FrameSeconds = 1f / 60f;

        private static readonly List<MonoBehaviour> awake = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();

        public static void Step()
        {
            Time.frameCount++;
            // Every frame lasts exactly FrameSeconds here, and realtimeSinceStartup also grows by
            // that step instead of by wall-clock time, unlike Unity, where deltaTime and the
            // real-time clock follow how long each frame actually takes.
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledTime += FrameSeconds;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += FrameSeconds;
            SceneManagement.SceneManager.FinishPendingLoad();
            foreach (MonoBehaviour mb in Running())
                if (!started.Contains(mb)) { started.Add(mb); Send(mb, "Start"); }
            // FixedUpdate runs exactly once per frame here, unlike Unity, which runs it zero or
            // more times a frame to keep pace with its fixed timestep.
            foreach (MonoBehaviour mb in Running()) Send(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in Running()) Send(mb, "Update");
            Resume(false);
            foreach (MonoBehaviour mb in Running()) Send(mb, "LateUpdate");
            Camera.RenderAll();
            GUIUtility.Pass(Running());
            Resume(true);
            Input.EndFrame();
        }

        /// <summary>The engine stops: every object goes; the clocks keep running.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(o);
            foreach (Object o in Object.Live.ToList()) Object.Destroy(o);
            awake.Clear();
            started.Clear();
            routines.Clear();
            Time.timeScale = 1f;
            Input.EndFrame();
            SceneManagement.SceneManager.Reset();
        }

        private static List<MonoBehaviour> Running()
        {
            return awake.Where(mb => mb.isActiveAndEnabled).ToList();
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (awake.Contains(mb)) return;
            awake.Add(mb);
            Send(mb, "Awake");
            if (!mb.destroyed && mb.enabled) Send(mb, "OnEnable");
        }

        internal static void Activated(GameObject g)
        {
            foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>())
                if (!awake.Contains(mb)) Awaken(mb);
                else if (mb.enabled) Send(mb, "OnEnable");
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool on)
        {
            if (awake.Contains(mb) && mb.gameObject.activeInHierarchy) Send(mb, on ? "OnEnable" : "OnDisable");
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            StopAll(mb);
            if (!awake.Remove(mb)) return;
            started.Remove(mb);
            if (mb.enabled) Send(mb, "OnDisable");
            Send(mb, "OnDestroy");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method by name, public or not, as Unity does.</summary>
        public static void Send(object target, string method)
        {
            if (!messages.TryGetValue((target.GetType(), method), out MethodInfo m))
            {
                for (Type t = target.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(target.GetType(), method)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                // Any message method that returns an IEnumerator is started as a coroutine here,
                // unlike Unity, which does so for Start but not for Awake or Update.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c) { if (c != null) { c.Done = true; routines.Remove(c); } }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in routines.Where(r => r.Owner == owner).ToList()) Stop(c);
        }

        private static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToList())
            {
                if (c.Done) continue;
                if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { Stop(c); continue; }
                if ((c.Waiting is WaitForEndOfFrame) != endOfFrame) continue;
                if (c.StartedFrame == Time.frameCount && !(c.Waiting is WaitForEndOfFrame)) continue;
                if (!Ready(c.Waiting)) continue;
                Advance(c);
            }
        }

        private static bool Ready(object w)
        {
            if (w is AsyncOperation op) return op.isDone;
            if (w is Coroutine other) return other.Done;
            if (w is CustomYieldInstruction y) return !y.keepWaiting;
            return true;
        }

        // Runs the routine up to its next wait.
        private static void Advance(Coroutine c)
        {
            c.StartedFrame = Time.frameCount;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; c.Stack.Clear(); break; }
                if (!more) { c.Stack.Pop(); continue; }
                object w = top.Current;
                if (w is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Waiting = w;
                return;
            }
            Stop(c);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done;
        internal int StartedFrame;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public static class Time
    {
        public static float deltaTime, unscaledDeltaTime, time, unscaledTime, realtimeSinceStartup;
        public static float timeScale = 1f;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// These are plain writable fields fixed at 1920 by 1080 here, unlike Unity, where they are
        /// read-only and report the actual screen or window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static ThreadPriority backgroundLoadingPriority = ThreadPriority.BelowNormal;

        internal static void Raise(string message, LogType type)
        {
            Console.WriteLine(message);
            // Listeners always get an empty stack trace here, unlike Unity, which normally fills
            // that argument. An exception's trace reaches them only inside the message text,
            // through ToString.
            logMessageReceived?.Invoke(message, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Raise(message?.ToString(), LogType.Log); }
        public static void LogWarning(object message) { Application.Raise(message?.ToString(), LogType.Warning); }
        public static void LogError(object message) { Application.Raise(message?.ToString(), LogType.Error); }
        public static void LogException(Exception e) { Application.Raise(e?.ToString(), LogType.Exception); }
    }

    /// <summary>The keys and buttons pressed this frame; the host presses them, the frame's end lets them go.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static readonly HashSet<int> MouseButtonsDown = new HashSet<int>();

        public static bool GetKeyDown(KeyCode key) { return KeysDown.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return MouseButtonsDown.Contains(button); }

        internal static void EndFrame() { KeysDown.Clear(); MouseButtonsDown.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
