using System;
using System.Reflection;
using UnityEngine;

namespace Seamless
{
    // One camera pose: positions relative to an anchor near the vessel (rebasing keeps the
    // float math out of the way), a world rotation, and the tangent of half the vertical
    // fov. Blends run in log space so a wide view slides into a close one instead of
    // crossing the middle at half size.
    internal struct CamPose
    {
        public Vector3d Off;
        public Quaternion Rot;
        public double TanV;

        public CamPose(Vector3d off, Quaternion rot, double tanV)
        {
            Off = off;
            Rot = rot;
            TanV = tanV;
        }

        public static CamPose Blend(CamPose a, CamPose b, double s)
        {
            // Distances are floored at 0.5 m so the log stays finite and the direction division is
            // defined. Length and angle blend separately: 100 m to 10,000 m at s = 0.5 gives 1,000
            // m, not 5,050 m.
            double da = Math.Max(0.5, a.Off.magnitude);
            double db = Math.Max(0.5, b.Off.magnitude);
            double dist = Math.Exp(Lerp(Math.Log(da), Math.Log(db), s));
            Vector3d dir = (Vector3d)Vector3.Slerp((Vector3)(a.Off / da), (Vector3)(b.Off / db), (float)s).normalized;
            return new CamPose(dir * dist, Quaternion.Slerp(a.Rot, b.Rot, (float)s),
                Math.Exp(Lerp(Math.Log(a.TanV), Math.Log(b.TanV), s)));
        }

        private static double Lerp(double a, double b, double s) { return a + (b - a) * s; }
    }

    internal sealed class CameraRig : ICamDriver
    {
        public readonly FlightCamera Fc;
        public readonly float OrigFov;

        private readonly Settings S;
        private Callback prevAbort;
        private bool taken;
        private bool released;

        // Called when stock ends the external control of the camera; the handler the
        // game had before is called after it.
        public Action TakenAway { get; set; }

        public void Leave()
        {
            if (HandBackOnLeave) HandBack();
            else Release();
        }

        public void Release()
        {
            // Release and HandBack share this flag, so only the first of them runs. Retake clears
            // it.
            if (released) return;
            released = true;
            try
            {
                if (Fc != null)
                {
                    // Delegates compare by target and method, so this matches only while our own
                    // handler is still installed. A handler set by someone else since then is left
                    // in place.
                    if (Fc.AbortExternalControl == new Callback(OnAbort))
                        Fc.AbortExternalControl = prevAbort;
                    Fc.SetFoV(OrigFov);
                }
            }
            catch (Exception e) { Log.Warn("camera release: " + e.Message); }
            try { if (taken) RestoreScaledTarget(); } catch { }
            RestoreSky();
        }
        public bool HandBackOnLeave = true;

        public CameraRig(Settings s, FlightCamera fc)
        {
            S = s;
            Fc = fc;
            // The fov at construction is what Release and HandBack restore; the sky colour below
            // is kept for the same purpose.
            OrigFov = fc.FieldOfView;
            galaxy = GalaxyCubeControl.Instance;
            if (galaxy != null) galaxyMax = galaxy.maxGalaxyColor;
        }

        // Sets the camera's frame of reference to the one its mode calls for, with no blend
        // left running. Returns the change made, or null when nothing changed.
        public static string SnapFrame(FlightCamera fc, Vessel v)
        {
            if (fc == null || v == null) return null;
            try
            {
                // Starts from the current frame, so modes other than AUTO, FREE and ORBITAL keep
                // theirs. The same holds for auto modes other than ORBITAL and FREE.
                FoRModes autoFor = fc.FoRMode, now;
                switch (fc.mode)
                {
                    case FlightCamera.Modes.AUTO:
                        FlightCamera.Modes auto = FlightCamera.GetAutoModeForVessel(v);
                        fc.autoMode = auto;
                        if (auto == FlightCamera.Modes.ORBITAL) autoFor = FoRModes.OBT_ABS;
                        else if (auto == FlightCamera.Modes.FREE) autoFor = FoRModes.SRF_NORTH;
                        break;
                    case FlightCamera.Modes.FREE: autoFor = FoRModes.SRF_NORTH; break;
                    case FlightCamera.Modes.ORBITAL: autoFor = FoRModes.OBT_ABS; break;
                }
                now = fc.FoRMode;
                fc.FoRMode = autoFor;
                Quaternion fr = FlightGlobals.GetFoR(autoFor);
                // The private current, target and last frames are all set, and the blend factor is
                // forced to 1, so nothing keeps easing. Each is skipped when its field is not
                // found.
                if (FoRField != null) FoRField.SetValue(fc, fr);
                if (TgtFoRField != null) TgtFoRField.SetValue(fc, fr);
                if (LastFoRField != null) LastFoRField.SetValue(fc, fr);
                if (FoRLerpField != null) FoRLerpField.SetValue(fc, 1f);
                return now != autoFor ? now + " -> " + autoFor : null;
            }
            catch (Exception e) { Log.Warn("camera frame: " + e.Message); return null; }
        }

