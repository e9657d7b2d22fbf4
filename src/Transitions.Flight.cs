/*
 * Runs the camera flight that stands in for a load, one phase at a time. Update advances the phase
 * machine through Step, and LateUpdate lays the current pose over the camera once every Update has
 * run. PrepareTarget turns the target vessel into closures for the subject, the pivot and the end
 * pose, which are re-read every frame so a moving vessel stays framed. PlanFlight then uses those
 * closures with the start pose to fix the middle pose, the rise decision, the timing and the
 * start-of-turn correction, so PrepareTarget has to come first. Each frame ApplyCurrent samples
 * DepartPoseAt, clamps the result to the terrain and hands it to the driver, while any failure
 * drops back to a normal reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        private void FallBackToReload(string why)
        {
            // The target is read into v before Fail() runs, and the stock switch below uses that
            // copy.
            Vessel v = inSceneTarget;
            Log.Warn("in-place switch failed (" + why + ") - switching with a scene reload");
            loadIssued = true;
            // a frozen camera comes back before the centre card fades in, or the fade opens on a frozen photograph
            try
            {
                if (drv is CameraRig && FlightCamera.fetch != null) FlightCamera.fetch.ActivateUpdate();
            }
            catch { }
            Fail();
            // A missing or dead target gets no switch at all, so only the failure handling above
            // takes effect.
            if (v == null || v.state == Vessel.State.DEAD) return;
            // stockSwitch is cleared in the finally block even if the call throws, so it is set
            // only for the length of ForceSetActiveVessel; bypass is left on only when the game
            // reports that the switch went live.
            stockSwitch = true;
            bypass = true;
            bool live = false;
            try { live = FlightGlobals.ForceSetActiveVessel(v); }
            catch (Exception e) { Log.Warn("switch: " + e.Message); }
            finally { stockSwitch = false; }
            if (!live) bypass = false;
        }

        // --- switch intercept ---------------------------------------------------------------

        private void BeginSwitch(Vessel v, FlightCamera fc, Vessel target)
        {
            // The target fields are filled before BeginFromFlight is called, and the flight
            // started there reads them.
            PrepareTarget(target);
            Log.Info("switching to " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
            BeginFromFlight(v, fc, GameScenes.FLIGHT, Kind.VesselSwitch);
        }

        // every target quantity the flight and the hand-off need, derived from the vessel
        private void PrepareTarget(Vessel target)
        {
            targetId = target.id;
            switchVessel = target;
            switchVesselSize = Shots.VesselSize(target);
            titleText = target.vesselName;
            detailText = SwitchDetails(target);
            framedBody = null;       // switches always take the lower third, whatever the body case framed
            lowerThird = true;
            // Maps planetScreenX from 0..1 onto -1..1; for example 0.25 gives -0.5. Only the
            // orbital branch reads it, through Reaim.
            double sx = 2.0 * S.planetScreenX - 1.0;   // same third, arriving
            CelestialBody tb = target.mainBody;
            Vector3d wp = target.GetWorldPos3D();
            travelBody = tb;
            // Three end shots: a vessel on or near the ground gets an aerial shot kept in the
            // body's frame; an in-scene switch ends on directEnd around the moving vessel;
            // anything else gets a solved shot of the vessel against its body. Every departTarget
            // returns an offset from the anchor it is given, so the world position is anchor +
            // Off.
            if (Shots.SurfaceLike(target))
            {
                Vector3d off;
                Quaternion rot;
                Vector3 ray;
                double tan;
                // The closure reads the position again on each call, so the subject follows the
                // vessel as it moves during the flight.
                travelSubject = () => target.GetWorldPos3D();
                Shots.Aerial(S, wp, tb, target.altitude, out off, out rot, out ray, out tan);
                Carry(tb, true, off, rot, ray, tan);
                // track the vessel, keeping the shot exactly as it will sit
                departTarget = (Vector3d anchor) => {
                    // Only the vessel position is fresh; off, rot, ray and tan are the values
                    // captured when the target was prepared.
                    CamPose place = Shots.ReaimOnVessel(off, rot, ray, tan);
                    return new CamPose(target.GetWorldPos3D() + place.Off - anchor, place.Rot, place.TanV);
                };
            }
            else if (inSceneSwitch)
            {
                // direct hand-off: no carried shot, the flight ends on the direct end pose around the moving target
                carryValid = false;
                travelSubject = () => target.GetWorldPos3D();
                // travelCenter is set only in this branch. Everywhere else TravelCenter() falls
                // back to the body centre as the pivot.
                travelCenter = () => target.GetWorldPos3D();
                departTarget = (Vector3d anchor) => {
                    return new CamPose(target.GetWorldPos3D() + directEnd.Off - anchor, directEnd.Rot, directEnd.TanV);
                };
            }
            else
            {
                // In the orbital case the flight aims at the body centre, not at the vessel.
                travelSubject = () => tb.position;
                Shot shot = ShotSolver.Solve(S, wp, tb, Shots.SunDir(tb), Shots.VesselSize(target), CameraRig.Aspect);
                // A forward ray puts the subject on the view axis.
                Carry(tb, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);
                departTarget = (Vector3d anchor) => {
                    Vector3d wpNow = target.GetWorldPos3D();
                    // The solved shot is re-aimed at the vessel's current position each call, so
                    // the end shot keeps up with the orbit while the camera flies.
                    CamPose fit = Shots.Reaim(shot, wpNow, tb, sx, shot.TanV);
                    return new CamPose(wpNow + fit.Off - anchor, fit.Rot, fit.TanV);
                };
            }
        }

        private static Quaternion BodyRotation(CelestialBody b)
        {
            // Uses bodyTransform when it exists and falls back to the body's own transform
            // otherwise.
            Transform m = b.bodyTransform != null ? b.bodyTransform : b.transform;
            return m.rotation;
        }

        // the body-frame record of a shot: the pose as it stands this instant, with the body's rotation taken out.
        private void Carry(CelestialBody b, bool aerial, Vector3d off, Quaternion rot, Vector3 ray, double tanV)
        {
            // Multiplying by the inverse rotation stores the offset and rotation in the body's own
            // frame. Rotating them back by the body's rotation at a later moment rebuilds the same
            // shot on the turned body.
            Quaternion inv = Quaternion.Inverse(BodyRotation(b));
            carryBody = b;
            carryAerial = aerial;
            carryOff = (Vector3d)(inv * (Vector3)off);
            carryRot = inv * rot;
            // The ray and tanV are stored as given and are not rotated.
            carryRay = ray;
            carryTanV = tanV;
            carryValid = true;
        }

        // the flight's middle pose, its timing, and the start-of-turn correction
        private void PlanFlight(double size, Vector3d anchor)
        {
            // tan of half the configured field of view, converted from degrees; for example 60°
            // gives tan 30° ≈ 0.577. It becomes the middle pose's tanV.
            double tanH = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180.0);
            Vector3d subject = travelSubject();
            Vector3d center = departBody.position;
            // A star is kept 3 radii away. Any other body gets its radius plus 5% of it, with at
            // least 10 km added: a 600 km body gives 630 km, and a 100 km body gives 110 km.
            safeRadius = departBody.isStar ? 3.0 * departBody.Radius : departBody.Radius + Math.Max(0.05 * departBody.Radius, 10000);

            // Clamped to 1 so the division for dirA can never be by zero.
            double dStart = Math.Max(1.0, (anchor - center).magnitude);
            Vector3d dirA = (anchor - center) / dStart;
            bool sameBody = travelBody == departBody;

            // plain pull-back: straight away from the subject, lifted a little along the start shot's up
            Vector3d toSubject = (subject - anchor).normalized;
            Vector3d upHint = (Vector3d)(departStart.Rot * Vector3.up);
            // Removes the part of the start shot's up that lies along the view line, and falls
            // back to any perpendicular when the two are parallel.
            upHint -= toSubject * Vector3d.Dot(upHint, toSubject);
            if (upHint.sqrMagnitude < 1e-6)
                upHint = ShotSolver.Perp(toSubject);
            upHint = upHint.normalized;
            // Pulls back at least 30 m, or 7 vessel sizes: a size of 10 backs off 70 m and lifts
            // 15.4 m.
            double backDist = Math.Max(30.0, 7.0 * size);
            Vector3d pullAway = -toSubject * backDist + upHint * (0.22 * backDist);

            // nearField means the start lies inside the safe sphere. inPlane is false only when
            // the subject is on the departure body within 1.01 radii of its centre, as with the
            // body centre itself. The rise happens when the straight path would cut the safe
            // sphere, or when an in-scene switch starts close in, unless noRise is set.
            bool nearField = dStart < safeRadius;
            double subjectDist = (subject - center).magnitude;
            bool inPlane = !sameBody || subjectDist > departBody.Radius * 1.01;
            bool pathHides = inPlane && !SegmentClears(anchor + pullAway, subject, center, safeRadius);
            bool doRise = !noRise && (pathHides || (nearField && inSceneSwitch));
            riseRequired = doRise;

            if (doRise)
            {
                // The peak is at least 1.3 safe radii out and never closer than the start.
                double peakDist = Math.Max(dStart, 1.3 * safeRadius);
                bool perSwitch = inSceneSwitch && switchVessel != null && travelCenter != null;
                // When staying at the same body without a per-vessel switch, the peak is held to
                // the end pose's distance, but not below safeRadius or the start distance. For
                // example, with a 630 km safe radius and an end pose 700 km from centre, the peak
                // drops from 819 km to 700 km.
                if (sameBody && !perSwitch)
                {
                    double reach = (anchor + departTarget(anchor).Off - center).magnitude;
                    peakDist = Math.Max(dStart, Math.Min(peakDist, Math.Max(safeRadius, reach)));
                }
                Vector3d peakDir = dirA;
                if (inPlane)
                {
                    // swing the peak toward the destination, short of the point where the path clears the limb
                    Vector3d toBody = (subject - center).normalized;
                    // The angle at the centre between the start direction and the destination.
                    double swept = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(dirA, toBody))));
                    // Each acos is the angle at which a tangent from that distance touches the
                    // safe sphere, so their sum is where the line from peak to destination just
                    // grazes it, less a 5° margin. A peak at 1.3 safe radii gives about 39.7°; a
                    // far destination adds nearly 90°.
                    double crossing = Math.Acos(Math.Min(1.0, safeRadius / peakDist)) + Math.Acos(Math.Min(1.0, safeRadius / Math.Max(1.0, subjectDist))) - (5.0 * Math.PI / 180.0);
                    if (swept > crossing)
                    {
                        // When the two directions are parallel the cross product vanishes, so the
                        // start up is tried next and then any perpendicular.
                        Vector3d axis = Vector3d.Cross(dirA, toBody);
                        if (axis.sqrMagnitude < 1e-10)
                            axis = Vector3d.Cross(dirA, upHint);
                        if (axis.sqrMagnitude < 1e-10)
                            axis = ShotSolver.Perp(dirA);
                        peakDir = ShotSolver.Rotate(dirA, axis.normalized, swept - crossing).normalized;
                    }
                }
                // pullAway now reaches from the anchor to the peak point, and up becomes the
                // outward radial there.
                pullAway = center + peakDir * peakDist - anchor;
                upHint = peakDir;
            }

            Quaternion aim = ShotSolver.AimAnyRay(subject - (anchor + pullAway), new Vector3d(0, 0, 1), upHint);
            departMid = new CamPose(pullAway, aim, tanH);

            // This is the same test as perSwitch above: the camera flies straight to the moving
            // vessel and hands off partway through.
            directFlight = inSceneSwitch && switchVessel != null && travelCenter != null;
            if (directFlight)
                PlanDirect(anchor + (doRise ? pullAway : departStart.Off));

            CamPose end = departTarget(anchor);
            Vector3d pivot = TravelCenter();
            double midDist = Math.Max(1.0, (anchor + pullAway - pivot).magnitude);
            double endDist = Math.Max(1.0, (anchor + end.Off - pivot).magnitude);
            // The zoom is the log of the ratio of the middle and end distances: 1000 km down to 10
            // km gives ln 100 ≈ 4.6, which adds about 1.6 s at 0.35 s per unit before the
            // departMaxSeconds cap.
            double zoom = Math.Abs(Math.Log(midDist / endDist));

            turnSeconds = S.departTurnSeconds;
            if (noRise)
                turnSeconds = Math.Min(turnSeconds, 1.0);
            if (doRise)
                turnSeconds += Math.Min(2.0, 0.2 * Math.Log(Math.Max(1.0, pullAway.magnitude / Math.Max(1.0, departStart.Off.magnitude))));
            travelSeconds = Math.Min(S.departMaxSeconds, S.departSeconds + 0.35 * zoom);
            RetimeFlight(anchor);

            // the rotation that makes the flight's first pose equal the start shot, eased out over the turn
            turnW = 1.0;
            Vector3d startCam;
            Quaternion startRot;
            double startTan, startWeight;
            DepartPoseAt(0.0, anchor, out startCam, out startRot, out startTan, out startWeight);
            turnFix = Quaternion.Inverse(startRot) * departStart.Rot;
            if (directFlight)
                FindDirectSwitch(anchor);
            // Reset to 0 so the first applied frames carry the full correction, which ApplyCurrent
            // then eases out.
            turnW = 0.0;

            Log.Info(string.Format(CultureInfo.InvariantCulture, "flight: {0}{1:F0} km to {2:F0} km from {3}'s centre, {4:F1} s",
                doRise ? (pathHides ? "rise first (destination behind the planet), " : "rise first, ") : "",
                midDist / 1000.0, endDist / 1000.0, travelBody.bodyName, turnSeconds + travelSeconds));
        }

        private Vector3d TravelCenter()
        {
            // With no per-vessel centre, the travel body's position is the pivot.
            if (travelCenter == null) return travelBody.position;
            return travelCenter();
        }

        // ease-out cubic with a smooth start over the first ramp fraction
        private static double TurnEase(double x, double ramp)
        {
            x = Math.Max(0.0, Math.Min(1.0, x));
            // The ramp is held to 0.001..0.5 of the curve.
            double r = Math.Max(0.001, Math.Min(0.5, ramp));
            if (x >= r) return 1.0 - (1.0 - x) * (1.0 - x) * (1.0 - x);
            // Below the ramp a cubic in s = x/r rises from 0 with zero slope and meets the
            // ease-out curve at r with the same value and slope, 3(1-r)². With r = 0.15 the join
            // value is 1 - 0.85³ ≈ 0.386.
            double atRamp = 1.0 - (1.0 - r) * (1.0 - r) * (1.0 - r);
            double slope = 3.0 * (1.0 - r) * (1.0 - r) * r;
            double s = x / r;
            return atRamp * (3.0 * s * s - 2.0 * s * s * s) + slope * (s * s * s - s * s);
        }

        private static double Smooth01(double x)
        {
            // Smoothstep clamped to 0..1, with zero slope at both ends.
            if (x <= 0.0) return 0.0;
            if (x >= 1.0) return 1.0;
            return x * x * (3.0 - 2.0 * x);
        }

        private static bool SegmentClears(Vector3d a, Vector3d b, Vector3d centre, double radius)
        {
            Vector3d seg = b - a;
            double len2 = seg.sqrMagnitude;
            // f is the parameter of the point on segment a–b closest to the centre, clamped to the
            // segment; a zero-length segment uses a itself.
            double f = len2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, Vector3d.Dot(centre - a, seg) / len2)) : 0.0;
            return (a + seg * f - centre).magnitude >= radius;
        }

        private static Vector3d OutsideSphere(Vector3d p, Vector3d centre, double radius)
        {
            Vector3d rel = p - centre;
            double r = rel.magnitude;
            // Points already outside are returned as they are, and so are points within 1 unit of
            // the centre, which have no direction to push along. Written as !(r < radius) so that
            // a NaN distance also returns p unchanged.
            if (!(r < radius) || !(r > 1.0)) return p;
            // Pushes an inside point straight out to the sphere's surface along its radial.
            return centre + rel * (radius / r);
        }

        private Vector3d TerrainClamp(Vector3d cam)
        {
            // Any exception leaves the camera where it was.
            try { return SoftGround(departBody, cam, 4.0, 8.0); }
            catch { return cam; }
        }

        private static string SwitchDetails(Vessel v)
        {
            List<string> lines = new List<string>();
            string situation;
            try { situation = Vessel.GetSituationString(v); }
            catch { situation = v.situation.ToString(); }
            lines.Add(situation);
            try
            {
                if (v.orbit != null && (v.situation == Vessel.Situations.ORBITING || v.situation == Vessel.Situations.SUB_ORBITAL || v.situation == Vessel.Situations.ESCAPING))
                {
                    string pe = "Pe " + ArrivalText.Dist(v.orbit.PeA);
                    // A closed orbit shows both Ap and Pe; with eccentricity of 1 or more only Pe
                    // is shown.
                    lines.Add(v.orbit.eccentricity < 1.0 ? "Ap " + ArrivalText.Dist(v.orbit.ApA) + "   ·   " + pe : pe);
                }
            }
            catch { }
            string next = CardFacts.NextEvent(v);
            if (next != null) lines.Add(next);
            int crew = 0;
            try
            {
                // A loaded vessel counts its live crew; an unloaded one counts the crew of its
                // proto vessel, and with neither the count is 0.
                crew = v.loaded ? v.GetCrewCount() : v.protoVessel != null ? v.protoVessel.GetVesselCrew().Count : 0;
            }
            catch { }
            if (crew > 0) lines.Add(crew.ToString() + (crew == 1 ? " Kerbal aboard" : " Kerbals aboard"));
            string time = ArrivalText.MissionTime(v.missionTime);
            if (time != null) lines.Add(time);
            return string.Join("\n", lines.ToArray());
        }

        private static string SafeDate()
        {
            // Returns an empty string if the date cannot be printed.
            try { return KSPUtil.PrintDate(Planetarium.GetUniversalTime(), false, false); }
            catch { return ""; }
        }

        private void HideOrbits()
        {
            // sceneOrbits doubles as the hidden flag, so a second call does not hide the lines
            // again.
            if (sceneOrbits != null) return;
            sceneOrbits = OrbitLines.Hide();
        }

        private void RestoreOrbits()
        {
            if (sceneOrbits == null) return;
            sceneOrbits.Restore();
            // Cleared after restoring so a later HideOrbits can hide again.
            sceneOrbits = null;
        }

        private void Update()
        {
            // These run every frame, idle or not, before the phase check.
            WatchStockMask();
            ScenePreload.Poll(phase == Phase.Idle);
            HideModHuds();
            HideCanvases();
            if (phase == Phase.Idle)
            {
                // While idle at the space centre the KSC position is recorded once, while kscLat
                // is still NaN.
                if (double.IsNaN(kscLat) && HighLogic.LoadedScene == GameScenes.SPACECENTER) RememberKsc();
                return;
            }
            if (measuring)
            {
                // Frames longer than 0.1 s count as stalls, the longest one is kept, and the run
                // of smooth frames starts over.
                float dt = Time.unscaledDeltaTime;
                if (dt > 0.1f)
                {
                    stallFrames++;
                    if (dt > maxStall) maxStall = dt;
                    smoothFrames = 0;
                }
                else
                {
                    smoothFrames++;
                }
            }
            try
            {
                Step();
                WatchCard();
            }
            catch (Exception e)
            {
                Log.Warn("transition failed, loading normally: " + e);
                // Any exception from the phase step ends the transition and falls back to a normal
                // load.
                Fail();
            }
            try
            {
                // Kept in its own try so an orbit-line error cannot abort the frame or fail the
                // transition.
                if (sceneOrbits != null) sceneOrbits.Keep();
            }
            catch { }
        }

        internal static bool HoldingAudio
        {
            // Reads false when no instance exists.
            get { return instance != null && instance.audioHeld; }
        }

        private void HoldAudio()
        {
            // Mutes only while a transition runs and the setting is on. Once muting has begun, the
            // method keeps running after Idle and fades the sound back in.
            bool mute = phase != Phase.Idle && S != null && S.muteAudio;
            if (!mute && !audioHeld) return;
            audioHeld = true;
            // Frame time is capped at 0.1 s so a hitch cannot jump the fade. Fading in takes 1 s:
            // at 60 fps the gain rises about 0.0167 each frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            audioGain = Mathf.MoveTowards(audioGain, mute ? 0f : 1f, dt / (mute ? AudioFadeOutSeconds : AudioFadeInSeconds));
            float volume = GameSettings.MASTER_VOLUME * audioGain;
            // The listener volume is written only when it changes, and always relative to the
            // game's master volume.
            if (AudioListener.volume != volume) AudioListener.volume = volume;
            // audioHeld clears only once the gain has fully returned, ending the fade-in.
            if (!mute && audioGain >= 1f) audioHeld = false;
        }

        private void LateUpdate()
        {
            // Runs after every Update, so the pose set here is the one the frame renders. The
            // overlay is left out because Step already drew the card.
            HoldAudio();
            if (phase == Phase.ArriveKsc)
            {
                try { KscApply(false); }
                catch { }
                return;
            }
            if (phase != Phase.Depart && phase != Phase.Capture && phase != Phase.Arrive) return;
            try { ApplyCurrent(false); }
            catch { }
        }

        private double Tick()
        {
            // Each frame advances the flight by at most 1/30 s, scaled by Speed, so a long frame
            // does not skip part of the path.
            return Math.Min(Time.unscaledDeltaTime, 1.0 / 30.0) * Speed();
        }

        private double Speed()
        {
            if (S == null) return 1.0;
            // The time scale is floored at 0.25, so playback is at most 4 times faster; a scale of
            // 2 plays at half speed and the flight takes twice as long.
            return 1.0 / Math.Max(0.25, S.transitionTimeScale);
        }

        private static void KeepLocked()
        {
            try
            {
                // Sets the full control lock only when it is absent, so calling it every frame is
                // harmless; errors are ignored.
                if (InputLockManager.GetControlLock(LockId) == ControlTypes.None)
                    InputLockManager.SetControlLock(ControlTypes.ALL, LockId);
            }
            catch { }
        }

        private void Step()
        {
            switch (phase)
            {
                case Phase.Depart:
                    t += Tick();
                    KeepLocked();
                    WatchMusic();
                    HoldVessels();
                    // The probe starts when the flight will be within 0.05 s of the switch point.
                    if (S.frameProbe && directFlight && departApplied && !probeStarted && FlightU(t + 0.05) >= directSwitchU)
                        StartSwitchProbe();
                    // The target preload is tried once, when the switch point is within the lead
                    // time (multiplied by Speed to match t's units) and has not yet been reached.
                    if (inSceneSwitch && directFlight && departApplied && !preloadTried
                        && FlightU(t + preloadLeadSeconds * Speed()) >= directSwitchU && FlightU(t) < directSwitchU)
                        PreloadTarget();
                    if (inSceneSwitch)
                    {
                        // An in-scene switch hands off when the departure subject is gone, the
                        // time has run out, or a direct flight has reached its switch point.
                        if (!departAlive() || t >= turnSeconds + travelSeconds || (directFlight && departApplied && FlightU(t) >= directSwitchU))
                        {
                            SwitchInPlace();
                            return;
                        }
                    }
                    if (!departAlive())
                    {
                        Freeze(false);
                        return;
                    }
                    ApplyCurrent(true);
                    // The flight ends after its planned time once the turn has settled, or at the
                    // latest 1 s later; capture then finishes at the end of the frame.
                    if (t >= turnSeconds + travelSeconds && (turn.Settled || t >= turnSeconds + travelSeconds + TurnSettleMax))
                    {
                        if (kind == Kind.SaveLoad) CaptureMenuView();
                        phase = Phase.Capture;
                        overlay.BeginSceneCapture();
                        StartCoroutine(CaptureAtEndOfFrame());
                    }
                    break;
                case Phase.Capture:
                    HoldVessels();
                    ApplyCurrent(true);
                    break;
                // The stock load is issued from here, once: t restarts for the Loading phase and
                // stall measuring begins at the same moment.
                case Phase.PendingLoad:
                    KscTerrainOn(true);
                    Unpause();
                    phase = Phase.Loading;
                    t = 0.0;
                    loadIssued = true;
                    loadAt = Time.realtimeSinceStartup;
                    measuring = true;
                    stockEndPending = false;
                    bypass = true;
                    HighLogic.LoadScene(targetScene);
                    break;
                case Phase.Loading:
                    t += Time.unscaledDeltaTime;
                    LoadingFrame();
                    break;
                case Phase.Arrive:
                    ArriveStep();
                    break;
                case Phase.ArriveKsc:
                    KscStep();
                    break;
                case Phase.Reveal:
                    t += Tick();
                    RevealFrame();
                    break;
            }
        }

        private void ApplyCurrent(bool withOverlay)
        {
            if (phase == Phase.Arrive)
            {
                ArriveApply(withOverlay);
                return;
            }
            // A static departure only keeps the door look and draws the card with a neutral pose.
            if (staticDepart)
            {
                if (doorLook) ApplyDoorLook();
                if (withOverlay) overlay.Apply(DepartCard(Vector3d.zero, Quaternion.identity, 1.0));
                return;
            }
            Vector3d anchor = departAnchor();
            Vector3d cam;
            Quaternion rot;
            double tanV, weight;
            if (pullBack)
            {
                double u = Math.Min(1.0, t / Math.Max(0.1, turnSeconds + travelSeconds));
                // Distance grows as pullFrom × (e^(ln(pullTo/pullFrom)·u²) − 1): 0 at u = 0 and
                // pullTo − pullFrom at u = 1. For example, from 10 to 1000 at u = 0.5 it gives
                // about 21.6.
                double back = pullFrom * (Math.Exp(Math.Log(pullTo / pullFrom) * u * u) - 1.0);
                Vector3d dir = (Vector3d)(departStart.Rot * Vector3.back);
                if (departBody != null && departBody.Radius > 0.0)
                {
                    // never back down into the body: flatten a downward pull-back, or go straight up
                    Vector3d rel = anchor + departStart.Off - departBody.position;
                    double r = rel.magnitude;
                    // The correction applies only when the camera is above 1.001 radii.
                    if (r > departBody.Radius * 1.001)
                    {
                        Vector3d up = rel / r;
                        Vector3d down = -up;
                        double into = Vector3d.Dot(dir, down);
                        if (into > 0.0)
                        {
                            Vector3d flat = dir - down * into;
                            // If little of the backward direction is left after removing the
                            // downward part (squared length under 0.15), the camera goes straight
                            // up instead.
                            dir = flat.sqrMagnitude < 0.15f ? up : flat.normalized;
                        }
                    }
                }
                cam = anchor + departStart.Off + dir * back;
                rot = departStart.Rot;
                tanV = departStart.TanV;
                weight = 0.0;
                departApplied = true;
            }
            else
            {
                // The turn weight follows the configured turn time, with a 0.15 s smooth start
                // expressed as a fraction of it: a 1.5 s turn gives a ramp of 0.1.
                turnW = TurnEase(Math.Min(1.0, t / Math.Max(0.05, S.departTurnSeconds)), 0.15 / Math.Max(0.15, S.departTurnSeconds));
                double u = FlightU(t);
                // A direct flight never samples past its switch point.
                if (directFlight) u = Math.Min(u, directSwitchU);
                lastU = u;
                departApplied = true;
                DepartPoseAt(u, anchor, out cam, out rot, out tanV, out weight);
            }
            cam = TerrainClamp(cam);
            rot = Turn(rot);
            drv.Apply(cam, rot, tanV, weight);
            // Terrain switching follows the camera only when the rig is the driver, using the home
            // body at the space centre or the current main body in flight.
            if (drv is CameraRig)
            {
                if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
                    KscTerrainSwitch(FlightGlobals.GetHomeBody(), cam);
                else if (HighLogic.LoadedSceneIsFlight && FlightGlobals.currentMainBody != null)
                    KscTerrainSwitch(FlightGlobals.currentMainBody, cam);
            }
            lastCam = cam;
            lastRot = rot;
            lastTanV = tanV;
            SetDepartScaledFix(cam);
            if (withOverlay) overlay.Apply(DepartCard(cam, rot, tanV));
        }

        // remember the body nearest the camera (in radii) and where the camera sits relative to it
        private void SetDepartScaledFix(Vector3d cam)
        {
            scaledFixOn = false;
            try
            {
                CelestialBody nearest = null;
                double best = double.MaxValue;
                List<CelestialBody> bodies = FlightGlobals.Bodies;
                // Nearness is measured in body radii, not metres: a camera 1200 km from a 600 km
                // body (2 radii) counts as farther than one 100 km from a 60 km moon (about 1.67).
                for (int i = 0; i < bodies.Count; i++)
                {
                    CelestialBody b = bodies[i];
                    if (b == null || b.scaledBody == null || b.Radius <= 0.0) continue;
                    double radii = (cam - b.position).magnitude / b.Radius;
                    if (radii < best)
                    {
                        best = radii;
                        nearest = b;
                    }
                }
                if (nearest == null) return;
                scaledFixBody = nearest;
                scaledFixRel = cam - nearest.position;
                scaledFixOn = true;
                // The pre-cull hook is added only once, and later calls just update the body and
                // offset.
                if (!scaledFixHooked)
                {
                    Camera.onPreCull += ScaledFixPreCull;
                    scaledFixHooked = true;
                }
            }
            catch
            {
                scaledFixOn = false;
            }
        }

        private void DepartPoseAt(double u, Vector3d anchor, out Vector3d cam, out Quaternion rot, out double tanV, out double weight)
        {
            PathPoseAt(u, anchor, out cam, out rot, out tanV, out weight);
            if (directFlight)
            {
                // keep a direct flight outside a sphere between the target body's surface and the subject
                Vector3d centre = travelBody.position;
                double radius = travelBody.Radius;
                double subjectDist = (travelSubject() - centre).magnitude;
                double halfway = radius + 0.5 * Math.Max(0.0, subjectDist - radius);
                double startDist = (anchor + departStart.Off - centre).magnitude;
                cam = OutsideSphere(cam, centre, Math.Min(halfway, Math.Max(radius * 1.001, startDist)));
            }
            // Applies the rest of the start correction, which shrinks to nothing as turnW reaches
            // 1.
            if (turnW < 1.0)
                rot = rot * Quaternion.Slerp(turnFix, Quaternion.identity, (float)turnW);
        }

        private void PathPoseAt(double u, Vector3d anchor, out Vector3d cam, out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d center = departBody.position;
            if (!riseRequired)
            {
                CamPose end = departTarget(anchor);
                Vector3d endCam = anchor + end.Off;
                Vector3d pivot = TravelCenter();
                Vector3d fromRel = anchor + departStart.Off - pivot;
                Vector3d toRel = endCam - pivot;
                double fromDist = Math.Max(1.0, fromRel.magnitude);
                double toDist = Math.Max(1.0, toRel.magnitude);
                // Distance is interpolated geometrically: from 100 km to 1 km it is 10 km at u =
                // 0.5.
                double dist = Math.Exp(Math.Log(fromDist) + (Math.Log(toDist) - Math.Log(fromDist)) * u);
                double dirW = directFlight ? DirectDirWeight(dist, fromDist, toDist) : u;
                Vector3 dir = Vector3.Slerp((Vector3)(fromRel / fromDist), (Vector3)(toRel / toDist), (float)dirW).normalized;
                cam = pivot + (Vector3d)dir * dist;
                Vector3d subject = travelSubject();
                Vector3 endRay = (Quaternion.Inverse(end.Rot) * (Vector3)(subject - endCam).normalized).normalized;
                // The subject slides from screen centre at the start to where the end shot places
                // it.
                Vector3 ray = Vector3.Lerp(Vector3.forward, endRay, (float)u).normalized;
                Vector3 up = Vector3.Slerp(departStart.Rot * Vector3.up, end.Rot * Vector3.up, (float)u);
                rot = ShotSolver.AimAnyRay(subject - cam, (Vector3d)ray, (Vector3d)up);
                rot = SpreadEnd(rot, end.Rot, ShotSolver.AimAnyRay(subject - endCam, (Vector3d)endRay, (Vector3d)(end.Rot * Vector3.up)), u);
                // The view size is interpolated geometrically as well, and the weight rises from
                // 0.3 to 1.
                tanV = Math.Exp(Math.Log(departStart.TanV) + (Math.Log(end.TanV) - Math.Log(departStart.TanV)) * u);
                weight = 0.3 + 0.7 * u;
                // The clearance never exceeds the start distance, or the end distance on the same
                // body, so neither endpoint of the path is pushed outward.
                double clear = Math.Min(safeRadius, (anchor + departStart.Off - center).magnitude);
                if (departBody == travelBody)
                    clear = Math.Min(clear, (endCam - center).magnitude);
                if (!noRise)
                    cam = OutsideSphere(cam, center, clear);
                if (noRise && facadeBoxValid)
                    cam = OutsideBox(cam, facadeBoxCentre, facadeBoxExtents, facadeBoxRot, 8.0);
            }
            else
            {
                // rise leg up to the peak, zoom leg from it, cross-faded around the middle
                double mid = flightUMid;
                // The cross-fade spans 30% of the shorter side of the middle: with mid 0.4 it runs
                // from 0.28 to 0.52.
                double blend = 0.3 * Math.Min(mid, 1.0 - mid);
                // With a vanishing window the two legs switch over at mid with no blend.
                if (blend < 0.0001)
                {
                    if (u < mid)
                    {
                        RiseLeg(mid > 0.0 ? Math.Min(1.0, u / mid) : 1.0, anchor, out cam, out rot, out tanV, out weight);
                        return;
                    }
                    ZoomLeg(Math.Min(1.0, Math.Max(0.0, (u - mid) / Math.Max(0.0001, 1.0 - mid))), anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                double from = mid - blend;
                double to = mid + blend;
                // The rise leg completes at the end of the window, and the zoom leg starts at its
                // beginning, so both are valid throughout the blend.
                double riseS = Math.Min(1.0, u / to);
                double zoomS = Math.Min(1.0, Math.Max(0.0, (u - from) / (1.0 - from)));
                if (u <= from)
                {
                    RiseLeg(riseS, anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                if (u >= to)
                {
                    ZoomLeg(zoomS, anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                Vector3d riseCam;
                Quaternion riseRot;
                double riseTan, riseWeight;
                RiseLeg(riseS, anchor, out riseCam, out riseRot, out riseTan, out riseWeight);
                Vector3d zoomCam;
                Quaternion zoomRot;
                double zoomTan, zoomWeight;
                ZoomLeg(zoomS, anchor, out zoomCam, out zoomRot, out zoomTan, out zoomWeight);
                double w = Smooth01((u - from) / (to - from));
                cam = riseCam + (zoomCam - riseCam) * w;
                rot = Quaternion.Slerp(riseRot, zoomRot, (float)w);
                tanV = Math.Exp(Math.Log(riseTan) + (Math.Log(zoomTan) - Math.Log(riseTan)) * w);
                weight = riseWeight + (zoomWeight - riseWeight) * w;
                // After blending, the point is kept no closer to the body than both the start and
                // the middle poses, up to safeRadius.
                double clear = Math.Min(safeRadius, Math.Min((anchor + departStart.Off - center).magnitude, (anchor + departMid.Off - center).magnitude));
                cam = OutsideSphere(cam, center, clear);
            }
        }

        private void RiseLeg(double s, Vector3d anchor, out Vector3d cam, out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d center = departBody.position;
            CamPose pose = CamPose.Blend(departStart, departMid, s);
            tanV = pose.TanV;
            weight = 0.3 * s;
            Vector3d startRel = anchor + departStart.Off - center;
            Vector3d midRel = anchor + departMid.Off - center;
            double startDist = Math.Max(1.0, startRel.magnitude);
            double midDist = Math.Max(1.0, midRel.magnitude);
            double radius = departBody.Radius;
            double startAlt = Math.Max(1.0, startDist - radius);
            double midAlt = Math.Max(1.0, midDist - radius);
            // Altitude above the surface is interpolated on a log scale and finishes at s = 0.7.
            double climb = Smooth01(s / 0.7);
            double alt = Math.Exp(Math.Log(startAlt) + (Math.Log(midAlt) - Math.Log(startAlt)) * climb);
            // hold the sideways swing back until the climb is above the highest terrain
            double terrainTop = Math.Max(5000.0, HighestTerrain(departBody) + 2000.0);
            double swingStart = 0.2;
            if (midAlt > terrainTop && startAlt < terrainTop)
            {
                // f is the share of the log climb needed to reach terrainTop. The next line
                // inverts smoothstep to get the climb fraction at which that happens, and × 0.7
                // turns it into s. For example, 100 m up to 1000 km with a 10 km top gives f =
                // 0.5, x = 0.5 and a swing start of 0.35.
                double f = (Math.Log(terrainTop) - Math.Log(startAlt)) / Math.Max(1e-6, Math.Log(midAlt) - Math.Log(startAlt));
                double x = 0.5 - Math.Sin(Math.Asin(Math.Max(-1.0, Math.Min(1.0, 1.0 - 2.0 * f))) / 3.0);
                swingStart = Math.Min(0.9, 0.7 * x);
            }
            else if (startAlt >= terrainTop)
            {
                // A start already above the terrain top swings from the outset.
                swingStart = 0.0;
            }
            double swing = Smooth01((s - swingStart) / Math.Max(0.001, 1.0 - swingStart));
            Vector3 dir = Vector3.Slerp((Vector3)(startRel / startDist), (Vector3)(midRel / midDist), (float)swing).normalized;
            cam = center + (Vector3d)dir * (radius + alt);
            // Over the first 2% the camera blends in from the exact start position, so the first
            // frame does not jump.
            if (s < 0.02)
                cam = Vector3d.Lerp(anchor + departStart.Off, cam, s / 0.02);
            Vector3 up = Vector3.Slerp(departStart.Rot * Vector3.up, departMid.Rot * Vector3.up, (float)s);
            Vector3d look = travelSubject() - cam;
            // The look is lifted only when the subject is off the surface.
            if ((travelSubject() - center).magnitude > departBody.Radius * 1.01)
                look = AboveHorizonOf(look, cam - center, departBody.Radius);
            rot = ShotSolver.AimAnyRay(look, new Vector3d(0, 0, 1), (Vector3d)up);
            // The clearance is bounded by the start and middle distances so that neither endpoint
            // of the leg is moved.
            double clear = Math.Min(safeRadius, Math.Min((anchor + departStart.Off - center).magnitude, (anchor + departMid.Off - center).magnitude));
            cam = OutsideSphere(cam, center, clear);
        }

        private static double HighestTerrain(CelestialBody b)
        {
            try
            {
                if (b == null || b.pqsController == null) return 0.0;
                double top = b.pqsController.radiusMax - b.Radius;
                // Uses the terrain's top above the radius when it lies between 0 and 20% of the
                // radius, and otherwise 1% of the radius (6 km for a 600 km body).
                return top > 0.0 && top < 0.2 * b.Radius ? top : 0.01 * b.Radius;
            }
            catch
            {
                return b != null ? 0.01 * b.Radius : 0.0;
            }
        }

        // a look direction that would hit the body before reaching its length is lifted to just above the horizon
        private static Vector3d AboveHorizonOf(Vector3d dir, Vector3d rel, double R)
        {
            double r = rel.magnitude;
            double len = dir.magnitude;
            // A point at or below the surface, or a zero-length look, is returned unchanged.
            if (r <= R * 1.0001 || len < 1e-6) return dir;
            Vector3d down = -rel / r;
            Vector3d d = dir / len;
            // The angle from straight down to the horizon tangent plus 2°: at twice the radius
            // this is 30° + 2° = 32°.
            double horizon = Math.Asin(Math.Min(1.0, R / r)) + 2.0 * Math.PI / 180.0;
            if (Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(d, down)))) >= horizon) return dir;
            // Ray–sphere intersection from the camera: hit is the distance to the nearer crossing
            // of the surface.
            double b = Vector3d.Dot(-rel, d);
            double c = rel.sqrMagnitude - R * R;
            double disc = b * b - c;
            if (disc < 0.0) return dir;
            double hit = b - Math.Sqrt(disc);
            // If there is no crossing ahead, or the look ends before it, the direction is returned
            // unchanged.
            if (hit <= 0.0 || hit >= len) return dir;
            Vector3d side = d - down * Vector3d.Dot(d, down);
            if (side.sqrMagnitude < 1e-12) side = ShotSolver.Perp(down);
            side = side.normalized;
            // Rebuilds the look at the horizon angle in the plane of down and the original
            // direction, keeping its length.
            return (down * Math.Cos(horizon) + side * Math.Sin(horizon)) * len;
        }
    }
}
