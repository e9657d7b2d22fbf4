using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace Seamless
{
    /// <summary>
    /// Each patch group sits in its own try, so one that fails to install leaves the others
    /// working. The flags below record which optional groups went in.
    /// </summary>
    internal static class HarmonyHook
    {
        /// <summary>
        /// Set only after both the bufferedLoad prefix and the LoadScene transpiler are applied.
        /// </summary>
        internal static bool PreloadReady;
        /// <summary>
        /// Counts only the times PendingSceneSwitch was forced to true. Nothing here resets it.
        /// </summary>
        internal static int TextureLoaderDeferrals;
        /// <summary>
        /// True only when setActiveVessel(Vessel, bool, bool) was found and patched.
        /// </summary>
        internal static bool InSceneSwitchReady;

        public static void Install()
        {
            Harmony harmony = new Harmony("Seamless.Transitions");

            // This patch sits outside any try. If it throws, Install stops and none of the later
            // patches are applied.
            var loadScene = AccessTools.Method(typeof(HighLogic), "LoadScene", new Type[] { typeof(GameScenes) });
            harmony.Patch(loadScene,
                prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(LoadScenePrefix)));

            // The scene preload rides on HighLogic.bufferedLoad(sceneToLoad, createUnloadEvent)
            // and on the SceneManager.LoadScene call inside HighLogic.LoadScene.
            try {
                var bufferedLoad = AccessTools.Method(typeof(HighLogic), "bufferedLoad",
                    new Type[] { typeof(int), typeof(bool) });
                harmony.Patch(bufferedLoad,
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(BufferedLoadPrefix)));
                // The same LoadScene method already has the prefix; this adds a transpiler beside
                // it.
                harmony.Patch(loadScene,
                    transpiler: new HarmonyMethod(typeof(HarmonyHook), nameof(LoadSceneTranspiler)));
                PreloadReady = true;
            }
            catch (Exception e)
            {
                Log.Warn("scene preload unavailable: " + e.Message);
            }

            try
            {
                var ui = typeof(KSP.UI.UIMasterController);
                harmony.Patch(AccessTools.Method(ui, "ShowUI"),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(ShowUIPrefix)));
                var onShowUI = AccessTools.Method(ui, "OnShowUI");
                // OnShowUI may not exist. When it does, it shares ShowUIPrefix with ShowUI.
                if (onShowUI != null)
                    harmony.Patch(onShowUI,
                        prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(ShowUIPrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("HUD hold not installed: " + e.Message);
            }

            // GameEvents.onShowUI can be fired directly, without passing through
            // UIMasterController.ShowUI.
            try
            {
                // EventVoid.Fire serves every void event, so EventFirePrefix must filter for
                // onShowUI.
                harmony.Patch(AccessTools.Method(typeof(EventVoid), nameof(EventVoid.Fire)),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(EventFirePrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("HUD event hold not installed: " + e.Message);
            }

            // KSPTextureLoader postpones its own loading while a scene switch is pending.
            // While our preload stalls, it is told that one is.
            try
            {
                Type loader = AccessTools.TypeByName("KSPTextureLoader.TextureLoader");
                var pending = loader != null ? AccessTools.PropertyGetter(loader, "PendingSceneSwitch") : null;
                if (pending != null)
                    harmony.Patch(pending, postfix:
                        new HarmonyMethod(typeof(HarmonyHook), nameof(PendingSceneSwitchPostfix)));
            }
            catch (Exception e)
            {
                Log.Warn("KSPTextureLoader guard not installed: " + e.Message);
            }

            // EVE's CloudsPQS.Update treats the Space Center scene specially. While our
            // Space Center terrain is off, it is run as if the scene were flight.
            try
            {
                Type clouds = AccessTools.TypeByName("Atmosphere.CloudsPQS");
                var cloudsUpdate = clouds != null ? AccessTools.Method(clouds, "Update") : null;
                if (cloudsUpdate != null)
                {
                    harmony.Patch(cloudsUpdate,
                        prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(CloudsUpdatePrefix)),
                        finalizer: new HarmonyMethod(typeof(HarmonyHook), nameof(CloudsUpdateFinalizer)));
                    Log.Info("EVE clouds: scaled layer placement at the Space Center patched");
                }
            }
            catch (Exception e)
            {
                Log.Warn("EVE clouds patch not installed: " + e.Message);
            }

            // The body transform's pre-update is skipped while our terrain is held off.
            try
            {
                var preUpdate = AccessTools.Method(typeof(PQSMod_CelestialBodyTransform), "OnPreUpdate");
                harmony.Patch(preUpdate,
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(BodyTransformPreUpdatePrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("terrain hold not installed: " + e.Message);
            }

            // Vessel switches within a scene may be taken over by the transition.
            try
            {
                // The exact (Vessel, bool, bool) overload is required. A missing method shows up
                // as null, not as an exception.
                var setActive = AccessTools.Method(typeof(FlightGlobals), "setActiveVessel",
                    new Type[] { typeof(Vessel), typeof(bool), typeof(bool) });
                if (setActive != null)
                {
                    harmony.Patch(setActive,
                        prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(SetActiveVesselPrefix)));
                    InSceneSwitchReady = true;
                }
                else
                    Log.Warn("in-place vessel switch unavailable: FlightGlobals.setActiveVessel not found");
            }
            catch (Exception e)
            {
                Log.Warn("in-place vessel switch not installed: " + e.Message);
            }
        }

        // When the transition takes the switch over, the game's own switch is skipped
        // and reported as done.
        private static bool SetActiveVesselPrefix(Vessel __0, bool __1, ref bool __result)
        {
            bool handled;
            try
            {
                // __0 and __1 are the first two arguments, matched by position. If TakeOverSwitch
                // throws, the game's own switch runs.
                handled = Transitions.TakeOverSwitch(__0, __1);
            }
            catch
            {
                handled = false;
            }
            if (!handled)
                return true;
            __result = true;
            return false;
        }

        private static bool BodyTransformPreUpdatePrefix(PQSMod_CelestialBodyTransform __instance)
        {
            // Returning false skips OnPreUpdate. On any exception the original runs.
            try { return !Transitions.HoldsTerrainOff(__instance.sphere); } catch { return true; }
        }

        // The scene is set back to its real value by the finalizer.
        private static void CloudsUpdatePrefix(out GameScenes __state)
        {
            // Captured before the try so the finalizer always gets the real scene back, even if
            // Transitions throws.
            __state = HighLogic.LoadedScene;
            try
            {
                if (__state == GameScenes.SPACECENTER && Transitions.SpaceCenterTerrainOff)
                    HighLogic.LoadedScene = GameScenes.FLIGHT;
            }
            catch { }
        }

        /// <summary>
        /// A Harmony finalizer runs whether or not Update threw. Returning __exception passes any
        /// error on unchanged after the scene is restored.
        /// </summary>
        private static Exception CloudsUpdateFinalizer(Exception __exception, GameScenes __state)
        {
            HighLogic.LoadedScene = __state;
            return __exception;
        }

        // Scene loads pass through Transitions.AllowLoadScene first.
        private static bool LoadScenePrefix(GameScenes scene)
        {
            return Transitions.AllowLoadScene(scene);
        }

        // Hand the next scene-load coroutine our preloaded scene in place of the game's.
        // When TakeOver returns null the game builds its own coroutine as usual.
        private static bool BufferedLoadPrefix(int sceneToLoad, ref IEnumerator __result)
        {
            IEnumerator takeOver;
            // An exception is treated like a null result: the game's own coroutine is used.
            try { takeOver = ScenePreload.TakeOver(sceneToLoad); }
            catch (Exception e) { Log.Warn("preloaded scene not used: " + e); takeOver = null; }
            if (takeOver == null)
                return true;
            __result = takeOver;
            return false;
        }

        // The game's own load call, now calls ours, same signature.
        private static IEnumerable<CodeInstruction> LoadSceneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Every call to SceneManager.LoadScene(int) inside HighLogic.LoadScene is redirected.
            // ScenePreload.LoadScene must be static and take the same int.
            return Transpilers.MethodReplacer(instructions,
                AccessTools.Method(typeof(SceneManager), "LoadScene", new Type[] { typeof(int) }),
                AccessTools.Method(typeof(ScenePreload), "LoadScene"));
        }

        // Skip GameEvents.onShowUI.Fire while a transition holds the interface.
        private static bool EventFirePrefix(EventVoid __instance)
        {
            // Other void events pass through untouched.
            if (!ReferenceEquals(__instance, GameEvents.onShowUI))
                return true;
            try { return !Transitions.HoldingHud; } catch { return true; }
        }

        private static bool ShowUIPrefix()
        {
            try { return !Transitions.HoldingHud; } catch { return true; }
        }

        // While the preload stalls, report a pending scene switch so KSPTextureLoader
        // defers its loading, and count each deferral.
        private static void PendingSceneSwitchPostfix(ref bool __result)
        {
            // A true the loader reported on its own is left alone and not counted.
            if (__result || !ScenePreload.Stalling)
                return;
            __result = true;
            TextureLoaderDeferrals++;
        }
    }
}
