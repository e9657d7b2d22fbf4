/*
 * Stand-in for the clouds of the Environmental Visual Enhancements add-on, written from what the
 * plug-in reaches in it: the home planet's cloud layer, placed each frame on the terrain at the
 * Space Center, and in flight on the terrain while it is on and in scaled space while it is off.
 * Not the add-on itself.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Atmosphere
{
    public class CloudsPQS : MonoBehaviour
    {
        public CelestialBody body;
        public bool scaledPlacement;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            bool scaled = HighLogic.LoadedScene == GameScenes.FLIGHT && !body.pqsController.isActive;
            if (scaled != scaledPlacement)
                Debug.Log("[EVE] " + body.bodyName + " clouds: " + (scaled ? "scaled-space" : "terrain") + " placement in " + HighLogic.LoadedScene);
            scaledPlacement = scaled;
        }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class CloudsManager : MonoBehaviour
    {
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            CelestialBody home = FlightGlobals.GetHomeBody();
            home.gameObject.AddComponent<CloudsPQS>().body = home;
        }
    }
}