        private static readonly System.Reflection.FieldInfo OffsetHdgField =
            typeof(FlightCamera).GetField("offsetHdg", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo OffsetPitchField =
            typeof(FlightCamera).GetField("offsetPitch", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private GalaxyCubeControl galaxy;
        private Color galaxyMax;
        private Transform prevScaledTarget;
        private static readonly BindingFlags AnyInst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly System.Reflection.FieldInfo FoRField = typeof(FlightCamera).GetField("frameOfReference", AnyInst);
        private static readonly System.Reflection.FieldInfo TgtFoRField = typeof(FlightCamera).GetField("tgtFoR", AnyInst);
        private static readonly System.Reflection.FieldInfo LastFoRField = typeof(FlightCamera).GetField("lastFoR", AnyInst);
        private static readonly System.Reflection.FieldInfo FoRLerpField = typeof(FlightCamera).GetField("FoRlerp", AnyInst);

        public static double Aspect { get { return Screen.width / (double)Math.Max(1, Screen.height); } }

        public void Take()
        {
            if (taken) return;
            taken = true;
            Fc.DeactivateUpdate();
            // The prior abort handler is saved before ours goes in, so OnAbort can chain to it.
            prevAbort = Fc.AbortExternalControl;
            Fc.AbortExternalControl = new Callback(OnAbort);
            // Stock drives the sky camera from its target reference. Clearing it keeps the
            // game from re-deriving the sky pose each frame for as long as Seamless holds
            // the camera.
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc != null)
            {
                prevScaledTarget = sc.tgtRef;
                sc.tgtRef = null;
            }
        }

        // Takes the camera again after a release; Take alone returns early once taken.
        public void Retake()
        {
            taken = false;
            released = false;
            Take();
        }

        private void RestoreScaledTarget()
        {
            ScaledCamera sc = ScaledCamera.Instance;
            // Only runs while the target is still cleared, so one set meanwhile is kept. Without a
            // saved target, the flight camera is used.
            if (sc != null && sc.tgtRef == null)
                sc.tgtRef = prevScaledTarget != null ? prevScaledTarget : (Fc != null ? Fc.transform : null);
        }

        private void OnAbort()
        {
            // Copied first: TakenAway may retake the camera, and Take would overwrite prevAbort
            // with our own handler.
            Callback previous = prevAbort;
            if (TakenAway != null) TakenAway();
            if (previous != null) previous();
        }

        public Vector3d Anchor(Vessel fallback)
        {
            Transform pivot = Fc.GetPivot();
            if (pivot != null) return pivot.position;
            return fallback != null ? fallback.CoMD : Vector3d.zero;
        }

        public CamPose Current(Vector3d anchor)
        {
            float fov = Fc.mainCamera != null ? Fc.mainCamera.fieldOfView : OrigFov;
            return new CamPose(
                (Vector3d)Fc.transform.position - anchor,
                Fc.transform.rotation,
                Math.Tan(fov * 0.5 * Math.PI / 180.0));
        }

        // Where stock puts the camera: behind the focus part, looking along the pivot,
        // with the camera's heading and pitch offsets applied.
        public CamPose Home()
        {
            Quaternion pivot = PivotRotation();
            Quaternion camRot = pivot;
            float ohdg = ReadFloat(OffsetHdgField);
            float opitch = ReadFloat(OffsetPitchField);
            // The offsets are in radians. Heading turns about the pivot's up axis, pitch about the
            // camera's own right axis.
            if (ohdg != 0f) camRot = Quaternion.AngleAxis(ohdg * Mathf.Rad2Deg, pivot * Vector3.up) * camRot;
            if (opitch != 0f) camRot = camRot * Quaternion.AngleAxis(opitch * Mathf.Rad2Deg, Vector3.right);
            return new CamPose(
                (Vector3d)(pivot * (Vector3.back * Fc.Distance)),
                camRot,
                Math.Tan(OrigFov * 0.5 * Math.PI / 180.0));
        }

        // The pivot's rotation from the frame of reference, the camera heading and pitch.
        private Quaternion PivotRotation()
        {
            return FlightGlobals.GetFoR(Fc.FoRMode)
                * Quaternion.AngleAxis(Fc.camHdg * Mathf.Rad2Deg, Vector3.up)
                * Quaternion.AngleAxis(Fc.camPitch * Mathf.Rad2Deg, Vector3.right);
        }

        private float ReadFloat(System.Reflection.FieldInfo f)
        {
            if (f == null) return 0f;
            try { return (float)f.GetValue(Fc); } catch { return 0f; }
        }

        // Wide views of a big body pass through its surface otherwise. The camera is kept
        // at least half the anchor's altitude above the surface.
        public static Vector3d ClampAltitude(Vector3d cam, Vector3d anchor, CelestialBody body)
        {
            Vector3d bc = body.position;
            double gap = (anchor - bc).magnitude;
            // For a 600 km radius and an anchor 100 km up, the floor is 650 km from the centre.
            double min = body.Radius + 0.5 * Math.Max(0, gap - body.Radius);
            Vector3d d = cam - bc;
            double dist = d.magnitude;
            // A camera within a metre of the centre has no usable direction and is left as it is.
            if (dist < min && dist > 1.0)
                return bc + d * (min / dist);
            return cam;
        }

        public void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight)
        {
            Transform xf = Fc.transform;
            xf.position = (Vector3)cam;
            xf.rotation = rot;
            float fov = (float)(2.0 * Math.Atan(tanV) * 180.0 / Math.PI);
            Fc.SetFoV(fov);

            ScaledCamera sc = ScaledCamera.Instance;
            if (sc != null)
            {
                sc.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(cam);
                sc.transform.localRotation = rot;
                // The galaxy camera keeps a minimum field of view, so the sky is not
                // magnified along with a narrowing camera.
                float sky = Mathf.Max(fov, Mathf.Min(S.skyboxMinFov, OrigFov));
                if (sc.galaxyCamera != null && sky > fov) sc.galaxyCamera.fieldOfView = sky;
            }
            if (galaxy != null)
            {
                // Sky weight 0 keeps stock brightness and 1 applies skyboxBrightness. Alpha is
                // untouched.
                float sb = Mathf.Lerp(1f, S.skyboxBrightness, Mathf.Clamp01((float)skyWeight));
                galaxy.maxGalaxyColor = new Color(galaxyMax.r * sb, galaxyMax.g * sb, galaxyMax.b * sb, galaxyMax.a);
            }
        }

