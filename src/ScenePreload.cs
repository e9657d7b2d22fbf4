/*
 * Starts loading the next scene asynchronously with activation held back, so the old scene keeps
 * running and drawing while the data is read. Poll runs each frame in the meantime; it times the
 * read and forces the switch if the transition sits idle too long. LoadScene serves a scene
 * request in one of three ways: it runs Finish on the held operation, chains a stock buffered load
 * after Finish when a different scene was asked for, or falls back to a plain load. All state is
 * static, so only one preload can exist at a time. Finish clears it once the new scene is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    /// <summary>
    /// Loads the destination scene in the background while the departure is
    /// animating, holds it back from activating, and activates it when the
    /// scene switch is asked for.
    /// </summary>
    internal static class ScenePreload
    {
        private static AsyncOperation op;
        /// <summary>
        /// Scenes that were loaded when the preload started; Finish destroys their root objects
        /// before the new scene may activate.
        /// </summary>
        private static List<Scene> oldScenes;
        /// <summary>
        /// -1 while nothing is held, so Target only means something while Held is true.
        /// </summary>
        private static int index = -1;
        private static float startedAt, readyAt;
        private static int idleFrames;   // consecutive frames the transition was waiting for the scene
        private static bool finishing;

        // How long the last preload took to read, counted from its start and
        // from the switch; -1 when none was measured.
        internal static float LastRead = -1f, LastReadAfterSwitch = -1f;

        internal static bool Held { get { return op != null; } }

        // The preload is held back from activating.
        internal static bool Stalling { get { return op != null && !op.allowSceneActivation; } }

        internal static GameScenes Target { get { return (GameScenes)index; } }

        internal static bool Start(GameScenes scene)
        {
            // Refuses while a preload is already held or the hooks are not ready, and also when
            // the game's buffered-transition matrix does not allow this pair of scenes.
            if (op != null || !HarmonyHook.PreloadReady) return false;
            try
            {
                var m = HighLogic.fetch;
                if (m == null || m.sceneBufferTransitionMatrix == null ||
                    !m.sceneBufferTransitionMatrix.GetTransitionValue(HighLogic.LoadedScene, scene))
                    return false;

                // The list is taken before the load starts, so only scenes that existed beforehand
                // count as old.
                var alive = new List<Scene>();
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    var s = SceneManager.GetSceneAt(i);
                    if (s.IsValid() && s.isLoaded) alive.Add(s);
                }

                var a = SceneManager.LoadSceneAsync((int)scene, LoadSceneMode.Single);
                if (a == null) return false;
                // While activation is held, Unity stops the operation at progress 0.9 until
                // allowSceneActivation is set, which Finish does.
                a.allowSceneActivation = false;

                op = a;
                oldScenes = alive;
                index = (int)scene;
                startedAt = Time.realtimeSinceStartup;
                readyAt = -1f;
                LastRead = LastReadAfterSwitch = -1;
                idleFrames = 0;
                finishing = false;
                HarmonyHook.TextureLoaderDeferrals = 0;

                // The departure shares the CPU with the load.
                Application.backgroundLoadingPriority = ThreadPriority.Low;
                Log.Info("preloading the " + scene + " scene behind the departure");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("scene preload not started: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Called from the departure's update loop. Logs when the preload is
        /// ready, and loads the preloaded scene directly if the transition has
        /// been left waiting for it too long.
        /// </summary>
        internal static void Poll(bool transitionIdle)
        {
            if (op == null) return;

            // 0.9 is where a held load stops, so this marks the end of reading; readyAt is set
            // only once.
            if (readyAt < 0f && op.progress >= 0.9f)
            {
                readyAt = Time.realtimeSinceStartup;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "preloaded scene ready after {0:F1} s",
                    readyAt - startedAt));
            }

            // Counts consecutive idle frames; a busy frame or a running Finish resets the count to
            // 0.
            idleFrames = transitionIdle && !finishing ? idleFrames + 1 : 0;

            // Equality fires the fallback once, on the 120th idle frame, even though the count
            // keeps rising afterwards.
            if (idleFrames == 120)
            {
                Log.Warn("a preloaded scene was left waiting - loading " + Target);
                Transitions.LoadDirect(Target);
            }
        }

        /// <summary>
        /// The coroutine that serves a scene request from the preload, or null
        /// when the request is to be loaded normally.
        /// </summary>
        internal static IEnumerator TakeOver(int sceneToBeLoaded)
        {
            if (op == null) return null;
            if (finishing)
            {
                // Already activating; this request is loaded normally.
                Log.Info("scene " + (GameScenes)sceneToBeLoaded + " requested while the preloaded " +
                    Target + " was activating - loading it normally");
                return null;
            }
            if (sceneToBeLoaded != index)
            {
                Log.Warn("scene " + (GameScenes)sceneToBeLoaded + " requested while " + Target + " was preloaded");
                // The held operation is completed first, and then the stock buffered loader loads
                // the requested scene; e.g. with EDITOR preloaded and FLIGHT requested, EDITOR
                // activates and then FLIGHT loads.
                return Chain(Finish(), sceneToBeLoaded);
            }
            return Finish();
        }

        internal static void LoadScene(int sceneToBeLoaded)
        {
            IEnumerator chain;
            try
            {
                chain = TakeOver(sceneToBeLoaded);
            }
            catch (Exception e)
            {
                Log.Warn("preloaded scene not used: " + e);
                chain = null;
            }
            // Any exception in TakeOver falls back to a plain synchronous load of the requested
            // index.
            if (chain != null)
            {
                HighLogic.fetch.StartCoroutine(chain);
                return;
            }
            SceneManager.LoadScene(sceneToBeLoaded);
        }
        /// <summary>
        /// Finishes the preload, then loads the scene that was actually asked for.
        /// </summary>
        private static System.Collections.IEnumerator Chain(IEnumerator first, int then)
        {
            while (first.MoveNext()) yield return first.Current;
            // Runs only after Finish has cleared the preload state, so Held is false during the
            // stock load.
            var stock = HighLogic.bufferedLoad(then, true);
            while (stock.MoveNext()) yield return stock.Current;
        }

        private static IEnumerator Finish()
        {
            var o = op;
            finishing = true;
            float t0 = Time.realtimeSinceStartup;

            // Start lowered the priority to Low; it is raised for the switch and ends at Normal.
            Application.backgroundLoadingPriority = ThreadPriority.High;
            int removed = DestroyOld();
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "switching to the preloaded scene ({0}, {1} old scene objects released{2})",
                o.progress >= 0.9f ? "ready" : string.Format(CultureInfo.InvariantCulture, "{0:F0} % read", o.progress / 0.009f),
                removed,
                HarmonyHook.TextureLoaderDeferrals > 0 ? ", KSPTextureLoader kept async " + HarmonyHook.TextureLoaderDeferrals + " times" : ""));

            yield return null;   // give destroyed objects one frame to actually go
            o.allowSceneActivation = true;
            while (!o.isDone)
            {
                // When the switch came before reading finished, readyAt is caught here instead of
                // in Poll.
                if (readyAt < 0f && o.progress >= 0.9f) readyAt = Time.realtimeSinceStartup;
                yield return null;
            }
            if (readyAt >= 0f)
            {
                LastRead = readyAt - startedAt;
                // Clamped at 0 because reading can finish before the switch: ready at 3 s with the
                // switch at 5 s gives 0, not -2.
                LastReadAfterSwitch = Math.Max(0f, readyAt - t0);
            }
            // State is cleared only after isDone, so Held stays true through activation and
            // TakeOver keeps seeing finishing.
            op = null;
            index = -1;
            oldScenes = null;
            finishing = false;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "preloaded scene active {0:F1} s after the switch, {1:F1} s after the preload started",
                Time.realtimeSinceStartup - t0,
                Time.realtimeSinceStartup - startedAt));
            Application.backgroundLoadingPriority = ThreadPriority.Normal;
        }

        private static int DestroyOld()
        {
            int n = 0;
            if (oldScenes == null) return 0;
            foreach (var s in oldScenes)
            {
                // Scenes that were unloaded since Start are skipped.
                if (!s.IsValid() || !s.isLoaded) continue;
                foreach (var g in s.GetRootGameObjects())
                {
                    if (g == null) continue;
                    // Object.Destroy takes effect at the end of the frame, which is why Finish
                    // yields once before activation.
                    UnityEngine.Object.Destroy(g);
                    n++;
                }
            }
            return n;
        }
    }
}
