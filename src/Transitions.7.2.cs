/*
 * Runs the arrival half of a scene-transition camera shot: a zoom from a captured pose back to the
 * camera's home pose for a vessel, the same for the Space Center, and the measuring of the main
 * menu's planet view that a save-load arrival can start from. StartReturn fixes the start pose, an
 * optional path around the planet, the start time and the duration, and ArrivePose reads these
 * each frame through ReturnS; ArriveApply then places the rig and fills the overlay from that
 * pose. A negative retStart means the zoom has not begun, and every method here branches on it.
 * CaptureMenuView stores the menu camera relative to a light-and-axis frame, and BeginArriveKsc
 * rebuilds that view on the home planet. BeginArriveKsc then stores its start pose in the body's
 * rotating frame, KscPoses turns it back into world terms on every frame, and KscStep moves
 * through warm-up, settle, hold and zoom until it releases the camera.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        // Bring the camera home: keep going toward the launch spot when the scene hasn't
        // loaded enough to put a ship there, otherwise zoom out over the next second.
        private void StartReturn(double duration)
        {
            Vessel v = arriveVessel;
            Vector3d anchor = rig.Anchor(v);
            // Must run before retStart is overwritten below, because ArrivePose branches on
            // retStart; this captures the pose the camera has at this moment as the fixed start of
            // the zoom.
            retFrom = ArrivePose(anchor);
            // Changes only the flight camera's heading and pitch, so rig.Home() on the next line
            // already ends facing the way the opening shot did.
            if (kind != Kind.Launch && S.keepShotAngle) AimHomeAlongShot(anchor, retFrom);
            CelestialBody b = v.mainBody;
            // A null plan means no path around the body is needed, and the zoom is then a plain
            // blend; the log line below reports the non-null case.
            arrivePlan = Paths.Make(retFrom, rig.Home(), anchor, b.position, b.Radius);
            if (arrivePlan != null)
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "the craft is behind {0}: zooming around it (in view at {1:F0} % of the zoom)",
                    b.bodyName, arrivePlan.Sw * 100));
            // From here retStart is zero or more, so ReturnS and ArrivePose stop returning the
            // pre-zoom pose.
            retStart = t; retDur = duration;
            // Cleared first so that any duration other than the configured zoom time keeps the
            // fixed-length eased timing in ReturnS.
            arrivePace = null;
            // The paced curve is tried only when the requested duration equals the configured zoom
            // time within 1e-6; a shorter skip duration keeps its own fixed length.
            if (Math.Abs(duration - S.zoomInSeconds) < 1e-6)
            {
                // These locals are captured by the delegates below, so later writes to retFrom or
                // arrivePlan cannot change the curve once it is built.
                Vector3d home = rig.Home();
                Paths.Plan plan = arrivePlan;
                Vector3d bp = b.position;
                double R = b.Radius;
                CamPose from0 = retFrom;
                // The first delegate gives the pose at progress s along the same route ArrivePose
                // uses, and the second gives the camera's distance to the ship at a point; with a
                // 2 s zoom setting the last two arguments are 1.2 s and 4 s.
                arrivePace = Pace.Build(
                    delegate(double s) { return plan == null ? CamPose.Blend(from0, home, s)
                        : Paths.Around(from0, home, anchor, bp, R, s, plan, ZoomTo); },
                    delegate(Vector3d p) { return CameraRig.DistToShipV(p, v, anchor); },
                    S.flightMaxRate, S.flightMaxAccel, 0.6 * S.zoomInSeconds, 2 * S.zoomInSeconds);
                if (arrivePace != null)
                {
                    // When a paced curve exists, its total time replaces the requested duration,
                    // so the end test and the overlay timing both use the paced length.
                    retDur = arrivePace.T;
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "zoom in paced: {0:F1} e-folds of view change, {1:F1} s", arrivePace.EFolds, retDur));
                }
            }
        }

        // How far the zoom back to the launch spot has come, 0 as it starts and 1 as it ends -
        // following the same view-change-per-second curve the outbound zoom used, when one could be built.
        private double ReturnS(Pace pace)
        {
            // Before the zoom starts the progress stays at 0, which holds the start pose.
            if (retStart < 0) return 0;
            // Without a pace this is eased elapsed time: 1 s into a 2 s zoom gives Ease(0.5).
            return pace != null ? pace.U(t - retStart) : Overlay.Ease((float)((t - retStart) / retDur));
        }
        /// <summary>
        /// Sets the flight camera's static heading and pitch so that the home view looks in the
        /// same direction the shot did toward the anchor; any exception is logged and the camera is
        /// left unchanged.
        /// </summary>
        private void AimHomeAlongShot(Vector3d anchor, CamPose shot)
        {
            try
            {
                FlightCamera fc = rig.Fc;
                // The shot offset points from the anchor to the camera, so its negation is the
                // direction the camera looked in.
                Vector3d dir = -shot.Off;
                if (fc == null || dir.sqrMagnitude < 1e-6) return;
                // Heading and pitch are relative to the camera's frame of reference, so the world
                // direction is turned into that frame first.
                Vector3 rel = Quaternion.Inverse(FlightGlobals.GetFoR(fc.FoRMode)) * (Vector3)dir.normalized;
                // A heading comes from the horizontal components: rel = (1, 0, 0) gives 90 degrees
                // and rel = (0, 0, 1) gives 0.
                float hdg = Mathf.Atan2(rel.x, rel.z);
                // Looking downward, with negative y, gives a positive pitch; the clamp keeps Asin
                // inside its domain despite rounding.
                float pitch = Mathf.Asin(Mathf.Clamp(-rel.y, -1f, 1f));
                // For surface-like craft the pitch is capped at 0.6 rad, about 34 degrees, before
                // the camera's own limits apply.
                if (Shots.SurfaceLike(arriveVessel)) pitch = Mathf.Min(pitch, 0.6f);
                pitch = Mathf.Clamp(pitch, fc.minPitch, fc.maxPitch);
                float oh = fc.camHdg, op = fc.camPitch;
                FlightCamera.CamHdg = hdg;
                FlightCamera.CamPitch = pitch;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "camera ends looking along the opening shot: heading {0:F0} -> {1:F0} deg, pitch {2:F0} -> {3:F0} deg",
                    oh * Mathf.Rad2Deg, hdg * Mathf.Rad2Deg, op * Mathf.Rad2Deg, pitch * Mathf.Rad2Deg));
            }
            catch (Exception e) { Log.Warn("camera heading not set: " + e.Message); }
        }

        // The camera's pose while the arriving scene is still loading and the card is up.
        private CamPose ArrivePose(Vector3d anchor)
        {
            // A direct arrival takes its progress from the flight timing: u runs from directU0 to
            // 1 and is mapped onto 0 to 1, so with directU0 = 0.4 and u = 0.7, s = 0.5.
            if (directArrive && retStart >= 0)
            {
                RebaseRetFrom();
                double u = FlightU(t);
                double s = Math.Max(0, Math.Min(1, (u - directU0) / (1 - directU0)));
                // The sky weight falls as the zoom proceeds and is passed to rig.Apply by
                // ArriveApply.
                skyWeight = 1 - s;
                CelestialBody b = arriveVessel.mainBody;
                return arrivePlan != null
                    ? Paths.Around(retFrom, rig.Home(), anchor, b.position, b.Radius, s, arrivePlan, ZoomTo)
                    : ZoomTo(retFrom, rig.Home(), s);
            }
            // While the zoom has not started, the estimated pose is used with full sky weight.
            if (retStart < 0)
            {
                skyWeight = 1;
                return estPose(anchor);
            }
            // This is the same progress ArriveApply reads for the launch ground blend, so the two
            // stay in step.
            double u1 = ReturnS(arrivePace);
            skyWeight = 1 - u1;
            if (arrivePlan != null)
            {
                CelestialBody b = arriveVessel.mainBody;
                return Paths.Around(retFrom, rig.Home(), anchor, b.position, b.Radius, u1, arrivePlan, ZoomTo);
            }
            return ZoomTo(retFrom, rig.Home(), u1);
        }

        // Slerp in the missile frame so the camera heading rides along the way the reverse shot did.
        private static CamPose ZoomTo(CamPose from, CamPose to, double s)
        {
            // The plain blend supplies the position and TanV and is the fallback rotation.
            CamPose raw = CamPose.Blend(from, to, s);
            // The view ray to the anchor is taken in the start camera's own space, where z is the
            // forward component.
            Vector3 ray0 = Quaternion.Inverse(from.Rot) * (Vector3)(-from.Off).normalized;
            // If the anchor is not clearly ahead of the start camera (z below 0.2, more than about
            // 78 degrees off axis), the plain blend is returned.
            if (ray0.z < 0.2f) return raw;
            Vector3 ray1 = Quaternion.Inverse(to.Rot) * (Vector3)(-to.Off).normalized;
            // Slerping the ray in camera space makes the anchor drift smoothly across the screen
            // from its start place to its end place.
            Vector3 ray = Vector3.Slerp(ray0, ray1, (float)s).normalized;
            Vector3 upH = Vector3.Slerp(from.Rot * Vector3.up, to.Rot * Vector3.up, (float)s);
            // Aims the blended camera so the anchor lies along the blended ray, using a blended up
            // vector.
            Quaternion mis = ShotSolver.AimAnyRay(-raw.Off, ray, upH);
            // The same solver run on both end poses shows how far its output differs from the real
            // end rotations.
            Quaternion misA = ShotSolver.AimAnyRay(-from.Off, ray0, from.Rot * Vector3.up);
            Quaternion misB = ShotSolver.AimAnyRay(-to.Off, ray1, to.Rot * Vector3.up);
            // Each correction turns the solver's result for one end into that end's actual
            // rotation.
            Quaternion blend = from.Rot * Quaternion.Inverse(misA), blendB = to.Rot * Quaternion.Inverse(misB);
            // The corrections are blended with the smoothed progress and applied to the solved
            // rotation, so the ends are pulled toward their real rotations.
            mis = Quaternion.Slerp(blend, blendB, (float)Smooth01(s)) * mis;
            return new CamPose(raw.Off, mis, raw.TanV);
        }

        /// <summary>
        /// Places the rig for one frame of the vessel arrival and, when asked, fills the overlay as
        /// well; both take their timing from retStart, retDur and liveAt.
        /// </summary>
        private void ArriveApply(bool withOverlay)
        {
            Vessel v = arriveVessel;
            Vector3d anchor = rig.Anchor(v);
            CamPose pose = ArrivePose(anchor);
            // The clamp keeps the camera point above the body's surface before anything else uses
            // it.
            Vector3d t = CameraRig.ClampAltitude(anchor + pose.Off, anchor, v.mainBody);
            if (directArrive) KscTerrainSwitch(v.mainBody, t);
            SetScaledFix(v, t);
            if (kind == Kind.Launch)
            {
                double zs = ReturnS(arrivePace);
                // For launches the point starts on a softened ground point g and moves out as the
                // zoom goes: at zs = 0.25 it is a quarter of the way from g to the clamped point.
                if (zs < 1) { Vector3d g = SoftGround(v.mainBody, t, 3, 6); t = g + (t - g) * zs; }
            }
            pose.Rot = Turn(pose.Rot);
            rig.Apply(t, pose.Rot, pose.TanV, skyWeight);
            if (!withOverlay) return;
            // Fade factor for the texts: with retDur = 4 the end time is retStart + 1.2, so they
            // stay full until 0.6 s before that and are gone at it; before the zoom, MaxValue
            // keeps the factor above 1.
            float a = (float)(((retStart >= 0 ? retStart + Math.Min(1.5, 0.3 * retDur) : double.MaxValue) - this.t) / 0.6);
            // Bars shrink over the last min(1.2, retDur) seconds; the frozen image fades once
            // liveAt is set, over establishSeconds held between 0.4 and 1.2 s.
            OverlayFrame f = new OverlayFrame {
                Bars = retStart >= 0 ? (float)((retStart + retDur - this.t) / Math.Min(1.2, retDur)) : 1,
                LowerThird = true, FrozenAlpha = liveAt < 0 ? 1f : 1f - Overlay.Ease((float)((this.t - liveAt) / Mathf.Clamp(S.establishSeconds, 0.4f, 1.2f))),
                FrozenZoom = 1, FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = Mathf.Clamp01(Mathf.Min(1, a)), DetailAlpha = Mathf.Clamp01(Mathf.Min(1, a)), MarkerAlpha = Mathf.Clamp01(a)
            };
            // A direct arrival replaces these fades: texts and line fade over 0.8 s and are gone
            // 0.2 s before the end, the bars clamp over the last 1.2 s, and no frozen image shows.
            if (directArrive && retStart >= 0)
            {
                double end = retStart + retDur;
                float la = Mathf.Clamp01((float)((end - 0.2 - this.t) / 0.8));
                f.Bars = Mathf.Clamp01((float)((end - this.t) / 1.2));
                f.TitleAlpha = f.DetailAlpha = f.MarkerAlpha = f.Line = la;
                f.FrozenAlpha = 0;
            }
            if (S.showVesselMarker)
            {
                float far;
                // The projection also returns a factor that scales the marker's alpha below.
                f.MarkerOnScreen = CameraRig.ProjectMarker(t, pose.Rot, pose.TanV, v.CoMD, arriveSize, v.mainBody,
                    S.barFraction, out f.Marker, out far);
                f.MarkerAlpha *= far;
            }
            overlay.Apply(f);
        }

        // The scene has to carry on (and the overlay come down) even when the arrival ends before the
        // zoom back or the reveal, or stops being the camera's job at all.
        private void EndArrive(string why)
        {
            // Acts only during the Arrive phase, so repeated or late calls do nothing.
            if (phase != Phase.Arrive) return;
            Log.Info("vessel shot ended early: " + why);
            // Errors from handing the camera back are swallowed, so the reveal always begins.
            try { rig.HandBack(); } catch { }
            BeginReveal();
        }

        // The main menu's planet shot, measured off the menu.
        //
        // The planet is found in the menu scene by name, and the directional light shining on its
        // camera side most strongly is taken as its light. The camera's place and facing are kept
        // relative to a frame built from that light and the planet's spin axis, scaled to its radius.
        //
        // Anything that doesn't look like the menu's subject - the camera too close or turned away,
        // the planet too small in view, no light on it - leaves it unset and the usual sun shot is used.
        private void CaptureMenuView()
        {
            // Cleared first, so every early return and the catch leave the menu view unset.
            menuViewValid = false;
            try
            {
                MainMenu mm = UnityEngine.Object.FindObjectOfType<MainMenu>();
                MainMenuEnvLogic ml = mm != null ? mm.envLogic : null;
                Camera cam = ml != null ? ml.landscapeCamera : null;
                if (cam == null || ml.areas == null) { Log.Info("menu view: no menu camera"); return; }
                // the home planet by its name, falling back to Kerbin
                CelestialBody home = FlightGlobals.GetHomeBody();
                string name = home != null ? home.transform.name : "Kerbin";
                // the largest enabled renderer carrying that name, by its world-space bounds
                Renderer body = null;
                double br = 0;
                foreach (GameObject area in ml.areas)
                {
                    if (area == null || !area.activeInHierarchy) continue;
                    foreach (Renderer r in area.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !r.enabled) continue;
                        string n = r.gameObject.name;
                        // The name "Kerbin" is accepted alongside the home body's name.
                        if (n != name && n != "Kerbin") continue;
                        Vector3 ex = r.bounds.extents;
                        // Each renderer is scored by its largest world half-extent, and the
                        // largest one wins.
                        double rr = Math.Max(ex.x, Math.Max(ex.y, ex.z));
                        if (rr > br) { br = rr; body = r; }
                    }
                }
                if (body == null || br <= 0) { Log.Info("menu view: no planet named " + name + " in the menu scene"); return; }
                Vector3 center = body.bounds.center;
                // The world box half-extent is the radius unless the mesh gives a better one.
                double half = br;
                MeshFilter mf = body.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh != null)
                {
                    Vector3 sc = body.transform.lossyScale;
                    Vector3 me = mesh.bounds.extents;
                    // Without readable vertices, the smallest scaled local half-extent is the
                    // radius.
                    double r0 = Math.Min(Math.Abs(me.x * sc.x), Math.Min(Math.Abs(me.y * sc.y), Math.Abs(me.z * sc.z)));
                    center = body.transform.TransformPoint(mesh.bounds.center);
                    if (mesh.isReadable)
                    {
                        Vector3[] v = mesh.vertices;
                        double s = 0;
                        Vector3 lc = mesh.bounds.center;
                        for (int i = 0; i < v.Length; i++) s += (v[i] - lc).magnitude;
                        // The mean vertex distance from the mesh centre times the x scale: a unit
                        // sphere scaled by 600 gives about 600; the length test avoids dividing by
                        // zero.
                        if (v.Length > 0) r0 = s / v.Length * Math.Abs(sc.x);
                    }
                    if (r0 > 0) half = r0;
                    Diag(string.Format(CultureInfo.InvariantCulture,
                        "menu view: planet radius {0:G5} from its mesh ({1}), world box {2:G5}, scale ({3:G4}, {4:G4}, {5:G4})",
                        half, mesh.isReadable ? "mean vertex distance" : "local bounds", br, sc.x, sc.y, sc.z));
                }
                Vector3 toCam = (cam.transform.position - center).normalized;
                Light best = null;
                double bestL = 0;
                StringBuilder dl = new StringBuilder();
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (l == null || !l.enabled || l.type != LightType.Directional) continue;
                    if (!l.gameObject.activeInHierarchy || l.gameObject.scene != cam.gameObject.scene) continue;
                    // A light whose culling mask leaves out the planet's layer cannot light it.
                    if ((l.cullingMask & (1 << body.gameObject.layer)) == 0) continue;
                    double na = Vector3.Dot(-l.transform.forward, toCam);
                    // The score is intensity times the cosine between the light's direction and
                    // the direction to the camera, and the positive part is kept; lights on the
                    // far side score 0 and never beat the starting 0.
                    double ln = l.intensity * Math.Max(0, na);
                    dl.Append(string.Format(CultureInfo.InvariantCulture, " '{0}' {1:F2} facing {2:F2};", l.gameObject.name, l.intensity, na));
                    if (ln > bestL) { bestL = ln; best = l; }
                }
                Diag("menu view: directional lights on the planet:" + dl);
                if (best == null) { Log.Info("menu view: no light on the planet's camera side"); return; }
                // the spin axis comes from the turning parent where there is one, else from the renderer
                Rotato spin = body.GetComponentInParent<Rotato>();
                Vector3 north = spin != null ? spin.transform.up : body.transform.up;
                Quaternion frame = LightFrame(-best.transform.forward, north);
                // The camera position in planet radii, in the light frame: a camera three radii
                // out gives dist = 3.
                Vector3 relCam = Quaternion.Inverse(frame) * ((cam.transform.position - center) / (float)half);
                double dist = relCam.magnitude;
                Vector3 camToBody = (center - cam.transform.position).normalized;
                double tan = Math.Tan(cam.fieldOfView * 0.5 * Math.PI / 180);
                // The planet's angular radius compared with half the vertical field: at dist 2 it
                // is 30 degrees, so with a 60 degree field frac is 1, filling the half-height.
                double frac = dist > 1 ? Math.Tan(Math.Asin(1 / dist)) / tan : 1;
                float facing = Vector3.Dot(cam.transform.forward, camToBody);
                Vector3 vp = cam.WorldToViewportPoint(center);
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "menu view: planet centre at viewport ({0:F3}, {1:F3}), camera aspect {2:F3} (screen {3:F3}), axis from {4}",
                    vp.x, vp.y, cam.aspect, (double)Screen.width / Math.Max(1, Screen.height), spin != null ? "'" + spin.gameObject.name + "' (turning)" : "the renderer"));
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "menu view: planet '{0}' r {1:G4} (layer {2}), light '{3}' {4:F2}, camera {5:F2} radii out, fov {6:F1} deg, planet {7:F2} of the half-height, facing {8:F2}",
                    body.gameObject.name, half, body.gameObject.layer, best.gameObject.name, best.intensity, dist, cam.fieldOfView, frac, facing));
                // Rejected when the camera is within 1.05 radii, the planet is less than cos 0.3
                // ahead, or it fills under 5 % of the half-height.
                if (dist <= 1.05 || facing < 0.3f || frac < 0.05)
                { Log.Info("menu view: the planet is not the menu's subject - the usual shot"); return; }
                // Stored relative to the light frame, so BeginArriveKsc can rebuild the view
                // against the real sun and spin axis of the home planet.
                menuCamRel = relCam;
                menuRotRel = Quaternion.Inverse(frame) * cam.transform.rotation;
                menuTan = tan;
                menuViewValid = true;
            }
            catch (Exception e) { Log.Warn("menu view: " + e.Message); }
        }

        // A frame looking toward the light across the spin axis, with the axis as up.
        private static Quaternion LightFrame(Vector3 toLight, Vector3 north)
        {
            north = north.normalized;
            // Removes the component along the axis, leaving the light's direction across it.
            Vector3 far = toLight - north * Vector3.Dot(toLight, north);
            // An axis the light is straight along has no way of saying which way it then faces.
            if (far.sqrMagnitude < 1e-8f) far = (Vector3)ShotSolver.Perp(north);
            // Forward is the light's direction across the axis and up is the axis.
            return Quaternion.LookRotation(far.normalized, north);
        }

        /// <summary>
        /// Chooses the start pose for the Space Center arrival, stores it relative to the home
        /// body's rotation, locks input, takes the camera, and applies the first frame.
        /// </summary>
        private void BeginArriveKsc()
        {
            FlightCamera fc = FlightCamera.fetch;
            Transform camT = fc != null ? fc.transform.parent : null;
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Without a camera parent, a home body or the scaled camera there is nothing to aim,
            // so the reveal starts at once.
            if (camT == null || home == null || ScaledCamera.Instance == null) { BeginReveal(); return; }
            kscScc = UnityEngine.Object.FindObjectOfType<SpaceCenterCamera2>();
            kscCt = camT;
            kscHomeTan = Math.Tan(fc.FieldOfView * 0.5 * Math.PI / 180);
            // Mirrors the planet's screen position when lowerThird is set: a setting of 0.3 gives
            // 0.4, otherwise -0.4.
            kscSx = lowerThird ? 1 - 2 * S.planetScreenX : 2 * S.planetScreenX - 1;
            // The start pose is stored in this rotation's inverse, so KscPoses can apply the
            // body's current rotation each frame as the planet turns.
            Quaternion fr = BodyRotation(home);
            kscAerial = false;
            kscMenu = false;
            // The main menu's planet, when its view was captured: start looking on the lit side
            // the way the menu did.
            Vector3d menuSun = kind == Kind.SaveLoad && menuViewValid ? Shots.SunDir(home) : Vector3d.zero;
            if (menuSun.sqrMagnitude > 0.5)
            {
                Quaternion mf = LightFrame((Vector3)menuSun, fr * Vector3.up);
                // Puts the camera at the same place relative to sun and axis as in the menu,
                // scaled from menu radii to the home body's radius.
                Vector3d cam = home.position + (Vector3d)(mf * menuCamRel) * home.Radius;
                Quaternion back = mf * menuRotRel;
                Quaternion inv = Quaternion.Inverse(fr);
                kscOffB = (Vector3d)(inv * (Vector3)(cam - KscSite(home)));
                kscRotB = inv * back;
                kscTan = menuTan;
                kscMenu = true;
                Vector3 rc = Quaternion.Inverse(back) * ((Vector3)(home.position - cam).normalized);
                // The viewport position of the planet centre is worked out only for the log; NaN
                // marks a centre that is behind the camera.
                double px = rc.z > 0.01f ? 0.5 + 0.5 * rc.x / (rc.z * menuTan * CameraRig.Aspect) : double.NaN;
                double py = rc.z > 0.01f ? 0.5 + 0.5 * rc.y / (rc.z * menuTan) : double.NaN;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "arriving at the Space Center from the main menu's view: {0:F0} km up, fov {1:F1} deg, planet centre at viewport ({2:F3}, {3:F3})",
                    ((cam - home.position).magnitude - home.Radius) / 1000, 2 * Math.Atan(menuTan) * 180 / Math.PI, px, py));
            }
            else if (carryValid && carryBody == home && carryAerial)
            {
                kscAerial = true;
                kscOffB = carryOff;
                kscRotB = carryRot;
                kscRay = carryRay;
                kscTan = carryTanV;
            }
            else if (carryValid && carryBody == home)
            {
                kscOffB = carryOff;
                kscRotB = carryRot;
                kscTan = carryTanV;
            }
            else
            {
                // With no usable carried shot, a far shot of the site lit by the sun is solved.
                Shot sAw = ShotSolver.SolveFar(S, KscSite(home), home, Shots.SunDir(home), CameraRig.Aspect, true);
                Quaternion inv = Quaternion.Inverse(fr);
                kscOffB = (Vector3d)(inv * (Vector3)sAw.Offset);
                kscRotB = inv * sAw.Rot;
                kscTan = sAw.TanV;
            }
            // A carried shot is used once.
            carryValid = false;
            kscPlan = null;
            kscSettledAt = -1;
            kscFromBuilding = false;
            ResetLogRepeats();
            if (kind == Kind.EditorExit)
            {
                try
                {
                    FacadeShot f;
                    // Leaving an editor building starts from a view of its outside, stored
                    // relative to the facility transform so it follows that transform.
                    if (FacadePose(exitFacility, home, fc.transform.parent.position, out f))
                    {
                        kscFacT = f.Fac.facilityTransform;
                        kscFacPos = kscFacT.InverseTransformPoint((Vector3)f.End);
                        kscFacRot = Quaternion.Inverse(kscFacT.rotation) * f.Rot;
                        kscFacTan = f.Tan;
                        kscFromBuilding = true;
                        Log.Info("arriving at the Space Center from outside the "
                            + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB") + " (" + f.Describe + ")");
                    }
                }
                catch (Exception e) { Log.Warn("building view: " + e.Message); }
            }
            // A value of -1 makes KscStep wait for the warm-up; 0 means it is already done.
            kscWarmDoneAt = S.warmUpSeconds > 0 && S.liveLoading ? -1 : 0;
            // If the camera is taken away, the Space Center arrival ends.
            kscRig = new CameraRig(S, fc) { HandBackOnLeave = false };
            kscRig.TakenAway = delegate { EndKsc("camera taken"); };
            // The scene loads behind the card: nothing of it may be acted on while hidden.
            InputLockManager.SetControlLock(ControlTypes.All, LockId);
            HideHud();
            kscRig.Take();
            // The clock, the zoom start and the turn state are reset before the phase changes.
            t = 0;
            retStart = -1;
            turn.Reset();
            phase = Phase.ArriveKsc;
            {
                CamPose f, to; Vector3d anchor; KscPoses(home, out f, out to, out anchor);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "arriving at the Space Center from {0:F0} km, ending {1:F0} m above sea level, {2:F0} m from the camera pivot{3}; {4}",
                    f.Off.magnitude / 1000, (anchor + to.Off - home.position).magnitude - home.Radius, to.Off.magnitude,
                    sccSyncFailed || SccUpdateTransform == null ? " (camera not placed)" : "", overlay.Describe()));
            }
            // Applied now, so the very first frame already shows the start pose.
            KscApply(true);
        }

        // Two poses relative to the floating origin: from = the launch-style view (re-aimed each
        // frame), to = the Space Center camera.
        private void KscPoses(CelestialBody home, out CamPose from, out CamPose to, out Vector3d anchor)
        {
            // The Space Center camera is placed first, so kscCt holds its end pose when it is read
            // below.
            SyncKscCamera();
            if (kscFromBuilding && kscFacT != null)
            {
                anchor = kscScc != null ? (Vector3d)kscScc.transform.position : (Vector3d)kscCt.position;
                to = new CamPose((Vector3d)kscCt.position - anchor, kscCt.rotation, kscHomeTan);
                // The building view is rebuilt from the facility's current transform.
                from = new CamPose((Vector3d)kscFacT.TransformPoint(kscFacPos) - anchor,
                                   kscFacT.rotation * kscFacRot, kscFacTan);
                return;
            }
            anchor = kscScc != null ? (Vector3d)kscScc.transform.position : (Vector3d)kscCt.position;
            to = new CamPose((Vector3d)kscCt.position - anchor, kscCt.rotation, kscHomeTan);
            Quaternion fr = BodyRotation(home);
            // The stored offsets are turned back by the body's current rotation and added to the
            // site.
            if (kscMenu)
                from = new CamPose(KscSite(home) + (Vector3d)(fr * (Vector3)kscOffB) - anchor, fr * kscRotB, kscTan);
            else if (kscAerial)
            {
                // keep the outgoing shot's place, re-aimed along the ray it had to the craft
                CamPose re = Shots.ReaimOnVessel((Vector3d)(fr * (Vector3)kscOffB), fr * kscRotB, kscRay, kscTan);
                Vector3d site = KscSite(home);
                from = new CamPose(site + re.Off - anchor, re.Rot, re.TanV);
            }
            else
            {
                Shot sB = new Shot { Mode = "ksc", Offset = (Vector3d)(fr * (Vector3)kscOffB),
                                     Rot = fr * kscRotB, TanV = kscTan };
                Vector3d site = KscSite(home);
                // The carried or solved shot is re-aimed at the site each frame, using kscSx for
                // the planet's screen position.
                CamPose fromV = Shots.Reaim(sB, site, home, kscSx, sB.TanV);
                from = new CamPose(site + fromV.Off - anchor, fromV.Rot, fromV.TanV);
            }
        }

        // Has the Space Center camera place itself now; a failure turns this off for good.
        private void SyncKscCamera()
        {
            // Once an invoke has failed, the camera is not placed again for the rest of the run.
            if (kscScc == null || SccUpdateTransform == null || sccSyncFailed) return;
            try { SccUpdateTransform.Invoke(kscScc, null); }
            catch (Exception e) { sccSyncFailed = true; Log.Warn("placing the Space Center camera: " + e.Message); }
        }

        // The menu's buttons and texts are 3D, so they stay visible behind the card; every active one
        // in the scene is switched off.
        private static void HideMenu()
        {
            int n = 0;
            try
            {
                Scene s = SceneManager.GetActiveScene();
                foreach (GameObject r in s.GetRootGameObjects())
                {
                    // Buttons are searched including inactive objects, but only ones active in
                    // themselves are switched off and counted.
                    foreach (TextProButton3D b in r.GetComponentsInChildren<TextProButton3D>(true))
                        if (b != null && b.gameObject.activeSelf) { b.gameObject.SetActive(false); n++; }
                    // Texts and canvases are searched only in active objects, and only enabled
                    // ones are turned off.
                    foreach (TMPro.TextMeshPro l in r.GetComponentsInChildren<TMPro.TextMeshPro>(false))
                        if (l != null && l.enabled) { l.enabled = false; n++; }
                    foreach (Canvas c in r.GetComponentsInChildren<Canvas>(false))
                        if (c != null && c.enabled) { c.enabled = false; n++; }
                }
            }
            catch (Exception e) { Log.Warn("hiding the menu: " + e.Message); }
            Log.Info("main menu hidden (" + n + " objects)");
        }

        // KSP's background music, watched while the card is up so the moment it stops gets logged.
        private static bool MusicPlaying()
        {
            try
            {
                MusicLogic m = MusicLogic.fetch;
                // Either of the two music sources playing counts as playing.
                return m != null && ((m.audio1 != null && m.audio1.isPlaying)
                                  || (m.audio2 != null && m.audio2.isPlaying));
            }
            catch { return false; }
        }
        private void WatchMusic()
        {
            // Logs once, and only if music was playing when the card came up.
            if (musicLogged || !musicWasPlaying) return;
            if (MusicPlaying()) return;
            musicLogged = true;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "the game's music stopped {0:F2} s into the card (time scale {1}, preloaded scene held: {2}, audio listener paused: {3})",
                Time.realtimeSinceStartup - clickAt, Time.timeScale, ScenePreload.Stalling, AudioListener.pause));
        }

        private void KscStep()
        {
            t += Tick();
            // Any loss of the rig, of the Space Center camera or of the scene ends the arrival.
            if (kscRig == null || kscCt == null || kscRig.Fc != FlightCamera.fetch
                || HighLogic.LoadedScene != GameScenes.SPACECENTER)
            { EndKsc("camera or scene gone"); return; }
            KeepHudOff();
            double hold = kind == Kind.SaveLoad ? S.saveHoldSeconds : S.establishSeconds;
            // wait for the Space Center view to be built (or give up on it), then hold before zooming down
            if (kscWarmDoneAt < 0
                && ((t >= S.warmUpSeconds && Settled())
                    || t > S.settleMaxSeconds * Speed()))
            {
                kscWarmDoneAt = t;
                Milestone(t > S.settleMaxSeconds * Speed() ? "Space Center view still busy, going on" : "Space Center view built");
            }
            // Settling starts after the warm-up and is skipped when live loading is off.
            if (kscWarmDoneAt >= 0 && kscSettledAt < 0
                && (Settled() || t > kscWarmDoneAt + S.settleMaxSeconds * Speed() || !S.liveLoading))
            {
                kscSettledAt = t;
                Milestone((t > kscWarmDoneAt + S.settleMaxSeconds * Speed()
                    ? "scene still busy, going on" : "scene settled")
                    + (logRepeatsIgnored > 0 ? " (" + logRepeatsIgnored + " repeated log lines not counted)" : ""));
            }
            // A skip key, Escape or a click after 0.5 s starts the zoom at once, marks both
            // milestones done, and caps the zoom at 2 s.
            if (retStart < 0 && t > 0.5
                && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0)))
            {
                if (kscWarmDoneAt < 0) kscWarmDoneAt = t;
                if (kscSettledAt < 0) kscSettledAt = t;
                retStart = t; retDur = Math.Min((double)S.zoomInSeconds, 2); PlanKsc();
            }
            else if (retStart < 0 && kscSettledAt >= 0 && t >= kscSettledAt + hold)
            {
                // After the hold, the zoom waits for a smooth count of 3, gives up 45 scaled
                // seconds later, or starts at once when live loading is off.
                if (smooth >= 3 || t > kscSettledAt + hold + 45 * Speed() || !S.liveLoading)
                {
                    Milestone("zoom down");
                    retStart = t; retDur = S.zoomInSeconds; PlanKsc();
                }
            }
            // The arrival ends once the zoom is over and the turn has settled, or at the latest 1
            // s after the zoom ends.
            if (retStart >= 0 && t >= retStart + retDur && (turn.Settled || t >= retStart + retDur + 1.0))
            { ReleaseKsc(); Cleanup(); }
            else KscApply(true);
        }
    }
}
