/*
 * Starts a camera-driven transition between scenes or between vessels. BeginCommon resets the
 * per-transition state and picks one of three departures: a static hold, a pull-back, or a flight
 * planned by PlanFlight. It then locks ship controls, takes the camera driver and may start a
 * scene preload that PlanLoadTiming uses to stretch the flight. BeginBase and PrepareTarget pick
 * the destination shot by setting departTarget, travelSubject and the carried shot, then hand over
 * to BeginFromFlight. In-scene vessel switches run TakeOverSwitch, TryStartInScene and
 * BeginSwitch, and later SwitchInPlace loads the target with lifted ranges; if that fails,
 * FallBackToReload switches with a scene reload instead.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Every per-transition field is reset here before any planning, so nothing from an earlier
        /// transition can leak into this one. The anchor function is read once to fix the starting
        /// pose, and the departure plan is chosen after that.
        /// </summary>
        private void BeginCommon(ICamDriver driver, Func<Vector3d> anchorFn, Func<bool> alive, CelestialBody fromBody,
            double size, bool fromFlight, GameScenes scene, Kind k)
        {
            kind = k;
            targetScene = scene;
            departBody = fromBody;
            departAnchor = anchorFn;
            departAlive = alive;
            departFromFlight = fromFlight;
            // t is the transition clock that the departure timings are compared against;
            // SwitchInPlace later reads it as the switch time.
            t = 0;
            loadIssued = sceneArrived = false;
            targetLoaded = awaitReload = false;
            settle = 0;
            clickAt = Time.realtimeSinceStartup;
            measuring = false;
            usableFrames = 0;
            stallFrames = 0;
            maxStall = 0;
            liveAt = -1;
            waitUnpack = unpackLogged = false;
            retStart = -1;
            riseRequired = false;
            preloaded = cardSkipped = holdCut = false;
            cardEndAt = -1f;
            directFlight = directArrive = false;
            directSwitchU = 1;
            departApplied = false;
            probeStarted = false;
            preloadTried = false;
            frameN = 0;
            frameHasPrev = false;
            groundWaitFrom = -1;
            retFromFrameSet = false;
            rehideUi = false;
            // A scaled fix marked broken in an earlier transition is given a fresh try, with its
            // apart counter cleared.
            if (scaledFixBroken)
            {
                scaledFixBroken = false;
                scaledFixApartRun = 0;
            }
            // Both pre-cull handlers are added at most once, guarded by their flags, so repeated
            // transitions never stack duplicate handlers on Camera.onPreCull.
            if (!scaledFixHooked)
            {
                Camera.onPreCull += ScaledFixPreCull;
                scaledFixHooked = true;
            }
            if (S.frameProbe && !probeHooked)
            {
                Camera.onPreCull += ProbePreCull;
                probeHooked = true;
            }
            probeLeft = 0;
            turnW = 1;
            turnFix = Quaternion.identity;
            // Any active Director sequence is aborted before the driver below is taken over.
            Director.AbortActive("scene transition");
            drv = driver;
            // If the driver loses the camera during Depart, the clock jumps to 1e9 seconds, far
            // past any planned flight length, so the departure counts as finished at once. In
            // other phases the callback does nothing.
            drv.TakenAway = () =>
            {
                if (phase == Phase.Depart) t = 1e9;
            };

            Vector3d anchor = anchorFn();
            // departStart is the driver's current pose relative to the anchor; the pull-back and
            // PlanFlight both start from it.
            departStart = drv.Current(anchor);
            flightLam = null;
            // A static departure has no turn and holds for the longer of launchHoldSeconds and,
            // only when doorLook is set, launchDoorSeconds. Without doorLook the hold is just
            // launchHoldSeconds.
            if (staticDepart)
            {
                turnSeconds = 0;
                travelSeconds = Math.Max(S.launchHoldSeconds, doorLook ? S.launchDoorSeconds : 0);
            }
            else if (pullBack)
            {
                turnSeconds = 0;
                travelSeconds = 3.0;
                Vector3d pos = anchor + departStart.Off;
                // The nearest body centre to the camera sets how far the pull-back goes. Null
                // bodies are skipped, and an exception while reading the list is swallowed.
                double nearest = double.MaxValue;
                try
                {
                    foreach (var b in FlightGlobals.Bodies)
                    {
                        if (b != null) nearest = Math.Min(nearest, (pos - b.position).magnitude);
                    }
                }
                catch { }
                // With no body found, a distance of 1e7 m is assumed.
                if (nearest == double.MaxValue) nearest = 1e7;
                // The pull-back starts no closer than 5 m and ends at least 1e9 m away, or at 60
                // times the nearest distance if that is larger. For example, a nearest distance of
                // 2e7 m gives 1.2e9 m, which is logged as 1,200,000 km.
                pullFrom = Math.Max(5, departStart.Off.magnitude);
                pullTo = Math.Max(1e9, 60.0 * nearest);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "pulling back {0:F0} m -> {1:F0} km over {2:F1} s",
                    pullFrom, pullTo / 1000, travelSeconds));
            }
            else
            {
                PlanFlight(size, anchor);
            }

            InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS, LockId);
            HideHud();

            // When leaving flight, map view is exited and the flight camera mode is forced before
            // the driver takes over. Failures in the camera manager are ignored.
            if (fromFlight)
            {
                if (MapView.MapIsEnabled)
                {
                    MapView.ExitMapView();
                }
                try
                {
                    if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                        CameraManager.Instance.SetCameraFlight();
                }
                catch { }
            }

            HoldVessels();
            drv.Take();
            // Time is frozen for every kind except SaveLoad, Launch and EditorExit.
            if (k != Kind.SaveLoad && k != Kind.Launch && k != Kind.EditorExit)
            {
                FreezeTime();
            }
            musicWasPlaying = MusicPlaying();
            musicLogged = false;
            // The overlay's fourth text repeats the title only for vessel switches and reverts to
            // launch; every other kind passes an empty string.
            overlay = new Overlay(S, titleText, detailText,
                kind == Kind.VesselSwitch || kind == Kind.RevertToLaunch ? titleText : "", true);
            frozenZoom = 1f;
            frozenPlanetOnScreen = false;
            turn.Reset();
            phase = Phase.Depart;
            // A preload is tried only when the setting is on and this is not an in-scene switch,
            // and preloaded is true only if ScenePreload.Start succeeds. Dynamic timing needs that
            // preload, and any exception from it is logged without stopping the transition.
            preloaded = S.preloadScene && !inSceneSwitch && ScenePreload.Start(scene);
            if (preloaded && S.dynamicTiming)
            {
                try { PlanLoadTiming(); }
                catch (Exception e) { Log.Warn("dynamic timing: " + e.Message); }
            }
        }

        /// <summary>Lengthens the scene-switch flight toward the recorded load time (capped), and - only
        /// when the load comfortably outlasts the card's own minimum - marks the card to be left out.
        /// The expected time and the recorded read do the planning together: a big game gets a longer
        /// flight instead of a longer wait.</summary>
        private void PlanLoadTiming()
        {
            // Without recorded times for LoadKey nothing changes, and the flight keeps its natural
            // length.
            float expTotal, expRead;
            if (!LoadTimes.Expected(LoadKey, out expTotal, out expRead))
            {
                Log.Info("dynamic timing: no load times recorded for " + LoadKey + " yet");
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            double toSpeed = Speed();
            // The natural flight is floored at 0.1 s so the grow ratio below never divides by
            // zero. Dividing by Speed() turns flight seconds into the same seconds the load times
            // are recorded in.
            double naturalFlight = Math.Max(0.1, turnSeconds + travelSeconds);
            double naturalAt = naturalFlight / toSpeed;
            // aim the flight to end a little before the expected load does, but never earlier than the
            // natural flight, and never pause the game waiting for the load
            double wantAt = expTotal + expRead - S.cardTargetSeconds;
            // The target is clamped in steps. Cap wantAt by the expected total, cap that by the
            // larger of the natural time and dynamicMaxSeconds, never go below the natural time,
            // then convert back to flight seconds. Example with speed 1, natural 4 s, expTotal 10,
            // expRead 2, cardTargetSeconds 3 and dynamicMaxSeconds 8: wantAt is 9, the cap is
            // min(10, 8) = 8, and flightAt is 8.
            double flightAt = toSpeed * Math.Max(naturalAt,
                Math.Min(wantAt, Math.Min((double)expTotal, Math.Max(naturalAt, S.dynamicMaxSeconds))));
            string what;
            // Only a gain of more than 0.05 s lengthens the flight. Both legs scale by the same
            // factor, so the turn keeps its share; in the example both are doubled.
            if (flightAt > naturalFlight + 0.05)
            {
                double grow = flightAt / naturalFlight;
                turnSeconds *= grow;
                travelSeconds *= grow;
                flightT = flightAt;
                what = string.Format(inv, "{0} lengthened {1:F1} -> {2:F1} s",
                    staticDepart ? "hold" : "flight", naturalFlight, flightAt);
            }
            else
            {
                what = string.Format(inv, "{0} kept at {1:F1} s",
                    staticDepart ? "hold" : "flight", naturalFlight);
            }
            // whatever load is left once the flight is paid for
            double cardExpBase = Math.Max(0, expTotal - flightAt / toSpeed) + expRead;
            // The card is left out only when skipping is enabled and the expected card time is at
            // most cardSkipSeconds. Static departures, save loads and flight-scene targets always
            // keep the card. A TextScale of 0 hides the card text; WatchCard brings it back if the
            // load overruns.
            cardSkipped = S.cardSkipSeconds > 0 && cardExpBase <= S.cardSkipSeconds
                && !staticDepart && kind != Kind.SaveLoad && targetScene != GameScenes.FLIGHT;
            if (cardSkipped) overlay.TextScale = 0;
            Log.Info(string.Format(inv, "dynamic timing ({0}; recorded {1}): {2}, card expected {3:F1} s{4}",
                LoadKey, LoadTimes.Describe(LoadKey), what, cardExpBase, cardSkipped ? " - left out" : ""));
        }

        /// <summary>Records how long the load really took once the card is up, and restores an initially
        /// hidden card when the load runs long after all.</summary>
        private void WatchCard()
        {
            // The watch runs only after the load is issued and stops for good once cardEndAt is
            // set.
            if (overlay == null || !loadIssued || cardEndAt >= 0f) return;
            float now = Time.realtimeSinceStartup;
            // The card counts as up while the phase is Loading or while the overlay's frozen alpha
            // is practically full.
            if (phase == Phase.Loading || overlay.LastFrozenAlpha >= 0.999f)
            {
                if (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0))
                    holdCut = true; // the skip cuts the card's hold; the load may carry on longer
                // A hidden card starts to show once the load has run 0.5 s past cardSkipSeconds;
                // with 2 s that is 2.5 s after loadAt. TextScale then grows by the frame time over
                // 0.8, reaching full size in about 0.8 s of real time.
                if (cardSkipped && now - loadAt > S.cardSkipSeconds + 0.5f)
                {
                    if (overlay.TextScale <= 0f)
                        Log.Info("dynamic timing: the load runs longer than expected - showing the card");
                    overlay.TextScale = Mathf.Min(1f, overlay.TextScale + Time.unscaledDeltaTime / 0.8f);
                }
                return;
            }
            // The first frame the card is no longer up ends the watch. A load time is recorded
            // only when a preload ran.
            cardEndAt = now;
            if (!preloaded) return;
            float loadEnd = cardEndAt - loadAt;
            // A skipped hold or an unknown read time would distort the record, so only a log line
            // is written.
            if (holdCut || ScenePreload.LastRead < 0)
            {
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "card up {0:F1} s after the switch (not recorded: {1})", loadEnd,
                    holdCut ? "cut short" : "read time unknown"));
                return;
            }
            // The part of the read that fell after the switch is taken off the time the card
            // stayed up, floored at zero. For example, 6 s up with 1.5 s of read after the switch
            // records 4.5 s.
            float sw = Math.Max(0, loadEnd - ScenePreload.LastReadAfterSwitch);
            LoadTimes.Record(LoadKey, ScenePreload.LastRead, sw);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "load recorded for {0}: read {1:F1} s ({2:F1} s of it after the switch), card up {3:F1} s after the switch",
                LoadKey, ScenePreload.LastRead, ScenePreload.LastReadAfterSwitch, loadEnd));
        }

        /// <summary>Switches scene normally, without a transition.</summary>
        internal static void LoadDirect(GameScenes scene)
        {
            // bypass is set before the scene load so that this load goes through without a
            // transition.
            bypass = true;
            HighLogic.LoadScene(scene);
        }

        /// <summary>
        /// The default destination is the home body, titled with its name, with the place and date
        /// as the detail text.
        /// </summary>
        private void BeginBase(Vessel v, FlightCamera fc, GameScenes scene, string place)
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            titleText = ArrivalText.BodyName(home);
            detailText = place + "\n" + SafeDate();
            framedBody = home;
            lowerThird = false;
            // planetScreenX in 0..1 is mapped to -1..1 for the re-aim calls; 0.75 gives 0.5.
            double sx = 2 * S.planetScreenX - 1;
            // The vessel counts as recovered only when recovering names this vessel and was set
            // fewer than 10 frames ago.
            bool recovered = recovering == v && Time.frameCount - recoveringFrame < 10;

            // The craft is back at KSC: fly to the Space Center as an aerial shot instead of a far view.
            if (scene == GameScenes.SPACECENTER
                && NearKsc(v, home, KscSite(home), out double scDist))
            {
                Vector3d site = KscSite(home);
                Shots.Aerial(S, site, home, 0, out Vector3d aOff, out Quaternion aRot, out Vector3 aRay, out double aTan);
                Carry(home, true, aOff, aRot, aRay, aTan);
                titleText = "Kerbal Space Center";
                detailText = (recovered ? "Recovering " + v.vesselName + "\n" : "")
                    + ArrivalText.BodyName(home) + "\n" + SafeDate();
                framedBody = null;
                lowerThird = true;
                // KscSite is evaluated again on every call, so the target follows the site as the
                // body turns instead of using the position from when the shot was planned.
                departTarget = anchor =>
                {
                    Vector3d s = KscSite(home);
                    CamPose back = Shots.ReaimOnVessel(aOff, aRot, aRay, aTan);
                    return new CamPose(s + back.Off - anchor, back.Rot, back.TanV);
                };
                travelBody = home;
                travelSubject = () => KscSite(home);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "to the {0}: {1} {2:F0} km from it - flying to an aerial view of it ({3:F0} km up)",
                    place, recovered ? "recovering " + v.vesselName + "," : v.vesselName + " is",
                    scDist, Vector3d.Dot(aOff, (site - home.position).normalized) / 1000));
                BeginFromFlight(v, fc, scene, Kind.SpaceCenter);
                return;
            }

            if (recovered)
            {
                detailText = "Recovering " + v.vesselName + "\n" + detailText;
            }
            if (scene == GameScenes.SPACECENTER)
            {
                Vector3d site = KscSite(home);
                // When not near KSC, the Space Center is still the subject, but it is framed with
                // a far shot of the site instead of the aerial one.
                Shot ks = ShotSolver.SolveFar(S, site, home, Shots.SunDir(home), CameraRig.Aspect, true);
                Carry(home, false, ks.Offset, ks.Rot, Vector3.forward, ks.TanV);
                departTarget = anchor =>
                {
                    Vector3d s = KscSite(home);
                    CamPose ksRe = Shots.Reaim(ks, s, home, sx, ks.TanV);
                    return new CamPose(s + ksRe.Off - anchor, ksRe.Rot, ksRe.TanV);
                };
            }
            else
            {
                // Other scenes carry no arrival shot. The far shot is solved around the flight
                // camera pivot and re-aimed on whatever anchor is passed in.
                carryValid = false;
                Vector3d pivot = fc.GetPivot().position;
                Shot shot = ShotSolver.SolveFar(S, pivot, home, Shots.SunDir(home), CameraRig.Aspect, true);
                departTarget = anchor => Shots.Reaim(shot, anchor, home, sx, shot.TanV);
                // coming off the side of a planet, open on the side of the circle instead of the front
                if (scene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null)
                {
                    // The departure target at the pivot gives the camera's final offset, which is
                    // then turned into a direction from the planet's centre for the
                    // tracking-station opening.
                    CamPose atLock = departTarget(pivot);
                    AimTrackingOpening(PlanetariumCamera.fetch, pivot + atLock.Off - home.position,
                        "the side of the planet shot");
                }
            }
            travelBody = home;
            travelSubject = () => home.position;
            Log.Info("to the " + place + ": flying to " + home.bodyName);
            BeginFromFlight(v, fc, scene, Kind.SpaceCenter);
        }

        internal static bool TakeOverSwitch(Vessel target, bool force)
        {
            // FallBackToReload sets stockSwitch around its own ForceSetActiveVessel call. The flag
            // is used up here once, so that nested switch is not taken over again.
            if (stockSwitch)
            {
                stockSwitch = false; // already inside a transition - let this one switch scenes
                return false;
            }
            // Only unloaded targets are handled in place. Any exception while starting is logged
            // and reported as false.
            if (instance == null || target == null || target.loaded) return false;
            try { return instance.TryStartInScene(target, force); }
            catch (Exception e) { Log.Warn("in-place switch not started: " + e); return false; }
        }

        private bool TryStartInScene(Vessel target, bool force)
        {
            // An in-place switch needs an idle transition, the flight scene, a distinct active
            // vessel and all the cameras used below.
            if (phase != Phase.None || !HighLogic.LoadedSceneIsFlight) return false;
            Vessel active = FlightGlobals.ActiveVessel;
            FlightCamera fc = FlightCamera.fetch;
            if (active == null || target == active || active.mainBody == null || target.mainBody == null
                || target.protoVessel == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null)
                return false;
            // Settings are reloaded on every attempt, so all three switches are checked against
            // current values.
            S = Settings.Load();
            if (!S.enabled || !S.vesselSwitchTransition || !S.inSceneSwitch) return false;
            string blocker = InSceneBlocker(target);
            if (blocker != null)
            {
                Log.Info("switching to " + target.vesselName + " with a scene reload: " + blocker);
                return false;
            }
            // Unless forced, the switch needs a save-clear or not-flying state and a target that
            // is owned. A target with no discovery info passes the ownership check.
            if (!force)
            {
                switch (FlightGlobals.ClearToSave())
                {
                    case ClearToSaveStatus.CLEAR:
                    case ClearToSaveStatus.NOT_FLYING:
                        if (target.DiscoveryInfo != null && target.DiscoveryInfo.Level != DiscoveryLevels.Owned)
                            return false;
                        break;
                    default:
                        return false;
                }
            }
            // inSceneSwitch is set before BeginSwitch, because PrepareTarget, PlanFlight and
            // BeginCommon all branch on it.
            inSceneSwitch = true;
            inSceneTarget = target;
            Log.Info("in-place switch to " + target.vesselName + " (no scene reload)");
            BeginSwitch(active, fc, target);
            return true;
        }

        /// <summary>Why an in-place switch has to take a scene reload instead - or null when it can go in
        /// place.</summary>
        private static string InSceneBlocker(Vessel t)
        {
            // The checks run in order and the first reason that applies is returned; a craft near
            // the ground is reported that way even if it is also in the atmosphere.
            if (Shots.SurfaceLike(t)) return "it is on or near the ground";
            if (t.vesselType == VesselType.SpaceObject) return "it is a space object";
            CelestialBody b = t.mainBody;
            if (b.atmosphere && t.altitude < b.atmosphereDepth) return "it is inside the atmosphere";
            return null;
        }

        private void SwitchInPlace()
        {
            var inv = CultureInfo.InvariantCulture;
            Vessel target = inSceneTarget;
            if (target == null || target.state == Vessel.State.DEAD || target.protoVessel == null)
            {
                FallBackToReload("the craft is gone");
                return;
            }
            float t0 = Time.realtimeSinceStartup;
            // The scaled fix is turned off for the rest of the load.
            scaledFixOn = false; // don't project the planet onto the background around this load
            // preloadRanges is non-null only after PreloadTarget succeeded. While it is set the
            // vessel still holds the lifted copy, so the saved ranges, not the vessel's current
            // ones, are the ones to restore.
            bool preloadedAhead = preloadRanges != null && target.loaded;
            VesselRanges old = preloadRanges ?? target.vesselRanges;
            preloadRanges = null;
            float loadMs;
            try
            {
                // A lifted copy is put on before Load, so the newly loaded craft is not unloaded
                // again by distance before the switch.
                target.vesselRanges = Lifted(old);
                if (!target.loaded) target.Load();
            }
            catch (Exception e) { Log.Warn("loading " + target.vesselName + ": " + e); }
            if (!target.loaded)
            {
                target.vesselRanges = old;
                FallBackToReload("the craft did not load");
                return;
            }
            loadMs = Time.realtimeSinceStartup - t0;
            // The TakenAway callback is cleared first, so it cannot fire while the driver is let
            // go. A CameraRig is released; any other driver is left.
            try { drv.TakenAway = null; } catch { }
            try
            {
                if (drv is CameraRig rig) rig.Release();
                else drv.Leave();
            }
            catch { }
            try
            {
                // The current planetarium rotation is saved as the frame for the return; if
                // reading it throws, the return has no saved frame.
                retFromFrame = Planetarium.Rotation; // the camera's current frame, to return into
                retFromFrameSet = true;
            }
            catch { retFromFrameSet = false; }
            Vessel old2 = FlightGlobals.ActiveVessel;
            bool ok;
            try { ok = FlightGlobals.ForceSetActiveVessel(target); }
            catch (Exception e) { Log.Warn("in-place switch: " + e); ok = false; }
            // The original ranges are put back whether or not the switch worked.
            target.vesselRanges = old; // restore the saved range settings
            if (!ok || FlightGlobals.ActiveVessel != target)
            {
                FallBackToReload("KSP did not switch to it");
                return;
            }
            int parts = 0;
            try { parts = target.parts.Count; } catch { }
            // switchAt is the transition clock at the switch.
            double switchAt = t;
            loadIssued = true;
            loadAt = Time.realtimeSinceStartup;
            measuring = true;
            Unpause();
            Log.Info(string.Format(inv, "switched in place from {0} to {1}: {2} parts {3}, switch done {4:F2} s after the flight ended",
                old2 != null ? old2.vesselName : "?", target.vesselName, parts,
                preloadedAhead ? "loaded ahead" : string.Format(inv, "loaded in {0:F2} s", loadMs),
                Time.realtimeSinceStartup - t0));
            // A direct arrival needs a planned direct flight and a switch before the flight ends.
            // With a 1 s turn and 4 s of travel, a switch at t = 3.2 qualifies.
            directArrive = directFlight && flightLam != null && switchAt < turnSeconds + travelSeconds;
            directClock = switchAt;
            BeginArrive(target);
        }

        /// <summary>A copy of the vessel's ranges that never unloads it.</summary>
        private static VesselRanges Lifted(VesselRanges r)
        {
            // The copy constructor leaves the vessel's own ranges untouched. Every situation's
            // unload distance becomes float.MaxValue, so distance alone never unloads the craft.
            VesselRanges x = new VesselRanges(r);
            foreach (var s in new[] { x.prelaunch, x.landed, x.splashed, x.flying, x.subOrbital, x.orbit, x.escaping })
            {
                s.unload = float.MaxValue;
            }
            return x;
        }

        /// <summary>Loads the target craft during the direct flight, so the switch that follows only
        /// wakes the target instead of loading a whole craft in one frame.</summary>
        private void PreloadTarget()
        {
            // preloadTried is set before the early returns, so a failed or pointless attempt is
            // not tried again.
            preloadTried = true;
            Vessel target = inSceneTarget;
            if (target == null || target.loaded || target.state == Vessel.State.DEAD || target.protoVessel == null) return;
            float t0 = Time.realtimeSinceStartup;
            VesselRanges old = target.vesselRanges;
            try
            {
                target.vesselRanges = Lifted(old);
                target.Load();
            }
            catch (Exception e) { Log.Warn("loading " + target.vesselName + " ahead: " + e); }
            if (!target.loaded)
            {
                target.vesselRanges = old;
                return;
            }
            // On success the original ranges are kept in preloadRanges while the lifted copy stays
            // on the vessel; SwitchInPlace restores them.
            preloadRanges = old;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "{0} loaded ahead of the switch in {1:F2} s ({2:F2} s before it)",
                target.vesselName, Time.realtimeSinceStartup - t0,
                Math.Max(0, TimeAtU(directSwitchU) - t)));
        }

        private void FallBackToReload(string why)
        {
            Vessel target = inSceneTarget;
            Log.Warn("in-place switch failed (" + why + ") - switching with a scene reload");
            // loadIssued is set even on failure, and a CameraRig driver hands updates back to the
            // flight camera before Fail ends the transition.
            loadIssued = true;
            try
            {
                if (drv is CameraRig && FlightCamera.fetch != null) FlightCamera.fetch.ActivateUpdate();
            }
            catch { }
            Fail();
            if (target == null || target.state == Vessel.State.DEAD) return;
            // stockSwitch makes the nested TakeOverSwitch call step aside, and the finally block
            // clears it even if the call throws. bypass stays set only if the switch was taken.
            stockSwitch = true;
            bypass = true;
            bool took = false;
            try { took = FlightGlobals.ForceSetActiveVessel(target); }
            catch (Exception e) { Log.Warn("switch: " + e.Message); }
            finally { stockSwitch = false; }
            if (!took) bypass = false;
        }

        private void BeginSwitch(Vessel v, FlightCamera fc, Vessel target)
        {
            // PrepareTarget must run first, because it sets the departure target and travel
            // subject that the flight planning uses.
            PrepareTarget(target);
            Log.Info("switching to " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
            BeginFromFlight(v, fc, GameScenes.FLIGHT, Kind.VesselSwitch);
        }

        private void PrepareTarget(Vessel target)
        {
            targetId = target.id;
            switchVessel = target;
            // The vessel size is kept for the rest of the transition, and the title becomes the
            // vessel's name.
            switchVesselSize = Shots.VesselSize(target);
            titleText = target.vesselName;
            detailText = SwitchDetails(target);
            framedBody = null;
            lowerThird = true;
            double sx = 2 * S.planetScreenX - 1;
            CelestialBody tb = target.mainBody;
            Vector3d pos = target.GetWorldPos3D();
            travelBody = tb;
            // There are three plans. A craft near the ground gets an aerial shot; an in-scene
            // switch flies straight to the craft; otherwise a far shot is solved from the craft's
            // size and sun direction.
            if (Shots.SurfaceLike(target))
            {
                // low over the ground: an aerial shot of the craft
                travelSubject = () => target.GetWorldPos3D();
                Shots.Aerial(S, pos, tb, target.altitude, out Vector3d aerialOff, out Quaternion aerialRot,
                    out Vector3 aerialRay, out double aerialTan);
                Carry(tb, true, aerialOff, aerialRot, aerialRay, aerialTan);
                // The target's position is read again on each call, so the aerial shot follows the
                // craft if it moves.
                departTarget = anchor =>
                {
                    CamPose re = Shots.ReaimOnVessel(aerialOff, aerialRot, aerialRay, aerialTan);
                    return new CamPose(target.GetWorldPos3D() + re.Off - anchor, re.Rot, re.TanV);
                };
            }
            else if (inSceneSwitch)
            {
                // directEnd is read when the lambda runs, not when it is made, so the pose
                // PlanDirect sets during PlanFlight is the one used.
                carryValid = false; // direct flight: no return involved
                travelSubject = () => target.GetWorldPos3D();
                travelCenter = () => target.GetWorldPos3D();
                departTarget = anchor =>
                    new CamPose(target.GetWorldPos3D() + directEnd.Off - anchor, directEnd.Rot, directEnd.TanV);
            }
            else
            {
                travelSubject = () => tb.position;
                Shot shot = ShotSolver.Solve(S, pos, tb, Shots.SunDir(tb), Shots.VesselSize(target), CameraRig.Aspect);
                Carry(tb, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);
                departTarget = anchor =>
                {
                    Vector3d p = target.GetWorldPos3D();
                    CamPose re = Shots.Reaim(shot, p, tb, sx, shot.TanV);
                    return new CamPose(p + re.Off - anchor, re.Rot, re.TanV);
                };
            }
        }

        /// <summary>A body's true rotation. bodyTransform can be null on a body fresh out of its builder.</summary>
        private static Quaternion BodyRotation(CelestialBody b)
        {
            // The transform is the fallback when bodyTransform is null.
            Transform t = b.bodyTransform != null ? b.bodyTransform : b.transform;
            return t.rotation;
        }

        /// <summary>Remembers the arrival shot relative to its body's rotation, so it can be carried back.</summary>
        private void Carry(CelestialBody b, bool aerial, Vector3d off, Quaternion rot, Vector3 ray, double tanV)
        {
            // The offset and rotation are stored in the body's own frame through the inverse of
            // its current rotation. Applying the body's later rotation gives back the same shot
            // relative to the surface. The offset passes through float precision on the way.
            Quaternion toBody = Quaternion.Inverse(BodyRotation(b));
            carryBody = b;
            carryAerial = aerial;
            carryOff = (Vector3d)(toBody * (Vector3)off);
            carryRot = toBody * rot;
            carryRay = ray;
            carryTanV = tanV;
            carryValid = true;
        }

        /// <summary>Plans the departure flight. When the camera starts too close to the planet, or the
        /// line to the destination would pass through the planet's safe sphere, the flight first rises
        /// away from the planet, turned toward the destination as far as the planet's limb allows, and
        /// then swings on to the shot.</summary>
        private void PlanFlight(double size, Vector3d anchor)
        {
            // k is the tangent of half the field of view; 60° gives about 0.577.
            double k = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180);
            Vector3d dest = travelSubject();
            Vector3d now = departBody.position;
            // The safe sphere is three radii for a star, or the radius plus the larger of 5% and
            // 10 km. A 600 km planet gets 630 km.
            safeRadius = departBody.isStar
                ? 3 * departBody.Radius
                : departBody.Radius + Math.Max(0.05 * departBody.Radius, 10000);
            double startDist = Math.Max(1, (anchor - now).magnitude);
            Vector3d lineDir = (anchor - now) / startDist;
            bool sameBody = travelBody == departBody;
            Vector3d toDest = (dest - anchor).normalized;
            // the camera's own up, square to the line toward the destination
            Vector3d bank = (Vector3d)(departStart.Rot * Vector3.up);
            bank -= toDest * Vector3d.Dot(bank, toDest);
            if (bank.sqrMagnitude < 1e-6) bank = ShotSolver.Perp(toDest);
            bank = bank.normalized;
            // a short step back from the destination, a little to the side
            double rise = Math.Max(30, 7 * size);
            Vector3d m = -toDest * rise + bank * (0.22 * rise);
            bool below = startDist < safeRadius;
            double destDist = (dest - now).magnitude;
            // The destination counts as separate unless it is on the same body and within 1% of
            // its radius, which means on the surface. Only a separate destination can trigger a
            // rise for being blocked.
            bool nearDest = !sameBody || destDist > departBody.Radius * 1.01;
            bool hitsDest = nearDest && !SegmentClears(anchor + m, dest, now, safeRadius);
            bool rises = !noRise && (below || hitsDest);
            riseRequired = rises;
            if (rises)
            {
                // The rise goes to 1.3 safe radii, never lower than the start. On the same body,
                // and not for a direct switch, it is capped at the shot's own distance or the safe
                // radius. Example: safe 630 km, start 620 km, shot 700 km gives min(819, 700), so
                // the rise ends at 700 km.
                double rd = Math.Max(startDist, 1.3 * safeRadius);
                bool directEnd = inSceneSwitch && switchVessel != null && travelCenter != null;
                if (sameBody && !directEnd)
                {
                    // no higher than the shot itself when it stays at this planet
                    double endDist = (anchor + departTarget(anchor).Off - now).magnitude;
                    rd = Math.Max(startDist, Math.Min(rd, Math.Max(safeRadius, endDist)));
                }
                Vector3d dir = lineDir;
                if (nearDest)
                {
                    // turn the rise toward the destination as far as the planet's limb allows
                    Vector3d shotDir = (dest - now).normalized;
                    double baseAng = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(lineDir, shotDir))));
                    // Each arccos is the angle from the centre at which a point touches the safe
                    // sphere's tangent, taken once from the rise height and once from the
                    // destination, minus 5 degrees of margin. The rise direction is turned toward
                    // the destination only by the angle beyond that limit.
                    double allowed = Math.Acos(Math.Min(1, safeRadius / rd))
                                   + Math.Acos(Math.Min(1, safeRadius / Math.Max(1, destDist))) - 5 * Math.PI / 180.0;
                    if (baseAng > allowed)
                    {
                        Vector3d axis = Vector3d.Cross(lineDir, shotDir);
                        // If the start and destination directions are parallel, the camera's bank
                        // and then any perpendicular give the turning axis.
                        if (axis.sqrMagnitude < 1e-10) axis = Vector3d.Cross(lineDir, bank);
                        if (axis.sqrMagnitude < 1e-10) axis = ShotSolver.Perp(lineDir);
                        dir = ShotSolver.Rotate(lineDir, axis.normalized, baseAng - allowed).normalized;
                    }
                }
                // The mid point becomes the point at rise height along the chosen direction,
                // stored relative to the anchor. Its up points straight away from the planet.
                m = now + dir * rd - anchor;
                bank = dir;
            }
            departMid = new CamPose(m, ShotSolver.AimAnyRay(dest - (anchor + m), new Vector3d(0, 0, 1), bank), k);
            // a direct scene-switch flight is planned now, so the clock is chosen to match the turn
            directFlight = inSceneSwitch && switchVessel != null && travelCenter != null;
            // A direct flight is planned from the mid point when it rises, or else from the start
            // offset.
            if (directFlight) PlanDirect(anchor + (rises ? m : departStart.Off));
            CamPose end = departTarget(anchor);
            Vector3d ctr = TravelCenter();
            double dMid = Math.Max(1, (anchor + m - ctr).magnitude);
            double dEnd = Math.Max(1, (anchor + end.Off - ctr).magnitude);
            // The absolute log of the mid-to-end distance ratio lengthens the travel. Going from
            // 1000 km to 100 km gives ln 10 ≈ 2.30, adding about 0.81 s before the
            // departMaxSeconds cap.
            double adz = Math.Abs(Math.Log(dMid / dEnd));
            turnSeconds = S.departTurnSeconds;
            // no rise: the first leg is only the turn, so it must still read as a turn
            if (noRise) turnSeconds = Math.Min(turnSeconds, 1.0);
            if (rises)
            {
                // A rise lengthens the turn by 0.2 times the log of how far it climbs, at most 2
                // s. From 1 km to 1000 km that is 0.2 × 6.9 ≈ 1.38 s.
                turnSeconds += Math.Min(2.0, 0.2 * Math.Log(Math.Max(1, m.magnitude / Math.Max(1, departStart.Off.magnitude))));
            }
            travelSeconds = Math.Min(S.departMaxSeconds, S.departSeconds + 0.35 * adz);
            RetimeFlight(anchor);
            // turnW is 1 while the planned pose at time zero is sampled and the direct switch is
            // searched, and 0 afterwards. turnFix is the rotation from that planned start to the
            // camera's real start rotation.
            turnW = 1;
            DepartPoseAt(0, anchor, out _, out Quaternion rot0, out _, out _);
            turnFix = Quaternion.Inverse(rot0) * departStart.Rot;
            if (directFlight) FindDirectSwitch(anchor);
            turnW = 0;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "flight: {0}{1:F0} km to {2:F0} km from {3}'s centre, {4:F1} s",
                rises ? (below ? "rise first (low), " : "rise first (destination behind the planet), ") : "",
                dMid / 1000, dEnd / 1000, travelBody.bodyName, turnSeconds + travelSeconds));
        }

        /// <summary>The point the flight travels around: the set centre, or else the travel body's.</summary>
        private Vector3d TravelCenter()
        {
            // A set centre (in-scene switches set it to the target craft) overrides the travel
            // body's centre.
            if (travelCenter == null) return travelBody.position;
            return travelCenter();
        }

        /// <summary>Cubic ease-out whose start is smoothed over the first ramp fraction (0 .. 0.5).</summary>
        private static double TurnEase(double x, double ramp)
        {
            // At and after the ramp point this is 1 - (1 - x)³. Before it, a cubic in u = x / r
            // starts at 0 with zero slope and ends with the ease-out's value f1 and slope 3(1 -
            // r)², so value and slope join smoothly. With r = 0.2, f1 = 0.488.
            x = Math.Max(0, Math.Min(1, x));
            double r = Math.Max(0.001, Math.Min(0.5, ramp));
            if (x >= r) return 1 - (1 - x) * (1 - x) * (1 - x);
            double f1 = 1 - (1 - r) * (1 - r) * (1 - r);
            double s1 = 3 * (1 - r) * (1 - r) * r;
            double u = x / r;
            return f1 * (3 * u * u - 2 * u * u * u) + s1 * (u * u * u - u * u);
        }

        private static double Smooth01(double x)
        {
            // This is smoothstep x²(3 - 2x), clamped to 0 and 1 outside the unit range.
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return x * x * (3 - 2 * x);
        }

        /// <summary>True when the segment a-b stays at least radius from the centre.</summary>
        private static bool SegmentClears(Vector3d a, Vector3d b, Vector3d centre, double radius)
        {
            Vector3d ab = b - a;
            double len2 = ab.sqrMagnitude;
            // f is where the centre projects onto the segment, clamped to the segment; a
            // zero-length segment tests point a alone.
            double f = len2 > 0 ? Math.Max(0, Math.Min(1, Vector3d.Dot(centre - a, ab) / len2)) : 0;
            return ((a + ab * f) - centre).magnitude >= radius;
        }

        private static Vector3d OutsideSphere(Vector3d p, Vector3d centre, double radius)
        {
            Vector3d d = p - centre;
            double len = d.magnitude;
            // A point already outside, or within 1 m of the centre, is returned unchanged;
            // otherwise it is pushed out along its direction onto the sphere.
            if (len >= radius || len <= 1) return p;
            return centre + d * (radius / len);
        }

        /// <summary>Keeps a point clear of the terrain around it, so the camera never flies into a
        /// mountain.</summary>
        private Vector3d TerrainClamp(Vector3d cam)
        {
            // Any exception from SoftGround leaves the point where it was.
            try
            {
                return SoftGround(departBody, cam, 4, 8);
            }
            catch { return cam; }
        }

        private static string SwitchDetails(Vessel v)
        {
            var lines = new System.Collections.Generic.List<string>();
            string situation;
            // If the situation string throws, the raw situation enum name is used.
            try { situation = Vessel.GetSituationString(v); } catch { situation = v.situation.ToString(); }
            lines.Add(situation);

            // An orbiting craft's band; a hyperbola has no apoapsis and gets its periapsis alone.
            try
            {
                if (v.orbit != null && (v.situation == Vessel.Situations.ORBITING
                    || v.situation == Vessel.Situations.SUB_ORBITAL || v.situation == Vessel.Situations.ESCAPING))
                {
                    string peri = "Pe " + ArrivalText.Dist(v.orbit.PeA);
                    // The orbit line is added only for orbiting, sub-orbital and escaping craft.
                    // An eccentricity of 1 or more shows the periapsis alone.
                    lines.Add(v.orbit.eccentricity < 1 ? "Ap " + ArrivalText.Dist(v.orbit.ApA) + "   ·   " + peri : peri);
                }
            }
            catch { }

            string next = CardFacts.NextEvent(v);
            if (next != null) lines.Add(next);

            int crew = 0;
            try
            {
                // A loaded craft counts its live crew, an unloaded one its stored crew list, and a
                // missing proto vessel counts zero. The line is written only when someone is
                // aboard.
                crew = v.loaded ? v.GetCrewCount()
                    : (v.protoVessel != null ? v.protoVessel.GetVesselCrew().Count : 0);
            }
            catch { }
            if (crew > 0) lines.Add(crew + (crew == 1 ? " Kerbal aboard" : " Kerbals aboard"));

            string met = ArrivalText.MissionTime(v.missionTime);
            if (met != null) lines.Add(met);

            // Each fact that is present takes its own line; the first line is always the
            // situation.
            return string.Join("\n", lines.ToArray());
        }
    }
}
