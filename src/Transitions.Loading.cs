/*
 * Runs the camera side of a scene change: the departure flight, the frozen frame, the wait for the
 * next scene to load, and the setup of the arrival. RetimeFlight samples the departure path to
 * measure how much the view changes along it, then fits a sine-ramped speed profile to that
 * amount. FlightU maps elapsed time through ProfileAt and that table back to a path fraction.
 * Freeze captures the last frame, hands the camera back and moves to PendingLoad. LoadingFrame
 * then polls each frame until the scene is ready and picks BeginArrive, BeginArriveKsc or
 * BeginReveal. PlanDirect must run before ZoomLeg or FindDirectSwitch in a direct flight, and
 * RetimeFlight before FlightU, because they set the fields those methods read.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Seamless
{
	public sealed partial class Transitions : MonoBehaviour
	{
		/// <summary>Where the camera slews to on its way from the mid pose to the target pose.</summary>
		void ZoomLeg(double s, Vector3d anchor, out Vector3d cam, out Quaternion rot, out double tanV, out double weight)
		{
			// The departure body's center, used at the end to keep the camera outside a sphere
			// around it.
			Vector3d bodyCenter = departBody.position;
			CamPose to = departTarget(anchor);
			Vector3d end = anchor + to.Off;
			Vector3d center = TravelCenter();
			// Both leg ends are taken relative to TravelCenter, and their radii are clamped to at
			// least 1 so the logarithms below stay finite.
			Vector3d pm = anchor + departMid.Off - center;
			Vector3d pe = end - center;
			double rm = Math.Max(1.0, pm.magnitude), re = Math.Max(1.0, pe.magnitude);
			// Distance is interpolated geometrically, so each part of the leg covers the same
			// ratio. For example, rm 1e6 and re 1e3 at s 0.5 give exp(mean of logs) ≈ 31623.
			double dist = Math.Exp(Math.Log(rm) + (Math.Log(re) - Math.Log(rm)) * s);
			// A direct flight blends direction by distance reached, so it turns late when it
			// starts far out; otherwise the blend follows s linearly.
			double ws = directFlight ? DirectDirWeight(dist, rm, re) : s;
			Vector3 dir = Vector3.Slerp((Vector3)(pm / rm), (Vector3)(pe / re), (float)ws).normalized;
			cam = center + (Vector3d)dir * dist;
			Vector3d subject = travelSubject();
			// The direction from the end pose to the subject, expressed in the end pose's own
			// frame. The ray below goes from straight ahead at s 0 to this ray at s 1.
			Vector3 aimFrom = (Quaternion.Inverse(to.Rot) * (Vector3)(subject - end).normalized).normalized;
			Vector3 ray = Vector3.Lerp(Vector3.forward, aimFrom, (float)s).normalized;
			Vector3 up = Vector3.Slerp(departMid.Rot * Vector3.up, to.Rot * Vector3.up, (float)s);
			rot = ShotSolver.AimAnyRay(subject - cam, ray, up);
			// The correction is computed from the aim solved at the end position and is applied in
			// growing measure along the leg.
			rot = SpreadEnd(rot, to.Rot, ShotSolver.AimAnyRay(subject - end, aimFrom, to.Rot * Vector3.up), s);
			// tanV is also interpolated on a log scale. For example, 0.5 to 0.1 gives √0.05 ≈
			// 0.224 at s 0.5. Both TanV values must be positive.
			tanV = Math.Exp(Math.Log(departMid.TanV) + (Math.Log(to.TanV) - Math.Log(departMid.TanV)) * s);
			// Weight grows linearly from 0.3 at the start of the leg to 1.0 at its end.
			weight = 0.3 + 0.7 * s;
			// The keep-out radius never exceeds how far the mid pose stands from the body, nor the
			// end pose when both ends share it. This way the leg's own end points are never pushed
			// outward.
			double ceiling = Math.Min(safeRadius, (anchor + departMid.Off - bodyCenter).magnitude);
			if (departBody == travelBody)
				ceiling = Math.Min(ceiling, (end - bodyCenter).magnitude);
			cam = OutsideSphere(cam, bodyCenter, ceiling);
		}

		/// <summary>
		/// Spreads the difference between the aim and the end's rotation over the leg, so the
		/// camera arrives at the end's rotation exactly.
		/// </summary>
		static Quaternion SpreadEnd(Quaternion aim, Quaternion endRot, Quaternion aimAtEnd, double s)
		{
			// fix is the rotation that turns the end's solved aim into endRot. Multiplying the aim
			// by the full fix gives endRot wherever the aim equals aimAtEnd.
			Quaternion fix = endRot * Quaternion.Inverse(aimAtEnd);
			return Quaternion.Slerp(Quaternion.identity, fix, (float)Smooth01(s)) * aim;
		}

		/// <summary>
		/// How much of the way the view has changed by a point in time: profiled when there is
		/// something to turn, eased otherwise.
		/// </summary>
		double FlightU(double time)
		{
			// Without a usable table (RetimeFlight failed or found no change), progress is just
			// eased time over the whole turn plus travel. The denominator is clamped above zero.
			if (flightLam == null || flightLen <= 1e-9)
				return Overlay.Ease((float)Math.Min(1.0, time / Math.Max(1e-4, turnSeconds + travelSeconds)));
			// how far along the profiled time the state has got by now
			double tau = Math.Min(flightProfileT, Math.Max(0.0, time * flightProfileT / Math.Max(1e-6, flightT)));
			double q = ProfileAt(tau);
			int n = flightLam.Length;
			if (q <= 0.0)
				return 0.0;
			if (q >= flightLen)
				return 1.0;
			// the first sample whose integral has reached the point, and how far through the step
			int lo = 0, hi = n - 1;
			while (hi - lo > 1) {
				int mid = (lo + hi) >> 1;
				if (flightLam[mid] < q) lo = mid;
				else hi = mid;
			}
			double a = flightLam[lo], b = flightLam[hi];
			double f = b > a ? (q - a) / (b - a) : 0.0;
			// Linear interpolation between samples, turned into a path fraction. For example, with
			// 301 samples, lo 150 and f 0.5 give 150.5/300 ≈ 0.502.
			return (lo + f) / (n - 1);
		}

		/// <summary>
		/// How far the view has changed at a point in the time it is wound to: the speed ramps
		/// up and down on half sines and holds its peak in between.
		/// </summary>
		double ProfileAt(double tau)
		{
			double ramp = flightRamp, peak = flightPeak, T = flightProfileT;
			if (tau <= 0.0)
				return 0.0;
			if (tau >= T)
				return flightLen;
			// Ramp-up: the speed is peak·(1−cos(πτ/ramp))/2, and this is its integral. At τ = ramp
			// it reaches peak·ramp/2, which is the accel value below.
			if (tau < ramp)
				return peak * (0.5 * tau - ramp / (2.0 * Math.PI) * Math.Sin(Math.PI * tau / ramp));
			double accel = 0.5 * peak * ramp;
			// Hold at peak speed between the ramps.
			if (tau <= T - ramp)
				return accel + peak * (tau - ramp);
			// The ramp-down mirrors the ramp-up from the end, so the profile reaches flightLen
			// exactly at T. This holds because RetimeFlight makes flightLen equal peak·(ramp +
			// hold).
			double r = T - tau;
			return flightLen - peak * (0.5 * r - ramp / (2.0 * Math.PI) * Math.Sin(Math.PI * r / ramp));
		}

		/// <summary>
		/// Sizes the profile the flight is wound on from how much the view actually has to
		/// change, within the rate and acceleration limits of the settings.
		/// </summary>
		void RetimeFlight(Vector3d anchor)
		{
			// Cleared first so an early return or an exception leaves FlightU on its eased
			// fallback.
			flightLam = null;
			double td = Math.Max(1e-4, turnSeconds + travelSeconds);
			// The eased fraction at which the turn ends; FindDirectSwitch reads it as the point
			// where the climb ends.
			flightUMid = Overlay.Ease((float)Math.Min(1.0, turnSeconds / td));
			try {
				int n = 301;
				double[] lam = new double[n];
				Vector3d bodyC = departBody.position;
				Vector3d travelC = TravelCenter();
				bool sameBody = travelBody == departBody;
				Vector3 prevAim = Vector3.forward;
				double prevTan = 1.0, prevDist = 1.0;
				double d0 = Math.Max(1.0, departStart.Off.magnitude);
				// the distance to the departing craft only counts when leaving a flight
				bool track = departFromFlight && departVessel != null;
				double prevCraftDist = d0;
				for (int k = 0; k < n; k++) {
					double s = k / 300.0;
					Vector3d cam; Quaternion rot; double tanV, weight;
					DepartPoseAt(s, anchor, out cam, out rot, out tanV, out weight);
					// Clearance from the travel center. The travel body's radius is subtracted
					// only when travelCenter is null.
					double dT = (cam - travelC).magnitude - (travelCenter == null ? travelBody.Radius : 0.0);
					// The departure body's surface clearance also counts, except when both bodies
					// are the same and travelCenter is null.
					if (!sameBody)
						dT = Math.Min(dT, (cam - bodyC).magnitude - departBody.Radius);
					else if (travelCenter != null)
						dT = Math.Min(dT, (cam - bodyC).magnitude - departBody.Radius);
					// Clamped to at least 1 so the log ratio below stays finite.
					dT = Math.Max(1.0, dT);
					Vector3 aim = rot * Vector3.forward;
					// When tracking, the distance to the anchor counts, but only within d0 to
					// 20·d0. Otherwise dE stays d0 and adds nothing.
					double dE = track ? Math.Max(d0, Math.Min(20.0 * d0, (cam - anchor).magnitude)) : d0;
					if (k == 0)
						lam[k] = 0.0;
					else {
						// Each step adds the log change in clearance, the turn of the aim in
						// radians, the log change in tanV and the log change in distance to the
						// craft. For example, halving the clearance adds ln 2 ≈ 0.69, and a 10°
						// turn adds 0.17.
						double step = Math.Abs(Math.Log(dT / prevDist))
						            + Vector3.Angle(prevAim, aim) * Math.PI / 180.0
						            + Math.Abs(Math.Log(tanV / prevTan))
						            + Math.Abs(Math.Log(dE / prevCraftDist));
						lam[k] = lam[k - 1] + step;
					}
					prevAim = aim; prevTan = tanV; prevDist = dT; prevCraftDist = dE;
				}
				double L = lam[n - 1];
				double peak = Math.Max(0.1, S.flightMaxRate);
				double maxAccel = Math.Max(0.05, S.flightMaxAccel);
				// A half-sine ramp to peak has a largest acceleration of peak·π/(2·ramp), so
				// solving for ramp gives this. For example, peak 1 and accel 0.5 give ramp ≈ 3.14
				// s.
				double ramp = peak * Math.PI / (2.0 * maxAccel);
				// Too little change to reach the peak: the peak is lowered until the two ramps
				// alone cover L, since then peak·ramp equals L and the hold is zero.
				if (L < peak * ramp) {
					peak = Math.Sqrt(2.0 * maxAccel * L / Math.PI);
					ramp = peak * Math.PI / (2.0 * maxAccel);
				}
				double hold = peak > 0.0 ? Math.Max(0.0, (L - peak * ramp) / peak) : 0.0;
				// For example, L 10, peak 1 and ramp 3.14 give hold 6.86 and T 13.14.
				double T = 2.0 * ramp + hold;
				if (L < 1e-6 || T < 1e-3)
					return;
				flightLam = lam;
				flightLen = L;
				flightPeak = peak;
				flightRamp = ramp;
				flightProfileT = T;
				// the time it is wound to: what it needs, within the settings' bounds
				double lo = Math.Max(S.departSeconds, S.departTurnSeconds);
				double cap = S.departMaxSeconds + (directFlight ? 0.5 * S.zoomInSeconds : 0.0);
				// T is clamped to the range lo to max(lo, cap). For example, lo 3, cap 8 and T
				// 13.14 give tm 8, and FlightU then plays the profile T/tm times faster.
				double tm = Math.Min(Math.Max(lo, T), Math.Max(lo, cap));
				flightT = tm;
				// the rest of it after the turn is what is left of that time
				travelSeconds = Math.Max(0.1, tm - turnSeconds);
				if (turnSeconds > tm - 0.1) {
					turnSeconds = 0.5 * tm;
					travelSeconds = tm - turnSeconds;
				}
				// The peak rate and ramp length are logged scaled to wall time.
				Log.Info(string.Format(CultureInfo.InvariantCulture,
					"flight timing: {0:F1} e-folds of view change, {1:F1} s (was {2:F1} s; peak {3:F2}/s, ramps {4:F1} s{5})",
					L, tm, td,
					peak * T / tm, ramp * tm / T, T > tm + 0.05 ? ", sped up to fit departMaxSeconds" : "") +
					(directFlight ? ", direct to the craft" : ""));
			} catch (Exception e) {
				// Any failure leaves the eased fallback in place.
				flightLam = null;
				Log.Warn("flight timing: " + e.Message);
			}
		}

		/// <summary>
		/// Builds the departure overlay from the clock t and the given camera pose.
		/// </summary>
		OverlayFrame DepartCard(Vector3d cam, Quaternion rot, double tanV)
		{
			// u is the travel fraction after the turn: 0 for the whole turn, reaching 1 at the end
			// of travel.
			double u = t <= turnSeconds ? 0.0 : Math.Min(1.0, (t - turnSeconds) / travelSeconds);
			// The title fades in over u 0.55–0.75, the details over 0.65–0.85 and the line over
			// 0.5–0.8.
			var f = new OverlayFrame { Bars = (float)(t / 1.2), LowerThird = lowerThird,
				TitleAlpha = Mathf.Clamp01((float)((u - 0.55) / 0.2)),
				DetailAlpha = Mathf.Clamp01((float)((u - 0.65) / 0.2)),
				Line = Mathf.Clamp01((float)((u - 0.5) / 0.3)) };
			// A direct flight times its card by elapsed seconds instead, because its travel phase
			// is cut short by the switch.
			if (directFlight) {
				f.TitleAlpha = Mathf.Clamp01((float)((t - preloadLeadSeconds) / 0.6));
				f.DetailAlpha = Mathf.Clamp01((float)((t - 0.7) / 0.6));
				f.Line = Mathf.Clamp01((float)((t - 0.3) / 0.6));
			}
			f.MarkerAlpha = f.TitleAlpha;
			if (framedBody != null)
				f.PlanetOnScreen = CameraRig.ProjectSphere(cam, rot, tanV, framedBody.position, framedBody.Radius, out f.Planet, out f.PlanetRadius);
			if (switchVessel != null && S.showVesselMarker) {
				f.MarkerOnScreen = CameraRig.ProjectMarker(cam, rot, tanV, switchVessel.GetWorldPos3D(),
					switchVesselSize, switchVessel.mainBody, S.barFraction, out f.Marker, out float a);
				// The marker's alpha is also scaled by the visibility factor that ProjectMarker
				// returns.
				f.MarkerAlpha *= a;
			}
			return f;
		}

		IEnumerator CaptureAtEndOfFrame()
		{
			// Waits until rendering has finished, so the capture holds the frame that was just
			// drawn.
			yield return new WaitForEndOfFrame();
			Freeze(true);
		}

		void Freeze(bool capture)
		{
			// Runs only from Depart or Capture. Since it ends in PendingLoad, a second call
			// returns at once.
			if (phase != Phase.Depart && phase != Phase.Capture)
				return;
			try {
				// the frame the camera left on is kept as a still behind the veil
				if (capture) {
					// The overlay's own scene capture is preferred; the screenshot is the
					// fallback.
					Texture2D tex = overlay.TakeSceneCapture() ?? ScreenCapture.CaptureScreenshotAsTexture();
					Color32[] px = tex.GetPixels32();
					for (int i = 0; i < px.Length; i++)
						px[i].a = 255; // the capture must be opaque
					tex.SetPixels32(px);
					// Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read
					// back after this.
					tex.Apply(false, true);
					overlay.SetFrozen(tex);
				}
				// A body in view keeps its place in the overlay.
				if (framedBody != null)
					frozenPlanetOnScreen = CameraRig.ProjectSphere(lastCam, lastRot, lastTanV,
						framedBody.position, framedBody.Radius, out frozenPlanet, out frozenPlanetRadius);
				// Kept so the loading overlay never fades an element below where it stood at the
				// freeze.
				cardAtFreeze = DepartCard(lastCam, lastRot, lastTanV);
				Log.Info("frozen; " + overlay.Describe());
				// where the camera stood, for the next scene to be compared with
				RecordTrackingPose();
				switchVessel = null; // the craft has left; its marker must not outlive it
				overlay.Apply(LoadingOverlay(0));
			} catch (Exception e) {
				Log.Warn("frame capture: " + e.Message);
			}
			// Errors from Leave are ignored so the phase still moves on. A failed capture above
			// also still reaches PendingLoad.
			try { drv.Leave(); } catch { }
			reenableOnFail = null; // handed over: nothing owns the camera any more
			phase = Phase.PendingLoad;
		}

		OverlayFrame LoadingOverlay(double tl)
		{
			// Because the zoom is 1, the planet radius below passes through unchanged.
			float f = 1.0f; // the frozen frame is shown unzoomed while the scene loads
			frozenZoom = f;
			// Each fade takes the greater of its value at the freeze and its own ramp from tl 0.3
			// over 0.8 s. The card drops to the lower third when no planet was on screen.
			var o = new OverlayFrame { Bars = 1f, FrozenAlpha = 1f,
				FrozenZoom = f,
				LowerThird = lowerThird || !frozenPlanetOnScreen,
				TitleAlpha = Mathf.Max(cardAtFreeze.TitleAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8))),
				DetailAlpha = Mathf.Max(cardAtFreeze.DetailAlpha, Mathf.Clamp01((float)((tl - 0.7) / 0.8))),
				MarkerOnScreen = cardAtFreeze.MarkerOnScreen, Marker = cardAtFreeze.Marker,
				MarkerAlpha = Mathf.Max(cardAtFreeze.MarkerAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8))) };
			o.Line = Mathf.Max(cardAtFreeze.Line, Mathf.Clamp01((float)(tl / 1.0)));
			if (frozenPlanetOnScreen) {
				// The pivot is the frozen planet's position as a fraction of the screen; without a
				// planet it is the center.
				o.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width, frozenPlanet.y / Screen.height);
				o.PlanetOnScreen = true;
				o.Planet = frozenPlanet;
				o.PlanetRadius = frozenPlanetRadius * f;
			} else
				o.FrozenPivot = new Vector2(0.5f, 0.5f);
			return o;
		}

		void LoadingFrame()
		{
			overlay.Apply(LoadingOverlay(t));
			MatchTrackingPose(false); // the new scene must match, whether or not this transition reveals from it
			// Runs once, on the first frame after the scene has arrived, because of
			// sceneHudHidden.
			if (sceneArrived && !sceneHudHidden) {
				sceneHudHidden = true;
				Milestone("scene loaded");
				SuppressMask();
				HideHud();
				if (targetScene != GameScenes.FLIGHT) {
					InputLockManager.RemoveControlLock(LockId);
					InputLockManager.SetControlLock((ControlTypes)1152921504606845695UL, LockId);
				}
			}
			KeepHudOff();
			// KSP's loading mask is kept off for as long as the veil is up
			if (sceneArrived)
				SuppressMask();
			bool ready;
			// Live loading needs 5 usable frames in a row, smoothFrames at least 3, and no wait on the
			// ground. Otherwise it needs 20 ready frames in a row, each shorter than 0.05 s. Any
			// miss resets the count to 0.
			if (S.liveLoading) {
				bool usableNow = sceneArrived && (Usable() || Ready());
				usableFrames = usableNow ? usableFrames + 1 : 0;
				ready = usableFrames >= 5 && smoothFrames >= 3 && !GroundNotReady();
			} else {
				bool settled = sceneArrived && Ready();
				settle = settled && Time.unscaledDeltaTime < 0.05f ? settle + 1 : 0;
				ready = settle >= 20;
			}
			// After 120 s the reveal goes ahead whether or not the scene looks ready. This check
			// comes before the minimum-time check.
			if (t > 120.0) {
				Log.Warn("scene never looked ready - revealing");
				BeginReveal();
				return;
			}
			if (!ready || t < S.loadingMinSeconds)
				return;
			Milestone("scene shown");
			Vessel av = FlightGlobals.ActiveVessel;
			// A switch or revert arrives only if the active craft is the target; a launch arrives
			// on whatever craft is active in flight.
			if ((kind == Kind.VesselSwitch || kind == Kind.RevertToLaunch) && av != null && av.id == targetId) {
				BeginArrive(av);
				return;
			}
			if (kind == Kind.Launch && av != null && HighLogic.LoadedSceneIsFlight) {
				BeginArrive(av);
				return;
			}
			// a scene change that lands in the Space Center gets an arrival of its own
			if ((kind == Kind.ToKsc || kind == Kind.SaveLoad || kind == Kind.SpaceCenter || kind == Kind.EditorExit) &&
			    HighLogic.LoadedScene == GameScenes.SPACECENTER) {
				BeginArriveKsc();
				return;
			}
			// Every other case reveals the scene as loaded.
			BeginReveal();
		}

		/// <summary>
		/// Whether a switch to a craft on the ground has to wait, with the card still up, for
		/// the craft to unpack. The wait is bounded; after ten seconds the reveal goes on.
		/// </summary>
		bool GroundNotReady()
		{
			// Only a switch or revert into flight, onto the target craft when it is surface-like,
			// can wait.
			if ((kind != Kind.VesselSwitch && kind != Kind.RevertToLaunch) || targetScene != GameScenes.FLIGHT)
				return false;
			Vessel av = FlightGlobals.ActiveVessel;
			if (av == null || av.id != targetId || !Shots.SurfaceLike(av))
				return false;
			// No wait once the craft is unpacked or held by PhysicsHold, or once Ready is true.
			if (!av.packed || HeldByPhysicsHold(av) || Ready())
				return false;
			// A negative groundWaitFrom means the wait has not begun. It is stamped once, so the
			// 10 s are counted from the first waiting frame.
			if (groundWaitFrom < 0) {
				groundWaitFrom = t;
				Log.Info("the craft is on the ground: the card stays until KSP has built the terrain under it");
			}
			return t - groundWaitFrom <= 10.0;
		}

		bool Usable()
		{
			switch (targetScene) {
				case GameScenes.FLIGHT: {
					Vessel av = FlightGlobals.ActiveVessel;
					return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && av != null && av.loaded
						&& FlightCamera.fetch != null && FlightCamera.fetch.GetPivot() != null;
				}
				case GameScenes.SPACECENTER: {
					if (HighLogic.LoadedScene != GameScenes.SPACECENTER)
						return false;
					FlightCamera f = FlightCamera.fetch;
					// The Space Center counts as usable once the flight camera is parented to
					// "CameraTransform" and a SpaceCenterCamera2 exists.
					return f != null && f.transform.parent != null &&
						f.transform.parent.name == "CameraTransform" && UnityEngine.Object.FindObjectOfType<SpaceCenterCamera2>() != null;
				}
				case GameScenes.TRACKSTATION:
					return HighLogic.LoadedScene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null &&
						PlanetariumCamera.fetch.target != null;
				case GameScenes.EDITOR:
					return HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch != null;
				default:
					return HighLogic.LoadedScene == targetScene;
			}
		}

		bool Ready()
		{
			// Unlike Usable, readiness requires the loading mask to be off first.
			if (!MaskHidden())
				return false;
			if (targetScene != GameScenes.FLIGHT)
				return HighLogic.LoadedScene == targetScene;
			return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null
				&& FlightGlobals.ActiveVessel.loaded && FlightCamera.fetch != null && FlightCamera.fetch.GetPivot() != null;
		}

		/// <summary>Whether KSP's loading mask is already off. False only if it is reachable and still drawn.</summary>
		static bool MaskHidden()
		{
			try {
				// The mask is read through a static field by reflection. If it cannot be reached,
				// it counts as hidden so loading is never held up by it.
				LoadingBufferMask m = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
				if (m == null || m.camera == null)
					return true;
				return !m.camera.enabled;
			} catch {
				return true;
			}
		}

		void BeginArrive(Vessel v)
		{
			FlightCamera fc = FlightCamera.fetch;
			string frame = CameraRig.SnapFrame(fc, v);
			if (frame != null)
				Log.Info("camera frame of reference " + frame + " for " + v.vesselName);
			rig = new CameraRig(S, fc);
			retakes = 0;
			retakeRequested = false;
			// While arriving and before the return has started, losing the camera asks for a
			// retake, up to 3 times. Any other loss ends the arrival.
			rig.TakenAway = () => {
				if (phase == Phase.Arrive && retStart < 0 && retakes < 3) {
					retakeRequested = true;
					return;
				}
				EndArrive("camera retargeted");
			};
			arriveVessel = v;
			arrivePlan = null;
			if (!directArrive)
				turn.Reset();
			arriveSize = Shots.VesselSize(v);
			CelestialBody body = v.mainBody;
			Vector3d anchor = rig.Anchor(v);
			// Maps planetScreenX into the −1..1 range. For example, 0.75 gives 0.5.
			double sx = 2.0 * S.planetScreenX - 1.0;
			// a direct flight carries on from the pose it had reached
			if (directArrive) {
				// The pose reached in flight is kept relative to the new anchor, so the arrival
				// starts exactly where the flight stood.
				CamPose reread = new CamPose(lastCam - anchor, lastRot, lastTanV);
				estPose = _ => reread;
			} else if (kind == Kind.Launch && baseCarry && BaseCarryPose(v, anchor, out CamPose carryPose)) {
				estPose = _ => carryPose;
			// a launch made while the camera rides another craft is carried: the flight arrives where it left
			} else if (kind == Kind.Launch && launchCarry && LaunchCarryPose(v, anchor, out CamPose held)) {
				estPose = _ => held;
			// a launch from the craft's door is carried: the camera arrives where it stood
			} else if (kind == Kind.Launch && DoorPose(v, anchor, out Vector3d doorOff, out Quaternion doorRot, out Vector3 doorRay, out double doorTan)) {
				estPose = _ => Shots.ReaimOnVessel(doorOff, doorRot, doorRay, doorTan);
			// a pose carried from the same body keeps its body-to-camera frame
			} else if (carryValid && carryBody == body) {
				// The carried offset and rotation were stored in the body's frame; turning them by
				// its current rotation puts them back in world space.
				Quaternion now = BodyRotation(body);
				Vector3d off = (Vector3d)(now * (Vector3)carryOff);
				Quaternion rot = now * carryRot;
				// an aerial shot frames the terrain through the vessel, so its ray cannot be
				// held at the vessel: re-aim from the new vessel along the old world ray.
				// Everything else is anchor-baked and correct verbatim.
				if (carryAerial) {
					Vector3 ray = carryRay;
					double tan = carryTanV;
					estPose = _ => Shots.ReaimOnVessel(off, rot, ray, tan);
				} else {
					Shot aim = new Shot { Mode = "carried", Offset = off, Rot = rot, TanV = carryTanV };
					estPose = at => Shots.Reaim(aim, at, body, sx, aim.TanV);
				}
			} else if (Shots.SurfaceLike(v)) {
				// near the ground the shot is an aerial one, re-aimed on the vessel
				Vector3d off;
				Quaternion rot;
				Vector3 ray;
				double tan;
				Shots.Aerial(S, anchor, body, v.altitude, out off, out rot, out ray, out tan);
				estPose = _ => Shots.ReaimOnVessel(off, rot, ray, tan);
			} else {
				Shot aim = ShotSolver.Solve(S, anchor, body, Shots.SunDir(body), arriveSize, CameraRig.Aspect);
				estPose = at => Shots.Reaim(aim, at, body, sx, aim.TanV);
			}
			// The carried pose seeds only this one arrival.
			carryValid = false; // one seed
			// With live loading, a launch or a craft near the ground waits for the craft to
			// unpack. A craft held by PhysicsHold is exempt.
			waitUnpack = S.liveLoading && (kind == Kind.Launch || Shots.SurfaceLike(v)) && v.packed;
			if (waitUnpack && HeldByPhysicsHold(v)) {
				waitUnpack = false;
				Log.Info("the craft is held by PhysicsHold - not waiting for it to unpack");
			}
			// The texts are rebuilt only when the craft's name changed or no details exist yet.
			if (titleText != v.vesselName || string.IsNullOrEmpty(detailText)) {
				titleText = v.vesselName;
				detailText = SwitchDetails(v);
			}
			overlay.SetTexts(titleText, detailText);
			Log.Info("arriving on " + v.vesselName + "; " + overlay.Describe());
			// the HUD is kept off for the entire sequence
			InputLockManager.SetControlLock((ControlTypes)1472UL, LockId);
			HideHud();
			rig.Take();
			HideOrbits();
			t = 0;
			retStart = -1;
			// A liveAt of −1 marks the arrival as waiting for the unpack.
			liveAt = waitUnpack ? -1 : 0;
			unpackLogged = !v.packed;
			phase = Phase.Arrive;
			// Runs after the phase is set, and overrides t, liveAt and waitUnpack for the direct
			// case.
			if (directArrive)
				StartDirectReturn(v, anchor);
			ArriveApply(true);
		}

		/// <summary>
		/// A switch made while the camera was zooming in on the craft: the flight simply carries
		/// on, no second camera move. The clock continues where the zoom was, and the return to
		/// the craft's view takes what is left of the flight's time.
		/// </summary>
		void StartDirectReturn(Vessel v, Vector3d anchor)
		{
			// The clock continues from the zoom, so retDur below is only the time left of the
			// flight.
			t = directClock;
			liveAt = 0;
			waitUnpack = false;
			retFrom = estPose(anchor);
			RebaseRetFrom();
			// Capped below 1 so some of the return is always left to play.
			directU0 = Math.Min(0.999, lastU);
			try {
				FlightCamera fc = rig.Fc;
				double size = Shots.VesselSize(v);
				arriveSize = size;
				fc.SetDistanceImmediate((float)FitDistance(fc, size, rig.OrigFov));
			} catch (Exception e) {
				Log.Warn("camera distance not set: " + e.Message);
			}
			if (S.keepShotAngle)
				AimHomeAlongShot(anchor, retFrom);
			CelestialBody body = v.mainBody;
			arrivePlan = Paths.Make(retFrom, rig.Home(), anchor, body.position, body.Radius);
			retStart = t;
			// For example, a total of 10 s with t at 7.5 s gives 2.5 s. It is never shorter than
			// 0.1 s.
			retDur = Math.Max(0.1, turnSeconds + travelSeconds - t);
			Log.Info(string.Format(CultureInfo.InvariantCulture,
				"zooming straight in: {0:F1} s to the craft's view ({1:F0} m){2}",
				retDur, rig.Fc.Distance, arrivePlan != null ? ", around " + body.bodyName : ""));
		}

		/// <summary>
		/// Turns the pose the return starts from with KSP's world frame, if that frame has
		/// turned since the pose was taken.
		/// </summary>
		void RebaseRetFrom()
		{
			if (!retFromFrameSet)
				return;
			try {
				QuaternionD now = Planetarium.Rotation;
				// The turn of the world frame since retFromFrame. Under 1e-4° it is ignored, and
				// it is logged only above 0.01°.
				QuaternionD delta = now * QuaternionD.Inverse(retFromFrame);
				double ang = Quaternion.Angle(Quaternion.identity, (Quaternion)delta);
				if (ang < 1e-4)
					return;
				retFrom = new CamPose(delta * retFrom.Off, (Quaternion)delta * retFrom.Rot, retFrom.TanV);
				// Re-stamped so a later call applies only further turning.
				retFromFrame = now;
				if (ang > 0.01)
					Log.Info(string.Format(CultureInfo.InvariantCulture,
						"KSP's world frame turned {0:F2} deg after the switch (rotating frame {1}) - the arrival path turned with it",
						ang, FlightGlobals.RefFrameIsRotating ? "on" : "off"));
			} catch {
				// Once the frame cannot be read, rebasing stays off.
				retFromFrameSet = false;
			}
		}

		static double FitDistance(FlightCamera fc, double size, float fov)
		{
			// The distance at which the size fills the field of view. For example, 20 m at 60°
			// needs 10/tan 30° ≈ 17.3 m before the backoff factor and padding are applied.
			double need = size * 0.5 / Math.Tan(fov * 0.5 * Math.PI / 180.0) * fc.vesselSwitchBackoffFOVFactor + fc.vesselSwitchBackoffPadding;
			// At least startDistance, then clamped between minDistance and maxDistance.
			return Math.Max(fc.minDistance, Math.Min(fc.maxDistance, Math.Max(need, fc.startDistance)));
		}

		/// <summary>Where the straight zoom ends: a point along the camera-to-craft line, so the view
		/// simply flies in.</summary>
		void PlanDirect(Vector3d startCam)
		{
			Vector3d craft = switchVessel.GetWorldPos3D();
			Vector3d bc = travelBody.position;
			Vector3d up = (craft - bc).normalized;
			Vector3d dir = startCam - craft;
			// When the camera is within 1 m of the craft, the approach comes from straight above
			// it instead.
			dir = dir.sqrMagnitude > 1.0 ? dir.normalized : up;
			// and no less than 15 deg above the craft's horizon
			Vector3d d = AboveHorizon(dir, up, 15.0);
			FlightCamera fc = FlightCamera.fetch;
			CameraRig driving = drv as CameraRig;
			// When drv is a CameraRig, its original field of view is used.
			float fov = driving != null ? driving.OrigFov : fc.FieldOfView;
			double dist = FitDistance(fc, switchVesselSize, fov);
			// The end pose looks back along −d at the craft, with the local up as screen up.
			directEnd = new CamPose(d * dist, ShotSolver.AimAnyRay(-d, new Vector3d(0, 0, 1), up), Math.Tan(fov * 0.5 * Math.PI / 180.0));
			// the switch is made within this distance of the craft; the aim blends toward it
			// from twice as far out
			double span = (craft - bc).magnitude;
			// At least 100 km, otherwise 2.5 times the craft's distance from the body's center.
			// For example, 700 km gives a switch at 1750 km and blending from 3500 km.
			directSwitchDist = Math.Max(100000.0, 2.5 * span);
			directDirDist = 2.0 * directSwitchDist;
		}

		/// <summary>
		/// Lifts a direction up to at least <paramref name="minDeg"/> above the horizon of
		/// <paramref name="up"/>, keeping its horizontal bearing.
		/// </summary>
		static Vector3d AboveHorizon(Vector3d d, Vector3d up, double minDeg)
		{
			double min = minDeg * Math.PI / 180.0;
			// For a unit d, s is the sine of its elevation above the horizon.
			double s = Vector3d.Dot(d, up);
			if (s >= Math.Sin(min))
				return d;
			Vector3d h = d - up * s;
			// A direction straight down has no horizontal bearing, so any direction perpendicular
			// to up is used.
			h = h.sqrMagnitude > 1e-12 ? h.normalized : ShotSolver.Perp(up).normalized;
			// Rebuilt at exactly minDeg of elevation; at 15° that is 0.966 horizontal and 0.259
			// up.
			return (h * Math.Cos(min) + up * Math.Sin(min)).normalized;
		}

		/// <summary>
		/// How far the direct flight's direction has blended toward its end, by distance: from
		/// the start to the end when the start is inside the blending distance, otherwise from
		/// the start down to that distance.
		/// </summary>
		double DirectDirWeight(double dist, double dm, double de)
		{
			double lt = Math.Log(Math.Max(1.0, dist));
			double lm = Math.Log(Math.Max(1.0, dm));
			double le = Math.Log(Math.Max(1.0, de));
			double lsw = Math.Log(Math.Max(1.0, directDirDist));
			// From far out, w goes from 0 at the start to 1 at directDirDist, or at dm/e if that
			// is nearer. For example, dm 1e7, directDirDist 1e6 and dist ≈ 3.16e6 give w 0.5.
			double w = dm > directDirDist
				? (lm - lt) / Math.Max(1e-6, lm - Math.Min(lsw, lm - 1.0))
				: (lm - lt) / Math.Max(1e-6, lm - le);
			w = Math.Max(0.0, Math.Min(1.0, w));
			// Smoothstep, so the blend starts and ends without a jump in rate.
			return w * w * (3.0 - 2.0 * w);
		}

		/// <summary>
		/// Where along the departure the switch to the craft is made: the first point within
		/// the switch distance that is past the climb and has the craft in view, and no earlier
		/// than the turn allows.
		/// </summary>
		void FindDirectSwitch(Vector3d anchor)
		{
			// If no sample lies within the switch distance, the switch is made at the very end.
			directSwitchU = 1.0;
			Vector3d craft = switchVessel.GetWorldPos3D();
			double rise = 0.0;
			if (riseRequired) {
				double uMid = flightUMid;
				// The climb ends past the turn's midpoint by 30% of the nearer margin. For
				// example, uMid 0.4 gives 0.52.
				rise = uMid + 0.3 * Math.Min(uMid, 1.0 - uMid);
			}
			Vector3d bc = travelBody.position;
			double r = travelBody.Radius * 1.005;
			string why = "";
			for (int i = 0; i <= 400; i++) {
				double u = i / 400.0;
				Vector3d cam;
				Quaternion rot;
				double tanV, weight;
				DepartPoseAt(u, anchor, out cam, out rot, out tanV, out weight);
				if ((cam - craft).magnitude > directSwitchDist)
					continue;                // still too far out
				if (u < rise) { why = ", after the climb"; continue; }
				// The first sample near enough, past the climb, and with the craft not hidden by
				// the body wins. The last sample is taken even if the craft is hidden.
				if (u >= 1.0 || !Paths.Blocked(cam, craft, bc, r)) {
					directSwitchU = u;
					break;
				}
				why = ", once the craft is in view";
			}
			double total = turnSeconds + travelSeconds;
			double minGlide = S.departTurnSeconds + 0.2;
			// When the flight is long enough, the switch is never earlier than the point reached
			// at minGlide seconds.
			if (total > minGlide + 1.0)
				directSwitchU = Math.Max(directSwitchU, FlightU(minGlide));
			Log.Info(string.Format(CultureInfo.InvariantCulture,
				"direct to the craft: switch {0:F0} km out at {1:F1} s of {2:F1} s{4}, ending {3:F0} m away",
				directSwitchDist / 1000.0, TimeAtU(directSwitchU), turnSeconds + travelSeconds, directEnd.Off.magnitude, why));
		}

		/// <summary>
		/// Arms per-frame placement of the scaled camera by the craft's orbit: the offset of the
		/// camera from the craft is kept and applied at the orbit's point before each camera
		/// culls. If the orbit and the world position stay apart for several calls in a row,
		/// the placement is switched off for good.
		/// </summary>
		void SetScaledFix(Vessel v, Vector3d cam)
		{
			// Cleared first so any early return leaves the placement off.
			scaledFixOn = false;
			try {
				CelestialBody vb = v != null ? v.mainBody : null;
				if (vb == null || vb.scaledBody == null)
					return;
				if (scaledFixBroken)
					return;
				Vector3d reg;
				// A craft on the ground, without an orbit, or in a rotating frame is placed by its
				// surface position; otherwise by its orbit, swizzled to xzy.
				if (v.LandedOrSplashed || v.situation == Vessel.Situations.PRELAUNCH ||
				    v.orbit == null || FlightGlobals.RefFrameIsRotating)
					reg = vb.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude) - vb.position;
				else
					reg = v.orbit.pos.xzy;
				Vector3d world = v.GetWorldPos3D() - vb.position;
				double apart = (reg - world).magnitude;
				// Tolerance is 1 km plus 0.2% of the distance from the body's center. For example,
				// 600 km out gives 2.2 km.
				if (apart > 1000.0 + 0.002 * world.magnitude) {
					scaledFixApartRun++;
					if (scaledFixApartRun == 1)
						Log.Info(string.Format(CultureInfo.InvariantCulture,
							"scaled camera: {0} is {1:F0} km from where {2}'s orbit puts it this frame - placed by the orbit",
							vb.bodyName, apart / 1000.0, v.vesselName));
					// The fifth mismatch in a row switches placement off for good; a single match
					// resets the count.
					if (scaledFixApartRun >= 5) {
						scaledFixBroken = true;
						Log.Warn(string.Format(CultureInfo.InvariantCulture,
							"scaled camera: the craft's orbit and the world positions stay {0:F0} km apart - placement by the orbit switched off", apart / 1000.0));
						return;
					}
				} else
					scaledFixApartRun = 0;
				scaledFixBody = vb;
				// The camera's offset from the craft, carried onto the orbit's position relative
				// to the body.
				scaledFixRel = reg + (cam - v.GetWorldPos3D());
				scaledFixOn = true;
				// The pre-cull handler is added only once, however often this is called.
				if (!scaledFixHooked) {
					Camera.onPreCull += ScaledFixPreCull;
					scaledFixHooked = true;
				}
			} catch {
				scaledFixOn = false;
			}
		}
	}
}
