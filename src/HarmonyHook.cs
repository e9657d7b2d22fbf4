/*
 * Installs Harmony patches on the game's scene loading, HUD, IMGUI, audio, terrain, vessel
 * switching and a few optional mods, each group in its own try so that a missing target only logs
 * a warning and the other groups stay in place. Each patch body asks Transitions or ScenePreload
 * whether a hold or takeover is active, then skips or changes the game's method, or else lets the
 * original run. PreloadReady and InSceneSwitchReady record whether those two optional paths were
 * actually patched. Install runs once, before any transition. Most patch bodies catch their own
 * exceptions and fall back to the game's normal behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    // Patches the game's own scene-transition methods rather than
    // replacing them, so the game's own loading code keeps running
    // while the transition is held.
    internal static class HarmonyHook
    {
        // Whether the scene preload patches are in place.
        internal static bool PreloadReady;
        // How often the texture loader was told a scene switch is pending
        // while the preload stalls.
        internal static int TextureLoaderDeferrals;
        // Whether the in-place vessel-switch patch is in place.
        internal static bool InSceneSwitchReady;

        /// <summary>
        /// Harmony prefix on QuickSaveLoad.quickLoad; it returns void, so the original always runs
        /// after the save name has been passed to Transitions.
        /// </summary>
        static void QuickLoadPrefix(string filename)
        {
            Transitions.NoteGameLoad(filename);
        }

        /// <summary>
        /// The same as QuickLoadPrefix, for KSCPauseMenu.onPipelineFinished; only the save name is
        /// handed on.
        /// </summary>
        static void KscLoadPrefix(string saveName)
        {
            Transitions.NoteGameLoad(saveName);
        }

        public static void Install()
        {
            var harmony = new Harmony("Seamless.Transitions");
            // This is the single-argument GameScenes overload, patched outside any try, so this
            // scene-load gate is the one patch Install does not treat as optional.
            var load = AccessTools.Method(typeof(HighLogic), "LoadScene", new Type[] { typeof(GameScenes) });
            harmony.Patch(load, prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(LoadScenePrefix)));

            try
            {
                // bufferedLoad(int, bool) is looked up by its exact signature; if it is absent,
                // the Patch call throws, the transpiler below is never applied, and PreloadReady
                // stays false.
                var buffered = AccessTools.Method(typeof(HighLogic), "bufferedLoad",
                    new Type[] { typeof(int), typeof(bool) });
                harmony.Patch(buffered, prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(BufferedLoadPrefix)));
                // A second patch on the same LoadScene method; Harmony combines it with the prefix
                // above. PreloadReady is set only after both preload patches succeed.
                harmony.Patch(load, transpiler: new HarmonyMethod(typeof(HarmonyHook), nameof(LoadSceneTranspiler)));
                PreloadReady = true;
            }
            catch (Exception e)
            {
                Log.Warn("scene preload unavailable: " + e.Message);
            }

            // The HUD hold: keep ShowUI and OnShowUI from showing the HUD
            // while a transition holds it hidden.
            try
            {
                var ui = typeof(KSP.UI.UIMasterController);
                harmony.Patch(AccessTools.Method(ui, "ShowUI"),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(ShowUIPrefix)));
                // OnShowUI may not exist, and AccessTools.Method then returns null, so only ShowUI
                // is required here; a null ShowUI makes Patch throw into the catch.
                var show = AccessTools.Method(ui, "OnShowUI");
                if (show != null)
                {
                    harmony.Patch(show, prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(ShowUIPrefix)));
                }
            }
            catch (Exception e)
            {
                Log.Warn("HUD hold not installed: " + e.Message);
            }

            // The onShowUI event, held while the HUD is not to show.
            try
            {
                // Fire is patched for every EventVoid in the game; EventFirePrefix filters down to
                // onShowUI by reference.
                harmony.Patch(AccessTools.Method(typeof(EventVoid), "Fire"),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(EventFirePrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("HUD event hold not installed: " + e.Message);
            }

            // Quickload and the Space Center load note which save is being
            // loaded before they start the load.
            try
            {
                // Both types are looked up by name, so either one being absent gives null instead
                // of an error, and only the hooks that were found get patched.
                var quickSave = AccessTools.TypeByName("QuickSaveLoad");
                var kscPause = AccessTools.TypeByName("KSCPauseMenu");
                var quickLoad = quickSave != null ? AccessTools.Method(quickSave, "quickLoad") : null;
                var kscLoad = kscPause != null ? AccessTools.Method(kscPause, "onPipelineFinished") : null;
                if (quickLoad != null)
                    harmony.Patch(quickLoad, prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(QuickLoadPrefix)));
                if (kscLoad != null)
                    harmony.Patch(kscLoad, prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(KscLoadPrefix)));
                // The warning names only what is missing, for example "QuickSaveLoad.quickLoad,
                // KSCPauseMenu.onPipelineFinished not found" when both are absent, and just
                // "KSCPauseMenu.onPipelineFinished not found" when only that one is.
                if (quickLoad == null || kscLoad == null)
                    Log.Warn("save-load hooks: " + (quickLoad == null ? "QuickSaveLoad.quickLoad" : "")
                             + (quickLoad == null && kscLoad == null ? ", " : "")
                             + (kscLoad == null ? "KSCPauseMenu.onPipelineFinished" : "") + " not found");
            }
            catch (Exception e)
            {
                Log.Warn("save-load hooks not installed: " + e.Message);
            }

            // QuickStart is optional; its own patches are applied there.
            QuickStartCompat.Patch(harmony);

            // The IMGUI hold: while the HUD is held, IMGUI events other than
            // layout are ignored.
            try
            {
                // A postfix on BeginGUI runs at the start of each IMGUI pass, so the event is
                // changed before any OnGUI code reads it.
                harmony.Patch(
                    AccessTools.Method(typeof(UnityEngine.GUIUtility), "BeginGUI"),
                    postfix: new HarmonyMethod(typeof(HarmonyHook), nameof(BeginGuiPostfix)));
            }
            catch (Exception e)
            {
                Log.Warn("IMGUI hold not installed: " + e.Message);
            }

            // The audio hold: skip the volume normalizer's update while the
            // audio is held.
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(VolumeNormalizer), "Update"),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(VolumeNormalizerPrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("audio hold not installed: " + e.Message);
            }

            // KSPTextureLoader, when installed: report a pending scene switch
            // while the scene preload stalls.
            try
            {
                // When KSPTextureLoader is not installed, loader is null and nothing is patched,
                // with no warning.
                var loader = AccessTools.TypeByName("KSPTextureLoader.TextureLoader");
                var getter = loader != null ? AccessTools.PropertyGetter(loader, "PendingSceneSwitch") : null;
                if (getter != null)
                {
                    harmony.Patch(getter,
                        postfix: new HarmonyMethod(typeof(HarmonyHook), nameof(PendingSceneSwitchPostfix)));
                }
            }
            catch (Exception e)
            {
                Log.Warn("KSPTextureLoader guard not installed: " + e.Message);
            }

            // The EVE clouds fix -- see CloudsUpdatePrefix/CloudsUpdateFinalizer.
            try
            {
                // CloudsPQS is found by name; without EVE nothing is patched and nothing is
                // logged.
                var clouds = AccessTools.TypeByName("Atmosphere.CloudsPQS");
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

            // The terrain hold: skip a body's transform pre-update while that
            // body's terrain is held off.
            try
            {
                // The prefix decides per instance, so only the bodies whose terrain is held skip
                // their pre-update.
                var terrain =
                    AccessTools.Method(typeof(PQSMod_CelestialBodyTransform), "OnPreUpdate");
                harmony.Patch(
                    terrain,
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(BodyTransformPreUpdatePrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("terrain hold not installed: " + e.Message);
            }

            // The in-place vessel switch: the transition may take over
            // FlightGlobals.setActiveVessel; otherwise the original runs.
            try
            {
                // Only this exact (Vessel, bool, bool) overload is patched; InSceneSwitchReady
                // becomes true only once the patch call has returned.
                var setActive = AccessTools.Method(typeof(FlightGlobals), "setActiveVessel",
                    new Type[] { typeof(Vessel), typeof(bool), typeof(bool) });
                if (setActive != null)
                {
                    harmony.Patch(setActive,
                        prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(SetActiveVesselPrefix)));
                    InSceneSwitchReady = true;
                }
                else
                {
                    Log.Warn("in-place vessel switch unavailable: FlightGlobals.setActiveVessel not found");
                }
            }
            catch (Exception e)
            {
                Log.Warn("in-place vessel switch not installed: " + e.Message);
            }

            // The Space Center camera-pivot guard: drop destroyed transforms
            // before ReturnToParent reads them.
            try
            {
                // If ReturnToParent cannot be found, Patch throws and only this guard is lost.
                harmony.Patch(AccessTools.Method(typeof(SurfaceObject), "ReturnToParent"),
                    prefix: new HarmonyMethod(typeof(HarmonyHook), nameof(ReturnToParentPrefix)));
            }
            catch (Exception e)
            {
                Log.Warn("Space Center pivot guard not installed: " + e.Message);
            }
        }

        // Substitute the object's own trf (a live transform) for every
        // destroyed reference before ReturnToParent iterates the children.
        static void ReturnToParentPrefix(Transform[] ___children, Transform ___trf)
        {
            // ___children and ___trf are the instance's own children and trf fields, injected by
            // Harmony; writing into the array changes what ReturnToParent then reads. Unity's ==
            // null is also true for destroyed objects. Example: 5 entries with 2 destroyed become
            // 5 live entries, 2 of them trf, and "2 of 5" is logged.
            try
            {
                if (___children == null || ___trf == null) return;
                int dropped = 0;
                for (int i = 0; i < ___children.Length; i++)
                {
                    if (___children[i] == null) { ___children[i] = ___trf; dropped++; }
                }
                if (dropped > 0)
                    Log.Info("Space Center camera pivot: " + dropped + " of " + ___children.Length
                             + " remembered transforms were destroyed, left out");
            }
            catch { /* never fault the camera */ }
        }

        // Take over the vessel switch when the transition asks to; otherwise
        // run the original.
        static bool SetActiveVesselPrefix(Vessel __0, bool __1, ref bool __result)
        {
            // __0 and __1 are the first two arguments by position. A fault in TakeOverSwitch
            // counts as no takeover, so the game's own switch runs.
            bool take;
            try { take = Transitions.TakeOverSwitch(__0, __1); }
            catch { take = false; }
            // When the switch is taken over, the caller is told the switch succeeded (__result
            // true), and returning false skips the original setActiveVessel.
            if (!take) return true;
            __result = true;
            return false;
        }

        // Skip the PQS terrain update while its body is held.
        static bool BodyTransformPreUpdatePrefix(PQSMod_CelestialBodyTransform __instance)
        {
            // The cast reaches the PQSMod sphere field; false skips the pre-update only for a
            // sphere that Transitions holds off.
            try { return !Transitions.HoldsTerrainOff(((PQSMod)__instance).sphere); }
            catch { return true; }
        }

        // EVE clouds: while the Space Center terrain is held off, the cloud
        // update runs as if in flight; the finalizer puts the scene back.
        static void CloudsUpdatePrefix(out GameScenes __state)
        {
            // __state is assigned before the try, so the finalizer always gets the scene as it
            // was, even when the check below throws.
            __state = HighLogic.LoadedScene;
            try
            {
                // Only the Space Center with its terrain held off is changed; every other scene
                // passes through as it is.
                if (__state == GameScenes.SPACECENTER && Transitions.SpaceCenterTerrainOff)
                {
                    HighLogic.LoadedScene = GameScenes.FLIGHT;
                }
            }
            catch
            {
                // Never fault frame Update -- restore is the finalizer's job.
            }
        }

        static Exception CloudsUpdateFinalizer(Exception __exception, GameScenes __state)
        {
            // Runs however the update exits -- normal return or exception --
            // so HighLogic.LoadedScene can never stay displaced.
            HighLogic.LoadedScene = __state;
            // Returning the same exception lets it propagate after the restore. When the update
            // returned normally, __exception is null and nothing is thrown.
            return __exception;
        }

        /// <summary>
        /// Returning false cancels HighLogic.LoadScene entirely; Transitions decides per call,
        /// based on the requested scene.
        /// </summary>
        static bool LoadScenePrefix(GameScenes scene)
        {
            return Transitions.AllowLoadScene(scene);
        }

        /// <summary>
        /// ScenePreload.TakeOver returns a replacement coroutine, or null when it does not take the
        /// load. Null, or an exception (logged), runs the original bufferedLoad. Otherwise its
        /// enumerator is returned to the caller in place of the game's.
        /// </summary>
        static bool BufferedLoadPrefix(int sceneToLoad, ref IEnumerator __result)
        {
            IEnumerator body;
            try { body = ScenePreload.TakeOver(sceneToLoad); }
            catch (Exception e) { Log.Warn("preloaded scene not used: " + e); body = null; }
            if (body == null) return true;
            __result = body;
            return false;
        }

        /// <summary>
        /// Every call to SceneManager.LoadScene(int) inside HighLogic.LoadScene is rewritten to
        /// call ScenePreload.LoadScene, so the actual Unity scene load goes through ScenePreload.
        /// </summary>
        static IEnumerable<CodeInstruction> LoadSceneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.MethodReplacer(instructions,
                AccessTools.Method(typeof(SceneManager), "LoadScene", new Type[] { typeof(int) }),
                AccessTools.Method(typeof(ScenePreload), "LoadScene"));
        }

        static bool EventFirePrefix(EventVoid __instance)
        {
            // Only the onShowUI event instance can be held; all other EventVoid events fire
            // normally.
            if (!ReferenceEquals(__instance, GameEvents.onShowUI)) return true;
            try { return !Transitions.HoldingHud; }
            catch { return true; }
        }

        static void BeginGuiPostfix()
        {
            try
            {
                if (!Transitions.HoldingHud) return;
                Event e = Event.current;
                // Layout events pass so GUILayout can still measure, and Used events are left
                // alone; input and repaint events become Ignore, so IMGUI windows neither draw nor
                // react while the HUD is held.
                if (e != null && e.type != EventType.Layout && e.type != EventType.Used)
                    e.type = EventType.Ignore;
            }
            catch { /* never fault the IMGUI pass */ }
        }

        static bool VolumeNormalizerPrefix()
        {
            // Returning false skips VolumeNormalizer.Update for this frame only; it resumes as
            // soon as HoldingAudio is false.
            try { return !Transitions.HoldingAudio; }
            catch { return true; }
        }

        static bool ShowUIPrefix()
        {
            try { return !Transitions.HoldingHud; }
            catch { return true; }
        }

        static void PendingSceneSwitchPostfix(ref bool __result)
        {
            // The postfix only turns false into true and never lowers a true. Example: the loader
            // reads false while ScenePreload is stalling, so it gets true and
            // TextureLoaderDeferrals goes up by one.
            if (!__result && ScenePreload.Stalling)
            {
                __result = true;
                TextureLoaderDeferrals++;
            }
        }
    }
}