        public void HandBack()
        {
            if (released) return;
            released = true;
            try
            {
                if (Fc != null)
                {
                    if (Fc.AbortExternalControl == new Callback(OnAbort))
                        Fc.AbortExternalControl = prevAbort;
                    // The frame is snapped first because PivotRotation reads the FoRMode set here.
                    SnapFrame(Fc, FlightGlobals.ActiveVessel);
                    Transform piv = Fc.GetPivot();
                    if (piv != null) piv.rotation = PivotRotation();
                    // The camera goes back where stock keeps it under the pivot: Distance straight
                    // back, unrotated.
                    Fc.transform.localPosition = Vector3.back * Fc.Distance;
                    Fc.transform.localRotation = Quaternion.identity;
                    Fc.SetFoV(OrigFov);
                }
            }
            catch (Exception e) { Log.Warn("camera hand-back: " + e.Message); }
            // In its own try, so stock control resumes even when the pose reset failed.
            try { if (Fc != null) Fc.ActivateUpdate(); } catch { }
            try { if (taken) RestoreScaledTarget(); } catch { }
            RestoreSky();
        }

        public void RestoreSky()
        {
            try { if (galaxy != null) galaxy.maxGalaxyColor = galaxyMax; } catch { }
        }

        public static bool ProjectSphere(Vector3d cam, Quaternion rot, double tanV,
            Vector3d centre, double radius, out Vector2 screen, out float radiusPx)
        {
            screen = Vector2.zero;
            radiusPx = 0f;
            float sw = Screen.width, sh = Screen.height;
            Vector3d d = centre - cam;
            double dist = d.magnitude;
            if (dist <= radius) return false;
            Vector3 local = Quaternion.Inverse(rot) * (Vector3)(d / dist);
            if (local.z <= 0.01f) return false;
            double tanH = tanV * Aspect;
            double nx = local.x / (local.z * tanH), ny = local.y / (local.z * tanV);
            double ang = Math.Asin(radius / dist);
            screen = new Vector2((float)((nx + 1.0) * 0.5 * sw), (float)((ny + 1.0) * 0.5 * sh));
            // The sphere's angular radius, turned into pixels on the same vertical scale.
            radiusPx = (float)(Math.Tan(ang) / (local.z * tanV) * 0.5 * sh);
            // True while the centre is within 1.5 half-screens, so a large body just off the edge
            // still counts. The outputs are filled either way.
            return Math.Abs(nx) < 1.5 && Math.Abs(ny) < 1.5;
        }

