/*
 * Starts loading the terrain add-on's far, scaled-space body textures when a transition is about
 * to show bodies outside the add-on's own scenes. Its types are found by name through reflection
 * once, on first use; when they are missing, every call returns without effect. EnsureLoaded walks
 * a list of bodies, skips any that the add-on already has loaded, is loading or handles on demand,
 * and calls the add-on's Load on the rest, logging each failure and the total time. WithParents
 * builds such a list from a body and its parent bodies.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;

namespace Seamless
{
    // Parallax's scaled-space body textures, loaded on request for transitions outside
    // Parallax's own scenes. Found by reflection; without Parallax everything here is a no-op.
    internal static class ParallaxScaled
    {
        private static bool resolved;
        /// <summary>
        /// A name-to-body dictionary read from the add-on's config loader.
        /// </summary>
        private static IDictionary bodies;            // name -> ParallaxScaledBody
        private static Type onDemandType;
        private static PropertyInfo loadedProp, loadingProp;
        private static MethodInfo loadMethod;

        private static bool Resolve()
        {
            if (resolved) return bodies != null && loadMethod != null;
            // Set before the lookups, so a failed resolve is never retried; later calls return the
            // cached result.
            resolved = true;
            try
            {
                var config = AccessTools.TypeByName("Parallax.ConfigLoader");
                var body = AccessTools.TypeByName("Parallax.ParallaxScaledBody");
                onDemandType = AccessTools.TypeByName("Parallax.Scaled_System.ScaledOnDemandComponent");
                // The on-demand component type is optional; without it no body is skipped for it.
                if (config == null || body == null) return false;
                var field = config.GetField("parallaxScaledBodies",
                                            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                bodies = field != null ? field.GetValue(null) as IDictionary : null;
                loadedProp = body.GetProperty("Loaded");
                loadingProp = body.GetProperty("IsLoading");
                // Only a public, parameterless instance Load is accepted.
                loadMethod = body.GetMethod("Load", BindingFlags.Public | BindingFlags.Instance,
                                            null, Type.EmptyTypes, null);
                if (bodies != null && loadMethod != null)
                    Log.Info("Parallax scaled-space textures found: loaded for transitions outside Parallax's scenes");
                return bodies != null && loadMethod != null;
            }
            catch (Exception e) { Log.Warn("Parallax scaled bodies not resolved: " + e.Message); bodies = null; return false; }
        }

        // Starts loading the scaled-space textures of the listed bodies that lack them, and does
        // nothing for those already loaded, loading, or handled by Parallax's on-demand component.
        // A no-op without Parallax or while a scene preload stalls.
        internal static void EnsureLoaded(IEnumerable<CelestialBody> list, string why)
        {
            // Returns before any work when there is no list, a scene preload is stalling, or the
            // add-on's types were not found.
            if (list == null || ScenePreload.Stalling || !Resolve()) return;
            var called = new List<string>();
            var done = new HashSet<CelestialBody>();
            var timer = System.Diagnostics.Stopwatch.StartNew();
            foreach (var b in list)
            {
                if (b == null || !done.Add(b)) continue; // a list may name a body twice
                try
                {
                    // Bodies without a scaled body, or unknown to the add-on's dictionary, are
                    // left alone.
                    if (b.scaledBody == null || !bodies.Contains(b.bodyName)) continue;
                    // Bodies whose scaled object carries the add-on's on-demand component are left
                    // to it.
                    if (onDemandType != null && b.scaledBody.GetComponent(onDemandType) != null) continue;
                    var body = bodies[b.bodyName];
                    if (body == null) continue;
                    // The Loaded and IsLoading checks apply only when those properties exist;
                    // without them Load is called regardless.
                    if (loadedProp != null && (bool)loadedProp.GetValue(body, null)) continue;
                    if (loadingProp != null && (bool)loadingProp.GetValue(body, null)) continue;
                    loadMethod.Invoke(body, null);
                    called.Add(b.bodyName);
                }
                catch (Exception e)
                {
                    // Reflection wraps exceptions from Load in TargetInvocationException, so the
                    // inner message is logged when there is one.
                    var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Log.Warn("Parallax scaled textures for " + b.bodyName + " not loaded: " + inner.Message);
                }
            }
            // Logs only when at least one Load was called; the time covers the whole loop.
            if (called.Count > 0)
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Parallax far-model textures loaded for {0} ({1}): {2:F0} ms",
                    string.Join(", ", called.ToArray()), why, timer.Elapsed.TotalMilliseconds));
        }

        // The body and the bodies it orbits, up to but not including a star (at most 8).
        internal static IEnumerable<CelestialBody> WithParents(CelestialBody b)
        {
            // Stops after 8 bodies, so a loop in the parent chain cannot run forever.
            for (var hop = 0; b != null && hop < 8; hop++)
            {
                // A star ends the walk without being yielded; a body with no parent, or that is
                // its own parent, is yielded and ends it. A moon of a planet of a star yields the
                // moon, then the planet.
                if (b.isStar || b.referenceBody == null || b.referenceBody == b)
                {
                    if (!b.isStar) yield return b;
                    yield break;
                }
                yield return b;
                b = b.referenceBody;
            }
        }
    }
}
