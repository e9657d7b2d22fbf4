using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    /// <summary>
    /// Starts the destination scene's asynchronous read BEFORE the departure is released, holding its activation.
    /// When the stock load asks for the scene, the old scenes' objects are released and the preloaded scene is
    /// activated, so the swap takes a handful of frames.
    /// </summary>
    internal static class ScenePreload
    {
        /// <summary>
        /// There is a single slot: a non-null op means a preload is held, and Start refuses a
        /// second one.
        /// </summary>
        private static AsyncOperation op;
        private static int index = -1;
        private static List<Scene> oldScenes;
        private static float startedAt;
        private static float readyAt;
        private static int idleFrames;
        private static bool finishing;

        internal static bool Held { get { return op != null; } }
        /// <summary>A read is held and its activation has not been released yet.</summary>
        internal static bool Stalling { get { return op != null && !op.allowSceneActivation; } }
        internal static GameScenes Target { get { return (GameScenes)index; } }
        /// <summary>Last preload read: seconds from LoadSceneAsync to 90 %, and from the switch to 90 %.</summary>
        internal static float LastRead = -1f;
        internal static float LastReadAfterSwitch = -1f;

        internal static bool Start(GameScenes scene)
        {
            if (op != null) return false;
            if (!HarmonyHook.PreloadReady) return false;
            try
            {
                // A scene is preloaded only where the stock load would buffer the same transition.
                // Every other transition takes its normal path.
                if (HighLogic.fetch == null || HighLogic.fetch.sceneBufferTransitionMatrix == null
                    || !HighLogic.fetch.sceneBufferTransitionMatrix.GetTransitionValue(HighLogic.LoadedScene, scene))
                    return false;   // only transitions the stock load buffers

                // The snapshot is taken before LoadSceneAsync, so the preloaded scene is never
                // among the scenes DestroyOld clears.
                var old = new List<Scene>();
                // Every loaded scene; their root objects are released at the switch.
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    Scene s = SceneManager.GetSceneAt(i);
                    if (s.IsValid() && s.isLoaded) old.Add(s);
                }

                AsyncOperation a = SceneManager.LoadSceneAsync((int)scene); // LoadSceneMode.Single
                if (a == null) return false;
                a.allowSceneActivation = false;                            // held until TakeOver() releases it
                op = a;
                oldScenes = old;
                index = (int)scene;
                startedAt = Time.realtimeSinceStartup;
                readyAt = -1f;
                LastRead = LastReadAfterSwitch = -1f;
                idleFrames = 0;
                finishing = false;
                // The counter is reset so that Finish's log counts only this preload's deferrals.
                HarmonyHook.TextureLoaderDeferrals = 0;
                // Low while reading, so the main thread keeps the CPU during the departure.
                Application.backgroundLoadingPriority = ThreadPriority.Low;
                Log.Info("preloading the " + scene + " scene behind the departure");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("scene preload not started: " + ex.Message);
                return false;
            }
        }

        /// <summary>Every Update. Watchdog: if the transition the preload belongs to stays idle for 120 frames,
        /// the preloaded scene is loaded directly.</summary>
        internal static void Poll(bool transitionIdle)
        {
            if (op == null) return;
            // While activation is held, progress stops at 0.9, so 0.9 marks a finished read.
            // readyAt is recorded once.
            if (readyAt < 0f && op.progress >= 0.9f)
            {
                readyAt = Time.realtimeSinceStartup;
                Log.Info(string.Format(CultureInfo.InvariantCulture, "preloaded scene ready after {0:F1} s", readyAt - startedAt));
            }
            // The count covers consecutive idle frames only. It stops while Finish runs. The ==
            // test fires the direct load once per idle stretch.
            idleFrames = transitionIdle && !finishing ? idleFrames + 1 : 0;
            if (idleFrames == 120)
            {
                Log.Warn("a preloaded scene was left waiting - loading " + Target);
                Transitions.LoadDirect(Target);
            }
        }

        /// <summary>The coroutine that finishes the preload for the requested scene, or null when the scene should
        /// be loaded normally. A different scene is loaded through the stock buffered load after the preload drains.</summary>
        internal static IEnumerator TakeOver(int sceneToBeLoaded)
        {
            if (op == null) return null;
            // A held activation cannot serve a second request, so returning null makes LoadScene
            // load that scene directly.
            if (finishing)
            {
                Log.Info("scene " + (GameScenes)sceneToBeLoaded + " requested while the preloaded "
                    + Target + " was activating - loading it normally");
                return null;
            }
            if (sceneToBeLoaded != index)
            {
                Log.Warn("scene " + (GameScenes)sceneToBeLoaded + " requested while " + Target + " was preloaded");
                return Chain(Finish(), sceneToBeLoaded);   // drains to completion, then the stock load
            }
            return Finish();
        }

        private static IEnumerator Chain(IEnumerator first, int then)
        {
            while (first.MoveNext()) yield return first.Current;
            IEnumerator stock = HighLogic.bufferedLoad(then, true);
            while (stock.MoveNext()) yield return stock.Current;
        }

        /// <summary>Loads a scene: runs the preload's coroutine when there is one, otherwise loads the scene directly.</summary>
        internal static void LoadScene(int sceneToBeLoaded)
        {
            IEnumerator boundary;
            // TakeOver only builds the coroutine. Finish and Chain are iterators whose bodies run
            // later under StartCoroutine, so this catch covers only TakeOver's own checks.
            try { boundary = TakeOver(sceneToBeLoaded); }
            catch (Exception ex) { Log.Warn("preloaded scene not used: " + ex); boundary = null; }
            if (boundary != null) HighLogic.fetch.StartCoroutine(boundary);
            else SceneManager.LoadScene(sceneToBeLoaded);
        }

        private static IEnumerator Finish()
        {
            AsyncOperation o = op;
            // Setting this first stops the watchdog count and sends any further TakeOver to a
            // normal load.
            finishing = true;
            float t0 = Time.realtimeSinceStartup;
            Application.backgroundLoadingPriority = ThreadPriority.High;   // full speed for the activation
            // Old roots are destroyed before activation. Destroy takes effect at the end of the
            // frame. Progress 0.45 logs as 0.45 / 0.009 = 50 %.
            int released = DestroyOld();
            Log.Info(string.Format(CultureInfo.InvariantCulture, "switching to the preloaded scene ({0}, {1} old scene objects released{2})",
                o.progress >= 0.9f ? "ready" : string.Format(CultureInfo.InvariantCulture, "{0:F0} % read", o.progress / 0.009f),
                released, HarmonyHook.TextureLoaderDeferrals > 0 ? ", KSPTextureLoader kept async " + HarmonyHook.TextureLoaderDeferrals + " times" : ""));
            yield return null;                                             // the old scenes' Destroy settles first
            o.allowSceneActivation = true;
            while (!o.isDone)
            {
                // The switch may come before the read finishes, so the ready moment can first be
                // seen here.
                if (readyAt < 0f && o.progress >= 0.9f) readyAt = Time.realtimeSinceStartup;
                yield return null;
            }
            if (readyAt >= 0f)
            {
                LastRead = readyAt - startedAt;
                // This is zero when the read was ready before the switch. For example, ready at
                // 12.0 s and switched at 14.5 s gives max(0, -2.5) = 0.
                LastReadAfterSwitch = Math.Max(0f, readyAt - t0);
            }
            // State is cleared only after isDone, so Held stays true through the whole activation.
            op = null;
            index = -1;
            oldScenes = null;
            finishing = false;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "preloaded scene active {0:F1} s after the switch, {1:F1} s after the preload started",
                Time.realtimeSinceStartup - t0, Time.realtimeSinceStartup - startedAt));
            Application.backgroundLoadingPriority = ThreadPriority.Normal;
        }

        /// <summary>Destroys the root objects of the scenes that were loaded when the preload started; returns how many.</summary>
        private static int DestroyOld()
        {
            int count = 0;
            if (oldScenes == null) return 0;
            foreach (Scene scene in oldScenes)
            {
                // Scenes that were unloaded since the snapshot are skipped.
                if (!scene.IsValid() || !scene.isLoaded) continue;
                foreach (GameObject go in scene.GetRootGameObjects())
                {
                    if (go == null) continue;
                    UnityEngine.Object.Destroy(go);
                    count++;
                }
            }
            return count;
        }
    }
}