        public static bool ProjectMarker(Vector3d cam, Quaternion rot, double tanV,
            Vector3d vesselPos, double vesselSize, CelestialBody body, double barFraction,
            out Vector2 screen)
        {
            float unused;
            return ProjectMarker(cam, rot, tanV, vesselPos, vesselSize, body, barFraction, out screen, out unused);
        }

        // The fade is 1 while the vessel is at most a pixel across on screen and falls to 0
        // as it grows to two and a half pixels, where the vessel itself can be seen.
        public static bool ProjectMarker(Vector3d cam, Quaternion rot, double tanV,
            Vector3d vesselPos, double vesselSize, CelestialBody body, double barFraction,
            out Vector2 screen, out float fade)
        {
            screen = Vector2.zero;
            fade = 0f;
            float sw = Screen.width, sh = Screen.height;
            Vector3d d = vesselPos - cam;
            double dist = d.magnitude;
            if (dist < 0.001) return false;
            Vector3 local = Quaternion.Inverse(rot) * (Vector3)(d / dist);
            if (local.z <= 0.01f) return false;
            // Apparent size in pixels: a 20 m vessel 100 km ahead, with tanV 0.577 and 1080 rows,
            // gives about 0.19 px.
            double angPx = (vesselSize / Math.Max(1.0, dist * local.z)) / (2.0 * tanV) * sh;
            // A vessel already large on screen needs no marker.
            if (angPx >= 10.0) return false;
            // The body between camera and vessel hides the marker.
            if (Occluded(cam, d, dist, body.position, body.Radius)) return false;
            double t = Math.Max(0.0, Math.Min(1.0, (angPx - 1.0) / 1.5));
            // Smoothstep: 1.75 px gives t = 0.5 and a fade of 0.5.
            fade = (float)(1.0 - t * t * (3.0 - 2.0 * t));
            double tanH = tanV * Aspect;
            double nx = local.x / (local.z * tanH), ny = local.y / (local.z * tanV);
            // Leaves room for bars of barFraction at top and bottom plus a margin: 0.1 gives 0.76.
            double lim = 1.0 - 2.0 * barFraction - 0.04;
            screen = new Vector2((float)((nx + 1.0) * 0.5 * sw), (float)((ny + 1.0) * 0.5 * sh));
            return Math.Abs(nx) < 0.95 && Math.Abs(ny) < lim;
        }

        // Ray-sphere test, camera to vessel, against the body's full radius. `toVessel` is the
        // unnormalised camera-to-vessel direction the caller already has; `vd` its length.
        private static bool Occluded(Vector3d cam, Vector3d toVessel, double vd, Vector3d P, double R)
        {
            Vector3d u = toVessel / vd;
            Vector3d f = cam - P;
            double b = Vector3d.Dot(f, u);
            double c = f.sqrMagnitude - R * R;
            double disc = b * b - c;
            if (disc < 0) return false; // the ray misses the body outright
            // Nearest hit along the ray. A camera inside the sphere gives a negative t and is
            // never occluded.
            double t = -b - Math.Sqrt(disc);
            return t > 0 && t < vd;
        }
    }
}
