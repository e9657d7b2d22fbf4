/*
 * Holds every tuning option with its default, and Load fills an instance from config data. Load
 * reads the SEAMLESS node of settings.cfg under the game's root folder. When the file or the node
 * is absent, it falls back to the first SEAMLESS node in the game database, and it returns plain
 * defaults when neither exists. Each key is parsed on its own, so a missing or malformed value
 * leaves only that field at its default. Clamp then forces the numeric options into their ranges,
 * whichever source the values came from.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Seamless
{
    internal sealed class Settings
    {
        public bool enabled = true;
        /// <summary>
        /// Clamped to at least 0.
        /// </summary>
        public float quietSeconds = 1.0f;

        public bool includeStars = false;

        // Planet shot
        public float planetFraction = 0.9f;
        /// <summary>
        /// Clamped to 0.05–0.95.
        /// </summary>
        public float planetScreenX = 0.30f;
        /// <summary>
        /// Clamped to 0–0.3.
        /// </summary>
        public float barFraction = 0.12f;
        /// <summary>
        /// Clamped to 5–120 before minFov is clamped, and minFov uses the clamped value as its
        /// ceiling: a cameraFov of 200 becomes 120, so minFov may then go up to 120.
        /// </summary>
        public float cameraFov = 50f;
        /// <summary>
        /// Clamped to the range from 0.05 up to cameraFov.
        /// </summary>
        public float minFov = 0.5f;

        // Vessel shot
        public float vesselScreenX = 0.64f;
        /// <summary>
        /// vesselScreenX and vesselScreenY are each clamped to 0–1.
        /// </summary>
        public float vesselScreenY = 0.34f;
        /// <summary>
        /// Clamped to 0.01–0.8.
        /// </summary>
        public float vesselFraction = 0.10f;

        /// <summary>Upper bound on the planet's apparent sun angle.</summary>
        public float maxSunAngle = 50f;

        /// <summary>Start the approach's rotation on the text side.</summary>
        public bool sunFromTextSide = true;

        /// <summary>How far off the sun (towards the text panel's side) the framing aims to keep the sun.</summary>
        public float sunSideAngle = 53f;

        /// <summary>
        /// Clamped to 1–20.
        /// </summary>
        public float maxZoomOut = 4f;
        /// <summary>
        /// Clamped to 1–200.
        /// </summary>
        public float starShotZoomOut = 15f;
        /// <summary>
        /// Clamped to 0–0.5.
        /// </summary>
        public float pushIn = 0.04f;
        /// <summary>
        /// Clamped to 0–1.
        /// </summary>
        public float skyboxBrightness = 0.35f;
        /// <summary>
        /// Clamped to 0–120.
        /// </summary>
        public float skyboxMinFov = 25f;

        /// <summary>
        /// approachSeconds and returnSeconds have a floor of 0.5 s; holdSeconds only has to be
        /// non-negative.
        /// </summary>
        public float approachSeconds = 5f;
        public float holdSeconds = 7f;
        public float returnSeconds = 3.5f;

        /// <summary>
        /// These flags and the transition switches below are not clamped; a value that
        /// bool.TryParse rejects leaves the default in place.
        /// </summary>
        public bool showApPe = true;
        public bool showMissionTime = true;
        public bool showVesselMarker = true;

        public bool spaceCenterTransition = true;
        public bool trackingStationTransition = true;
        public bool vesselSwitchTransition = true;
        public bool flyFromSpaceCenter = true;
        public bool flyFromTrackingStation = true;
        public bool editorTransition = true;
        public bool editorExitTransition = true;
        public bool trackingFromSpaceCenter = true;
        public bool launchTransition = true;
        /// <summary>Seconds for opening the VAB/SPH doors before the launch cut (0 = instant).</summary>
        public float launchDoorSeconds = 1f;
        /// <summary>Camera headings used while the VAB/SPH doors open. NaN: no correction.</summary>
        public float vabDoorHeading = float.NaN;
        /// <summary>
        /// Clamp leaves both door headings unchanged. The invariant float parser accepts NaN, so
        /// writing that value in the file restores the no-correction default.
        /// </summary>
        public float sphDoorHeading = float.NaN;
        /// <summary>
        /// Clamped to at least 0.3 s, so a 0 in the file becomes 0.3. launchDoorSeconds is clamped
        /// to 0–5.
        /// </summary>
        public float launchHoldSeconds = 0.5f;
        public bool spaceCenterFromTrackingStation = true;

        public bool saveLoadTransition = true;
        public bool mainMenuTransition = true;
        /// <summary>
        /// Clamped to at least 0.
        /// </summary>
        public float saveHoldSeconds = 0.5f;

        /// <summary>How long a scene must be quiet before it counts as settled, and the cap on that wait.</summary>
        public float settleQuietSeconds = 0.5f;
        /// <summary>
        /// settleQuietSeconds is clamped to 0–10 and this cap to 0–300. The two values are not
        /// compared with each other, so a quiet time above the cap stays as it is.
        /// </summary>
        public float settleMaxSeconds = 30f;

        /// <summary>Seconds of warm-up on the destination. 0 = no warm-up.</summary>
        public float warmUpSeconds = 0.5f;

        /// <summary>Load scenes in the background while the frozen outgoing frame is shown.</summary>
        public bool liveLoading = true;

        /// <summary>Start the destination scene's asynchronous read BEFORE the departure is released
        /// (ScenePreload).</summary>
        public bool preloadScene = true;

        /// <summary>Switch to a preloaded scene inside the stock scene load.</summary>
        public bool inSceneSwitch = true;

        /// <summary>Dynamic departure/card timing: hold each card for the actual load instead of a fixed time.</summary>
        public bool dynamicTiming = true;
        /// <summary>Seconds the departure waits for the destination's own work while holding on black
        /// (0 = release as soon as the preloaded read is active).</summary>
        public float cardTargetSeconds = 5f;
        /// <summary>A card shorter than this is skipped.</summary>
        public float cardSkipSeconds = 1.5f;
        /// <summary>Failsafe cap on each departure hold.</summary>
        public float dynamicMaxSeconds = 30f;

        /// <summary>
        /// Not clamped. Among the timing values above, cardTargetSeconds is clamped to 0–60,
        /// cardSkipSeconds to 0–10, dynamicMaxSeconds to 0–120 and warmUpSeconds to 0–60.
        /// </summary>
        public bool keepShotAngle = true;

        /// <summary>Seconds the departure takes to turn the view (at least 0.3 s).</summary>
        public float departTurnSeconds = 1f;

        /// <summary>
        /// Has a floor of 0.5 s and also sets the floor for departMaxSeconds: a departSeconds of 8
        /// with a departMaxSeconds of 6 raises the maximum to 8.
        /// </summary>
        public float departSeconds = 1.5f;
        public float departMaxSeconds = 6f;

        /// <summary>Cap on the focus speed while the departure holds (units/s).</summary>
        public float flightMaxRate = 5f;

        /// <summary>Turn rate cap for the arrival (°/s, 0 = uncapped).</summary>
        public float maxTurnRate = 90f;

        /// <summary>Acceleration cap for the arrival turn (°/s²).</summary>
        public float maxTurnAccel = 180f;

        /// <summary>Acceleration cap on the hold pulls and the return (units/s²).</summary>
        public float flightMaxAccel = 6f;

        /// <summary>
        /// Clamped to at least 0.5 s.
        /// </summary>
        public float zoomInSeconds = 2.5f;

        /// <summary>
        /// loadingMinSeconds and establishSeconds only have to be non-negative.
        /// </summary>
        public float loadingMinSeconds = 0.0f;
        /// <summary>Seconds to wait after the destination scene has started before letting go.</summary>
        public float establishSeconds = 0.0f;

        /// <summary>
        /// Both keys are matched by enum name, ignoring case and surrounding spaces, so "space" in
        /// the file reads as KeyCode.Space.
        /// </summary>
        public KeyCode skipKey = KeyCode.Space;
        public KeyCode previewKey = KeyCode.KeypadMultiply;
        /// <summary>
        /// Clamped to 0.25–4.
        /// </summary>
        public float transitionTimeScale = 1f;
        /// <summary>Fade the game's sound out while a transition runs.</summary>
        public bool muteAudio = true;

        public bool showPlanetFacts = true;
        public bool debugLog = false;

        /// <summary>Log per-frame timing through the transition (PerfProbe).</summary>
        public bool frameProbe = false;

        /// <summary>
        /// Always returns an instance. Values read from a file or from the database always pass
        /// through Clamp, and any failure falls back to defaults.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                ConfigNode node = null;
                // The path is built from the game's root folder, not from the working directory.
                string file = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/settings.cfg");
                if (File.Exists(file))
                {
                    ConfigNode cfg = ConfigNode.Load(file);
                    // Only the first SEAMLESS node inside the file is used. A null load result
                    // leaves the database fallback below to try.
                    if (cfg != null) node = cfg.GetNode("SEAMLESS");
                }
                // The database is read only when the file is absent or yields no SEAMLESS node,
                // and even then only its first such node is used.
                if (node == null && GameDatabase.Instance != null)
                {
                    ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("SEAMLESS");
                    if (nodes != null && nodes.Length > 0) node = nodes[0];
                }
                // Returning here skips Clamp. No harm follows, because every default already lies
                // inside Clamp's ranges.
                if (node == null) { Log.Info("no SEAMLESS settings found - using defaults"); return s; }

                // Each call changes its field only when the key is present and parses. The order
                // of the calls does not matter, because Clamp runs after all of them.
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
                Float(node, "starShotZoomOut", ref s.starShotZoomOut);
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
                Float(node, "launchDoorSeconds", ref s.launchDoorSeconds);
                Float(node, "vabDoorHeading", ref s.vabDoorHeading);
                Float(node, "sphDoorHeading", ref s.sphDoorHeading);
                Bool(node, "spaceCenterFromTrackingStation", ref s.spaceCenterFromTrackingStation);
                Bool(node, "saveLoadTransition", ref s.saveLoadTransition);
                Bool(node, "mainMenuTransition", ref s.mainMenuTransition);
                Float(node, "saveHoldSeconds", ref s.saveHoldSeconds);
                Float(node, "settleQuietSeconds", ref s.settleQuietSeconds);
                Float(node, "settleMaxSeconds", ref s.settleMaxSeconds);
                Float(node, "warmUpSeconds", ref s.warmUpSeconds);
                Bool(node, "liveLoading", ref s.liveLoading);
                Bool(node, "preloadScene", ref s.preloadScene);
                Bool(node, "inSceneSwitch", ref s.inSceneSwitch);

                Bool(node, "dynamicTiming", ref s.dynamicTiming);
                Float(node, "cardTargetSeconds", ref s.cardTargetSeconds);
                Float(node, "cardSkipSeconds", ref s.cardSkipSeconds);
                Float(node, "dynamicMaxSeconds", ref s.dynamicMaxSeconds);
                Bool(node, "keepShotAngle", ref s.keepShotAngle);
                Float(node, "departTurnSeconds", ref s.departTurnSeconds);

                Float(node, "departSeconds", ref s.departSeconds);
                Float(node, "departMaxSeconds", ref s.departMaxSeconds);
                Float(node, "flightMaxRate", ref s.flightMaxRate);
                Float(node, "flightMaxAccel", ref s.flightMaxAccel);
                Float(node, "maxTurnRate", ref s.maxTurnRate);
                Float(node, "maxTurnAccel", ref s.maxTurnAccel);
                Float(node, "zoomInSeconds", ref s.zoomInSeconds);

                Float(node, "loadingMinSeconds", ref s.loadingMinSeconds);
                Float(node, "establishSeconds", ref s.establishSeconds);
                Key(node, "skipKey", ref s.skipKey);
                Key(node, "previewKey", ref s.previewKey);
                Bool(node, "debugLog", ref s.debugLog);
                Float(node, "transitionTimeScale", ref s.transitionTimeScale);
                Bool(node, "muteAudio", ref s.muteAudio);
                Bool(node, "showPlanetFacts", ref s.showPlanetFacts);
                Bool(node, "frameProbe", ref s.frameProbe);
            }
            catch (Exception ex)
            {
                // Fields read before the exception keep their new values and the rest keep their
                // defaults; both still go through Clamp.
                Log.Warn("settings.cfg unreadable, using defaults: " + ex.Message);
            }

            s.Clamp();
            return s;
        }

        /// <summary>
        /// Forces each numeric option into a working range. Bools, keys and door headings pass
        /// through unchanged.
        /// </summary>
        private void Clamp()
        {
            quietSeconds = Mathf.Max(0f, quietSeconds);
            planetFraction = Mathf.Clamp(planetFraction, 0.05f, 1.5f);
            planetScreenX = Mathf.Clamp(planetScreenX, 0.05f, 0.95f);
            barFraction = Mathf.Clamp(barFraction, 0f, 0.3f);
            cameraFov = Mathf.Clamp(cameraFov, 5f, 120f);
            minFov = Mathf.Clamp(minFov, 0.05f, cameraFov);
            vesselScreenX = Mathf.Clamp01(vesselScreenX);
            vesselScreenY = Mathf.Clamp01(vesselScreenY);
            vesselFraction = Mathf.Clamp(vesselFraction, 0.01f, 0.8f);
            maxSunAngle = Mathf.Clamp(maxSunAngle, 0f, 180f);
            sunSideAngle = Mathf.Clamp(sunSideAngle, 0f, 90f);
            maxZoomOut = Mathf.Clamp(maxZoomOut, 1f, 20f);
            transitionTimeScale = Mathf.Clamp(transitionTimeScale, 0.25f, 4f);
            starShotZoomOut = Mathf.Clamp(starShotZoomOut, 1f, 200f);
            pushIn = Mathf.Clamp(pushIn, 0f, 0.5f);
            skyboxBrightness = Mathf.Clamp01(skyboxBrightness);
            skyboxMinFov = Mathf.Clamp(skyboxMinFov, 0f, 120f);
            approachSeconds = Mathf.Max(0.5f, approachSeconds);
            holdSeconds = Mathf.Max(0f, holdSeconds);
            returnSeconds = Mathf.Max(0.5f, returnSeconds);
            departTurnSeconds = Mathf.Max(0.3f, departTurnSeconds);
            launchHoldSeconds = Mathf.Max(0.3f, launchHoldSeconds);
            launchDoorSeconds = Mathf.Clamp(launchDoorSeconds, 0f, 5f);
            saveHoldSeconds = Mathf.Max(0f, saveHoldSeconds);
            settleQuietSeconds = Mathf.Clamp(settleQuietSeconds, 0f, 10f);
            settleMaxSeconds = Mathf.Clamp(settleMaxSeconds, 0f, 300f);
            warmUpSeconds = Mathf.Clamp(warmUpSeconds, 0f, 60f);
            departSeconds = Mathf.Max(0.5f, departSeconds);
            // This must come after the floor on departSeconds: a departSeconds of 0.2 becomes 0.5,
            // and a departMaxSeconds of 0.3 is then raised to 0.5.
            departMaxSeconds = Mathf.Max(departSeconds, departMaxSeconds);
            flightMaxRate = Mathf.Clamp(flightMaxRate, 0.2f, 20f);
            flightMaxAccel = Mathf.Clamp(flightMaxAccel, 0.1f, 20f);
            // Zero or below means uncapped and becomes exactly 0. Any positive value is held to
            // 10–720, so 5 becomes 10 and -3 becomes 0.
            maxTurnRate = maxTurnRate <= 0f ? 0f : Mathf.Clamp(maxTurnRate, 10f, 720f);
            maxTurnAccel = Mathf.Clamp(maxTurnAccel, 10f, 2000f);
            loadingMinSeconds = Mathf.Max(0f, loadingMinSeconds);
            cardTargetSeconds = Mathf.Clamp(cardTargetSeconds, 0f, 60f);
            cardSkipSeconds = Mathf.Clamp(cardSkipSeconds, 0f, 10f);
            dynamicMaxSeconds = Mathf.Clamp(dynamicMaxSeconds, 0f, 120f);
            establishSeconds = Mathf.Max(0f, establishSeconds);
            zoomInSeconds = Mathf.Max(0.5f, zoomInSeconds);
        }

        /// <summary>
        /// A missing key (null) leaves the default. bool.TryParse accepts only true or false, in
        /// any case and after trimming, so values such as 1 or yes are ignored without a warning.
        /// </summary>
        private static void Bool(ConfigNode n, string k, ref bool v)
        {
            string s = n.GetValue(k);
            bool b;
            if (s != null && bool.TryParse(s.Trim(), out b)) v = b;
        }

        /// <summary>
        /// Parsed with the invariant culture, so the decimal separator is always a point. "0.5"
        /// reads as 0.5 on any system locale, while "0,5" fails because NumberStyles.Float allows
        /// no group separators, and the default stays. Exponent forms such as 1e-2 are accepted.
        /// </summary>
        private static void Float(ConfigNode n, string k, ref float v)
        {
            string s = n.GetValue(k);
            float f;
            if (s != null && float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) v = f;
        }

        /// <summary>
        /// Unlike the other readers, this one writes a log warning for a name it cannot parse. The
        /// field keeps its default either way, and an empty value is skipped silently.
        /// </summary>
        private static void Key(ConfigNode n, string k, ref KeyCode v)
        {
            string s = n.GetValue(k);
            if (string.IsNullOrEmpty(s)) return;
            try { v = (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true); }
            catch { Log.Warn("settings.cfg: unknown key '" + s + "' for " + k); }
        }
    }
}
