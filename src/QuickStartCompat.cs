/*
 * Works with another mod through reflection, so nothing here breaks when that mod is absent.
 * Resolve looks up its load-ended flag and three settings members once and caches them. Continuing
 * reads them to report whether that mod is still loading and toward which scene. Patch adds a
 * Harmony prefix to two of its methods that makes each return early while Transitions.Busy is set.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Seamless
{
    /// <summary>
    /// Works alongside the QuickStart mod: reads whether its load is still
    /// running and where it is going, and keeps its scene skipping and its
    /// flight pass from running during a transition. Everything is looked for
    /// by name.
    /// </summary>
    internal static class QuickStartCompat
    {
        private static bool resolved;
        private static FieldInfo ended;
        private static PropertyInfo instance;
        private static FieldInfo enabled, gameScene;

        private static bool Resolve()
        {
            // The lookup runs once; later calls only report whether all four members were found,
            // so a failed lookup is never retried.
            if (resolved) return ended != null && instance != null && enabled != null && gameScene != null;
            resolved = true;
            try
            {
                var loading = AccessTools.TypeByName("QuickStart.QLoading");
                var settings = AccessTools.TypeByName("QuickStart.QSettings");
                if (loading == null || settings == null) return false;
                ended = AccessTools.Field(loading, "Ended");
                instance = AccessTools.Property(settings, "Instance");
                enabled = AccessTools.Field(settings, "Enabled");
                gameScene = AccessTools.Field(settings, "gameScene");
                bool found = ended != null && instance != null && enabled != null && gameScene != null;
                if (found) Log.Info("QuickStart found: its loads are joined into one transition");
                return found;
            }
            catch (Exception e) { Log.Warn("QuickStart not read: " + e.Message); ended = null; return false; }
        }

        /// <summary>
        /// Whether a QuickStart load is still in flight, and which scene it is
        /// taking the game to, as read from its settings.
        /// </summary>
        internal static bool Continuing(out GameScenes target)
        {
            // target is left at SPACECENTER whenever false is returned.
            target = GameScenes.SPACECENTER;
            if (!Resolve()) return false;
            try
            {
                if ((bool)ended.GetValue(null)) return false;
                object s = instance.GetValue(null, null);
                if (s == null || !(bool)enabled.GetValue(s)) return false;
                // The boxed value is unboxed as int before the cast to the enum. Only flight, the
                // tracking station and the editor count as a continuing load; any other target
                // returns false.
                target = (GameScenes)(int)gameScene.GetValue(s);
                return target == GameScenes.FLIGHT || target == GameScenes.TRACKSTATION || target == GameScenes.EDITOR;
            }
            catch { return false; }
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                var persistent = AccessTools.TypeByName("QuickStart.QuickStart_Persistent");
                // A method that is not found is skipped, and the other patch is still tried.
                var m = persistent != null ? AccessTools.Method(persistent, "SkippingScreen") : null;
                if (m != null)
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(QuickStartCompat), "NotDuringTransition"));
                var flight = AccessTools.TypeByName("QuickStart.QFlight");
                // Its flight pass is skipped while a transition is running.
                var fu = flight != null ? AccessTools.Method(flight, "FixedUpdate") : null;
                if (fu != null)
                    harmony.Patch(fu, prefix: new HarmonyMethod(typeof(QuickStartCompat), "NotDuringTransition"));
            }
            catch (Exception e) { Log.Warn("QuickStart patches not installed: " + e.Message); }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so both patched methods
        /// do nothing while a transition is busy; if reading Busy throws, the original runs.
        /// </summary>
        private static bool NotDuringTransition()
        {
            try { return !Transitions.Busy; } catch { return true; }
        }
    }
}
