/*
 * Stand-in for the Parallax terrain add-on's far (scaled-space) body textures, written from
 * what the plug-in reaches in it: each body's textures, loaded in Parallax's own scenes (flight
 * and the Tracking Station) and freed elsewhere, and loadable on request. Not the add-on itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Parallax
{
    public static class ConfigLoader
    {
        public static Dictionary<string, ParallaxScaledBody> parallaxScaledBodies = new Dictionary<string, ParallaxScaledBody>();
    }

    public class ParallaxScaledBody
    {
        public string planetName;
        private Texture2D far;

        public bool Loaded { get { return far != null; } }
        public bool IsLoading { get { return false; } }

        public void Load() { far = new Texture2D(1024, 512) { name = planetName + " far" }; }

        public void Unload() { Object.Destroy(far); far = null; }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ParallaxScaledLoader : MonoBehaviour
    {
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            ConfigLoader.parallaxScaledBodies.Clear();
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (!b.isStar) ConfigLoader.parallaxScaledBodies[b.bodyName] = new ParallaxScaledBody { planetName = b.bodyName };
            GameEvents.onLevelWasLoaded.Add(OnLevel);
        }

        private void OnDestroy() { GameEvents.onLevelWasLoaded.Remove(OnLevel); }

        private static void OnLevel(GameScenes scene)
        {
            bool own = scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION;
            foreach (ParallaxScaledBody b in ConfigLoader.parallaxScaledBodies.Values)
                if (own && !b.Loaded) b.Load();
                else if (!own && b.Loaded) b.Unload();
        }
    }
}

namespace Parallax.Scaled_System
{
    /// <summary>Marks a scaled body whose textures Parallax loads when it comes into view.</summary>
    public class ScaledOnDemandComponent : MonoBehaviour { }
}
