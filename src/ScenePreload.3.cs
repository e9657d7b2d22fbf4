/*
 * Loads the next game scene asynchronously in single mode with activation held back, so it reads
 * in the background while the current scene keeps running. Start checks the game's transition
 * matrix, records the scenes loaded at that moment and resets the timers. Poll is called
 * repeatedly to log when the load is ready and to fall back to Transitions.LoadDirect after 120
 * consecutive idle calls. TakeOver hands back the coroutine that ends the preload: Finish destroys
 * the old scenes' root objects, lets Unity activate the new scene, then clears the shared state so
 * Start can accept another preload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    internal static class ScenePreload
    {
        /// <summary>
        /// Non-null exactly while a preload is held; Held and Stalling derive from it, and Start
        /// refuses a second preload until Finish sets it back to null.
        /// </summary>
        private static AsyncOperation op;
        /// <summary>
        /// Snapshot of the scenes loaded before LoadSceneAsync, taken so DestroyOld removes only
        /// the departing scenes and not the one being preloaded.
        /// </summary>
        private static List<Scene> oldScenes;
        private static float startedAt;
        /// <summary>
        /// Stays -1 until Poll first sees progress reach 0.9, so the "ready" message is logged
        /// once.
        /// </summary>
        private static float readyAt;
        /// <summary>
        /// Consecutive Poll calls with transitionIdle set while not finishing.
        /// </summary>
        private static int idleFrames;
        private static bool finishing;
        /// <summary>
        /// -1 while nothing is preloaded; otherwise the GameScenes value cast to int, which is also
        /// the build index passed to LoadSceneAsync.
        /// </summary>
        private static int index = -1;

        internal static bool Held { get { return op != null; } }
        /// <summary>
        /// Becomes false once Finish allows activation, so during Finish's final wait Held is still
        /// true but Stalling is not.
        /// </summary>
        internal static bool Stalling { get { return op != null && !op.allowSceneActivation; } }
        internal static GameScenes Target { get { return (GameScenes)index; } }

        internal static bool Start(GameScenes scene)
        {
            if (op != null || !HarmonyHook.PreloadReady) return false;
            try
            {
                // The game's buffered-transition matrix must permit a switch from the current
                // scene to the target; without it no preload starts.
                if (HighLogic.fetch == null || HighLogic.fetch.sceneBufferTransitionMatrix == null
                    || !HighLogic.fetch.sceneBufferTransitionMatrix.GetTransitionValue(HighLogic.LoadedScene, scene)) return false;

                List<Scene> loaded = new List<Scene>();
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    Scene sc = SceneManager.GetSceneAt(i);
                    if (sc.IsValid() && sc.isLoaded) loaded.Add(sc);
                }
                AsyncOperation load = SceneManager.LoadSceneAsync((int)scene, LoadSceneMode.Single);
                if (load == null) return false;
                // With activation disallowed, Unity stops the load at progress 0.9 and does not
                // switch scenes until Finish sets this back to true.
                load.allowSceneActivation = false;
                op = load;
                oldScenes = loaded;
                index = (int)scene;
                startedAt = Time.realtimeSinceStartup;
                readyAt = -1f;
                idleFrames = 0;
                finishing = false;
                HarmonyHook.TextureLoaderDeferrals = 0;
                // Low priority limits how much background reading slows the running scene; Finish
                // raises it to High and restores Normal at the end.
                Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.Low;
                Log.Info("preloading the " + scene.ToString() + " scene behind the departure");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("scene preload not started: " + e.Message);
                return false;
            }
        }

        internal static void Poll(bool transitionIdle)
        {
            if (op == null) return;
            if (readyAt < 0f && op.progress >= 0.9f)
            {
                readyAt = Time.realtimeSinceStartup;
                Log.Info(string.Format(CultureInfo.InvariantCulture, "preloaded scene ready after {0:F1} s", readyAt - startedAt));
            }
            // Any call that is not idle, or any call during Finish, resets the count to 0.
            idleFrames = transitionIdle && !finishing ? idleFrames + 1 : 0;
            // Equality fires the fallback only once per idle run, because the count keeps growing
            // past 120 afterwards; at 60 calls per second this is two seconds.
            if (idleFrames == 120)
            {
                Log.Warn("a preloaded scene was left waiting - loading " + Target.ToString());
                Transitions.LoadDirect(Target);
            }
        }

        internal static IEnumerator TakeOver(int sceneToBeLoaded)
        {
            // Null when no preload is held.
            if (op == null) return null;
            if (sceneToBeLoaded != index)
            {
                Log.Warn("scene " + ((GameScenes)sceneToBeLoaded).ToString() + " requested while " + Target.ToString() + " was preloaded");
                // The preloaded scene is still activated first, then the stock
                // HighLogic.bufferedLoad runs for the scene that was actually requested.
                return Chain(Finish(), sceneToBeLoaded);
            }
            return Finish();
        }

        /// <summary>
        /// Runs one enumerator to its end, then the other, passing every yielded value through.
        /// </summary>
        private static IEnumerator Chain(IEnumerator first, int then)
        {
            while (first.MoveNext()) yield return first.Current;
            IEnumerator stock = HighLogic.bufferedLoad(then, true);
            while (stock.MoveNext()) yield return stock.Current;
        }

        private static IEnumerator Finish()
        {
            AsyncOperation o = op;
            finishing = true;
            float t0 = Time.realtimeSinceStartup;
            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;
            int released = DestroyOld();
            // Dividing by 0.009 maps progress 0..0.9 onto 0..100, e.g. 0.45 gives "50 % read".
            string state = o.progress >= 0.9f ? "ready" : string.Format(CultureInfo.InvariantCulture, "{0:F0} % read", o.progress / 0.009f);
            string deferrals = HarmonyHook.TextureLoaderDeferrals > 0
                ? ", KSPTextureLoader kept async " + HarmonyHook.TextureLoaderDeferrals.ToString() + " times" : "";
            Log.Info(string.Format(CultureInfo.InvariantCulture, "switching to the preloaded scene ({0}, {1} old scene objects released{2})",
                state, released, deferrals));
            // One frame lets the deferred Destroy calls complete before the collection and the
            // activation.
            yield return null;
            GC.Collect();
            o.allowSceneActivation = true;
            while (!o.isDone) yield return null;
            // Clearing the state here, after isDone, is what lets Start accept a new preload.
            op = null;
            index = -1;
            oldScenes = null;
            finishing = false;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "preloaded scene active {0:F1} s after the switch, {1:F1} s after the preload started",
                Time.realtimeSinceStartup - t0, Time.realtimeSinceStartup - startedAt));
            // Frees assets that only the destroyed scenes referenced.
            Resources.UnloadUnusedAssets();
            GC.Collect();
            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.Normal;
        }

        /// <summary>
        /// Destroys the root objects of every recorded scene that is still loaded and returns how
        /// many it destroyed; children go with their roots and are not counted.
        /// </summary>
        private static int DestroyOld()
        {
            int count = 0;
            if (oldScenes == null) return 0;
            foreach (Scene sc in oldScenes)
            {
                if (!sc.IsValid() || !sc.isLoaded) continue;
                foreach (GameObject g in sc.GetRootGameObjects())
                {
                    if (g == null) continue;
                    UnityEngine.Object.Destroy(g);
                    count++;
                }
            }
            return count;
        }
    }
}
