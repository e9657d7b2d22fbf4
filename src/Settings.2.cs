/*
 * Holds every tunable of the mod with its default value and builds one instance from a config
 * node. Load reads the SEAMLESS node from GameData/Seamless/settings.cfg under the game root,
 * falls back to the first SEAMLESS node in GameDatabase, and keeps defaults when neither exists.
 * The Bool, Float and Key helpers parse each key on its own, so an absent or malformed key leaves
 * only that field at its default. Clamp then forces the numbers into usable ranges, with some
 * bounds depending on fields clamped before them.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Seamless
{
    internal sealed class Settings
    {
        public bool enabled = true;
        /// <summary>
        /// Clamped to at least 0.
        /// </summary>
        public float quietSeconds = 1f;

        public bool includeStars = false;
        /// <summary>
        /// Clamped to 0.05..1.5.
        /// </summary>
        public float planetFraction = 0.9f;
        /// <summary>
        /// Horizontal screen position, clamped to 0.05..0.95.
        /// </summary>
        public float planetScreenX = 0.30f;
        /// <summary>
        /// Clamped to 0..0.30.
        /// </summary>
        public float barFraction = 0.12f;
        /// <summary>
        /// In degrees, clamped to 5..120; Shots.Aerial turns half of it into the tangent of the
        /// half-angle.
        /// </summary>
        public float cameraFov = 50f;
        /// <summary>
        /// Clamped between 0.05 and the already-clamped cameraFov.
        /// </summary>
        public float minFov = 0.5f;
        /// <summary>
        /// The vessel screen position values are clamped to 0..1.
        /// </summary>
        public float vesselScreenX = 0.64f;
        public float vesselScreenY = 0.34f;
        /// <summary>
        /// Clamped to 0.01..0.8.
        /// </summary>
        public float vesselFraction = 0.10f;
        /// <summary>
        /// Degrees, clamped to 0..180; sunSideAngle is clamped to 0..90.
        /// </summary>
        public float maxSunAngle = 50f;
        public bool sunFromTextSide = true;
        public float sunSideAngle = 53f;
        /// <summary>
        /// Clamped to 1..20.
        /// </summary>
        public float maxZoomOut = 4f;
        public float pushIn = 0.04f;
        /// <summary>
        /// Clamped to 0..1; skyboxMinFov is clamped to 0..120.
        /// </summary>
        public float skyboxBrightness = 0.35f;
        public float skyboxMinFov = 25f;
        /// <summary>
        /// Approach and return durations have a 0.5 s floor; the hold may be 0.
        /// </summary>
        public float approachSeconds = 5f;
        public float holdSeconds = 7f;
        public float returnSeconds = 3.5f;
        public bool showApPe = true;
        public bool showMissionTime = true;
        public bool showVesselMarker = true;

        /// <summary>
        /// Per-transition on/off switches, read as booleans and never clamped.
        /// </summary>
        public bool spaceCenterTransition = true;
        public bool trackingStationTransition = true;
        public bool vesselSwitchTransition = true;
        public bool flyFromSpaceCenter = true;
        public bool flyFromTrackingStation = true;
        public bool editorTransition = true;
        public bool editorExitTransition = true;
        public bool trackingFromSpaceCenter = true;
        public bool launchTransition = true;
        /// <summary>
        /// Floor of 0.3 s.
        /// </summary>
        public float launchHoldSeconds = 1.2f;
        public bool spaceCenterFromTrackingStation = true;
        public bool saveLoadTransition = true;
        public float saveHoldSeconds = 2.5f;
        /// <summary>
        /// Settle timings are clamped to 0..10 s and 0..300 s.
        /// </summary>
        public float settleQuietSeconds = 1f;
        public float settleMaxSeconds = 30f;
        /// <summary>
        /// Clamped to 0..60 s.
        /// </summary>
        public float warmUpSeconds = 2f;
        public bool liveLoading = true;
        public bool preloadScene = true;
        public bool keepShotAngle = true;
        public float departTurnSeconds = 2f;
        public float departSeconds = 3f;
        /// <summary>
        /// Raised to at least departSeconds, so the maximum never falls below the normal duration.
        /// </summary>
        public float departMaxSeconds = 12f;
        /// <summary>
        /// Flight rate clamped to 0.2..20 and acceleration to 0.1..20.
        /// </summary>
        public float flightMaxRate = 2f;
        public float flightMaxAccel = 1.5f;
        public float zoomInSeconds = 5f;

        /// <summary>
        /// Read by enum name, case-insensitively.
        /// </summary>
        public KeyCode skipKey = KeyCode.Space;
        public KeyCode previewKey = KeyCode.KeypadMultiply;

        /// <summary>
        /// These two durations are only kept non-negative.
        /// </summary>
        public float loadingMinSeconds = 0f;
        public float establishSeconds = 0f;
        public bool debugLog = false;

        /// <summary>
        /// Returns a new instance on every call; a failure in reading the file or the database
        /// never throws out of here.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                ConfigNode node = null;
                string path = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/settings.cfg");
                if (System.IO.File.Exists(path))
                {
                    ConfigNode file = ConfigNode.Load(path);
                    // A file that exists but has no SEAMLESS node falls through to the
                    // GameDatabase lookup.
                    if (file != null) node = file.GetNode("SEAMLESS");
                }
                if (node == null && GameDatabase.Instance != null)
                {
                    ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("SEAMLESS");
                    // Only the first SEAMLESS node is used when several are loaded.
                    if (nodes != null && nodes.Length > 0) node = nodes[0];
                }
                if (node == null)
                {
                    Log.Info("no SEAMLESS settings found - using defaults");
                    // Returns before Clamp; the defaults already lie inside every range Clamp
                    // enforces.
                    return s;
                }

                // Each helper writes the field only when its key is present and parses.
                Bool(node, "enabled", ref s.enabled);
                Float(node, "quietSeconds", ref s.quietSeconds);
                Bool(node, "includeStars", ref s.includeStars);
                Float(node, "planetFraction", ref s.planetFraction);
                Float(node, "planetScreenX", ref s.planetScreenX);
                Float(node, "barFraction", ref s.barFraction);
                Float(node, "cameraFov", ref s.cameraFov);
                Float(node, "minFov", ref s.minFov);
                Float(node, "vesselScreenX", ref s.vesselScreenX);
                Float(node, "vesselScreenY", ref s.vesselScreenY);
                Float(node, "vesselFraction", ref s.vesselFraction);
                Float(node, "maxSunAngle", ref s.maxSunAngle);
                Bool(node, "sunFromTextSide", ref s.sunFromTextSide);
                Float(node, "sunSideAngle", ref s.sunSideAngle);
                Float(node, "maxZoomOut", ref s.maxZoomOut);
                Float(node, "pushIn", ref s.pushIn);
                Float(node, "skyboxBrightness", ref s.skyboxBrightness);
                Float(node, "skyboxMinFov", ref s.skyboxMinFov);
                Float(node, "approachSeconds", ref s.approachSeconds);
                Float(node, "holdSeconds", ref s.holdSeconds);
                Float(node, "returnSeconds", ref s.returnSeconds);
                Bool(node, "showApPe", ref s.showApPe);
                Bool(node, "showMissionTime", ref s.showMissionTime);
                Bool(node, "showVesselMarker", ref s.showVesselMarker);
                Bool(node, "spaceCenterTransition", ref s.spaceCenterTransition);
                Bool(node, "trackingStationTransition", ref s.trackingStationTransition);
                Bool(node, "vesselSwitchTransition", ref s.vesselSwitchTransition);
                Bool(node, "flyFromSpaceCenter", ref s.flyFromSpaceCenter);
                Bool(node, "flyFromTrackingStation", ref s.flyFromTrackingStation);
                Bool(node, "editorTransition", ref s.editorTransition);
                Bool(node, "editorExitTransition", ref s.editorExitTransition);
                Bool(node, "trackingFromSpaceCenter", ref s.trackingFromSpaceCenter);
                Bool(node, "launchTransition", ref s.launchTransition);
                Float(node, "launchHoldSeconds", ref s.launchHoldSeconds);
                Bool(node, "spaceCenterFromTrackingStation", ref s.spaceCenterFromTrackingStation);
                Bool(node, "saveLoadTransition", ref s.saveLoadTransition);
                Float(node, "saveHoldSeconds", ref s.saveHoldSeconds);
                Float(node, "settleQuietSeconds", ref s.settleQuietSeconds);
                Float(node, "settleMaxSeconds", ref s.settleMaxSeconds);
                Float(node, "warmUpSeconds", ref s.warmUpSeconds);
                Bool(node, "liveLoading", ref s.liveLoading);
                Bool(node, "preloadScene", ref s.preloadScene);
                Bool(node, "keepShotAngle", ref s.keepShotAngle);
                Float(node, "departTurnSeconds", ref s.departTurnSeconds);
                Float(node, "departSeconds", ref s.departSeconds);
                Float(node, "departMaxSeconds", ref s.departMaxSeconds);
                Float(node, "flightMaxRate", ref s.flightMaxRate);
                Float(node, "flightMaxAccel", ref s.flightMaxAccel);
                Float(node, "loadingMinSeconds", ref s.loadingMinSeconds);
                Float(node, "establishSeconds", ref s.establishSeconds);
                Float(node, "zoomInSeconds", ref s.zoomInSeconds);
                Key(node, "skipKey", ref s.skipKey);
                Key(node, "previewKey", ref s.previewKey);
                Bool(node, "debugLog", ref s.debugLog);
            }
            catch (Exception e)
            {
                // Fields read before the exception keep their read values, and Clamp still runs on
                // the result.
                Log.Warn("settings.cfg unreadable, using defaults: " + e.Message);
            }
            s.Clamp();
            return s;
        }

        /// <summary>
        /// Order matters: minFov is bounded by cameraFov after cameraFov is clamped, e.g. cameraFov
        /// 200 becomes 120 and minFov 300 then becomes 120; departMaxSeconds likewise uses the
        /// clamped departSeconds.
        /// </summary>
        private void Clamp()
        {
            quietSeconds = Mathf.Max(0f, quietSeconds);
            planetFraction = Mathf.Clamp(planetFraction, 0.05f, 1.5f);
            planetScreenX = Mathf.Clamp(planetScreenX, 0.05f, 0.95f);
            barFraction = Mathf.Clamp(barFraction, 0f, 0.30f);
            cameraFov = Mathf.Clamp(cameraFov, 5f, 120f);
            minFov = Mathf.Clamp(minFov, 0.05f, cameraFov);
            vesselScreenX = Mathf.Clamp01(vesselScreenX);
            vesselScreenY = Mathf.Clamp01(vesselScreenY);
            vesselFraction = Mathf.Clamp(vesselFraction, 0.01f, 0.8f);
            maxSunAngle = Mathf.Clamp(maxSunAngle, 0f, 180f);
            sunSideAngle = Mathf.Clamp(sunSideAngle, 0f, 90f);
            maxZoomOut = Mathf.Clamp(maxZoomOut, 1f, 20f);
            pushIn = Mathf.Clamp(pushIn, 0f, 0.5f);
            skyboxBrightness = Mathf.Clamp01(skyboxBrightness);
            skyboxMinFov = Mathf.Clamp(skyboxMinFov, 0f, 120f);
            approachSeconds = Mathf.Max(0.5f, approachSeconds);
            holdSeconds = Mathf.Max(0f, holdSeconds);
            returnSeconds = Mathf.Max(0.5f, returnSeconds);
            departTurnSeconds = Mathf.Max(0.3f, departTurnSeconds);
            launchHoldSeconds = Mathf.Max(0.3f, launchHoldSeconds);
            saveHoldSeconds = Mathf.Max(0f, saveHoldSeconds);
            settleQuietSeconds = Mathf.Clamp(settleQuietSeconds, 0f, 10f);
            settleMaxSeconds = Mathf.Clamp(settleMaxSeconds, 0f, 300f);
            warmUpSeconds = Mathf.Clamp(warmUpSeconds, 0f, 60f);
            departSeconds = Mathf.Max(0.5f, departSeconds);
            // E.g. departSeconds 0.2 becomes 0.5, then departMaxSeconds 0.3 is raised to 0.5.
            departMaxSeconds = Mathf.Max(departSeconds, departMaxSeconds);
            flightMaxRate = Mathf.Clamp(flightMaxRate, 0.2f, 20f);
            flightMaxAccel = Mathf.Clamp(flightMaxAccel, 0.1f, 20f);
            loadingMinSeconds = Mathf.Max(0f, loadingMinSeconds);
            establishSeconds = Mathf.Max(0f, establishSeconds);
            zoomInSeconds = Mathf.Max(0.5f, zoomInSeconds);
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case; values such as "1" or "yes"
        /// fail and keep the default.
        /// </summary>
        private static void Bool(ConfigNode n, string k, ref bool v)
        {
            string r = n.GetValue(k);
            bool b;
            if (r != null && bool.TryParse(r.Trim(), out b)) v = b;
        }

        private static void Float(ConfigNode n, string k, ref float v)
        {
            string r = n.GetValue(k);
            float f;
            // Invariant culture makes "1.5" parse on any system locale; NumberStyles.Float allows
            // a sign, decimal point and exponent but no thousands separator, so "1,5" fails and
            // keeps the default.
            if (r != null && float.TryParse(r.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) v = f;
        }

        private static void Key(ConfigNode n, string k, ref KeyCode v)
        {
            string r = n.GetValue(k);
            // A missing or empty value keeps the current key without a warning.
            if (string.IsNullOrEmpty(r)) return;
            // Enum.Parse ignores case here, so "space" gives KeyCode.Space; a name it rejects is
            // logged and the current key kept.
            try { v = (KeyCode)Enum.Parse(typeof(KeyCode), r.Trim(), true); }
            catch { Log.Warn("settings.cfg: unknown key '" + r + "' for " + k); }
        }
    }
}
