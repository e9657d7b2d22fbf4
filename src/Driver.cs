/*
 * Two camera drivers share ICamDriver: one does nothing, and the other takes over the map screen's
 * PlanetariumCamera. The rig is used in order: Take once, Apply each frame, then Leave once. Take
 * disables the game camera, hides the orbit lines and clears the scaled camera's target. Leave
 * puts back the field of view, skybox and target it saved.
 */
using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// A driver that moves nothing and reports an identity pose.
    /// </summary>
    internal sealed class NullDriver : ICamDriver
    {
        public Action TakenAway { get; set; }
        public void Take() { }
        /// <summary>
        /// A tanV of 1 stands for a 90 degree vertical field of view, since 2·atan(1) is 90
        /// degrees.
        /// </summary>
        public CamPose Current(Vector3d anchor) { return new CamPose(Vector3d.zero, Quaternion.identity, 1); }
        public void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight) { }
        public void Leave() { }
    }

    /// <summary>
    /// The map screen's driver: drives the game's PlanetariumCamera directly. It writes the camera's
    /// own position, rotation and fieldOfView, dims the skybox, and restores all of them on leave.
    /// </summary>
    internal sealed class PlanetariumRig : ICamDriver
    {
        public Action TakenAway { get; set; }

        public PlanetariumRig(Settings s, PlanetariumCamera pc)
        {
            S = s;
            this.pc = pc;
            cam = pc.GetComponent<Camera>();
            // Falls back to 60 degrees when the object has no Camera.
            origFov = cam != null ? cam.fieldOfView : 60f;

            // The skybox's brightness, scaled while the rig leads and restored on leave.
            galaxy = GalaxyCubeControl.Instance;
            // The unscaled colour is kept so Apply always scales from it, and brightness never
            // compounds across frames.
            if (galaxy != null) galaxyMax = galaxy.maxGalaxyColor;
        }

        private readonly PlanetariumCamera pc;

        private readonly Settings S;
        private readonly Camera cam;
        private readonly float origFov;
        private readonly GalaxyCubeControl galaxy;
        private readonly Color galaxyMax;
        private Transform prevScaledTarget;
        /// <summary>
        /// These flags make Take and Leave run at most once, and let Leave restore the target only
        /// after Take ran.
        /// </summary>
        private bool taken, left;
        /// <summary>
        /// A value of -1 means no skybox field of view was saved, so Leave leaves that camera
        /// alone.
        /// </summary>
        private float prevGalaxyFov = -1f;

        private OrbitLines lines;

        public void Take()
        {
            if (taken) return;
            taken = true;

            // The rig owns the pose explicitly from here.
            pc.enabled = false;
            lines = OrbitLines.Hide();

            // Null the scaled camera's target for the duration; restored on leave.
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc != null)
            {
                prevScaledTarget = sc.tgtRef;
                sc.tgtRef = null;
                if (sc.galaxyCamera != null) prevGalaxyFov = sc.galaxyCamera.fieldOfView;
            }
        }

        public CamPose Current(Vector3d anchor)
        {
            Vector3d pos = ScaledSpace.ScaledToLocalSpace((Vector3d)pc.transform.position);
            float fov = cam != null ? cam.fieldOfView : origFov;
            // Gives the tangent of half the vertical field of view; 60 degrees gives tan 30° ≈
            // 0.577.
            return new CamPose(pos - anchor, pc.transform.rotation, Math.Tan(fov * 0.5 * Math.PI / 180.0));
        }

        public void Apply(Vector3d camPos, Quaternion rot, double tanV, double skyWeight)
        {
            try { if (lines != null) lines.Keep(); } catch { }

            pc.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(camPos);
            pc.transform.rotation = rot;
            // This reverses the conversion in Current, so tanV 0.577 becomes 60 degrees.
            float fov = (float)(2 * Math.Atan(tanV) * 180.0 / Math.PI);
            if (cam != null) cam.fieldOfView = fov;

            // The skybox camera never narrows below the configured minimum.
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc != null && sc.galaxyCamera != null)
                sc.galaxyCamera.fieldOfView = Mathf.Max(fov, Mathf.Min(S.skyboxMinFov, origFov));

            if (galaxy != null)
            {
                // A skyWeight of 0 keeps full brightness. With a weight of 0.5 and a brightness of
                // 0.2, k is 0.6; alpha stays unscaled.
                float k = Mathf.Lerp(1f, S.skyboxBrightness, Mathf.Clamp01((float)skyWeight));
                galaxy.maxGalaxyColor = new Color(galaxyMax.r * k, galaxyMax.g * k, galaxyMax.b * k, galaxyMax.a);
            }
        }

        public void Leave()
        {
            if (left) return;
            left = true;
            // If a restore step throws, the steps after it are skipped and only a warning is
            // logged.
            try
            {
                if (cam != null) cam.fieldOfView = origFov;
                ScaledCamera sc = ScaledCamera.Instance;
                if (sc != null)
                {
                    if (sc.galaxyCamera != null && prevGalaxyFov > 0f) sc.galaxyCamera.fieldOfView = prevGalaxyFov;
                    // Only sets the target back if nothing else has assigned one since Take.
                    if (taken && sc.tgtRef == null) sc.tgtRef = prevScaledTarget;
                }
                if (galaxy != null) galaxy.maxGalaxyColor = galaxyMax;
                if (pc != null) pc.enabled = true;
                if (lines != null)
                {
                    lines.Restore();
                    lines = null;
                }
            }
            catch (Exception e)
            {
                Log.Warn("planetarium camera restore: " + e.Message);
            }
        }
    }
}
