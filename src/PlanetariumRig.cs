/*
 * Takes the map camera away from its own controller for the length of a transition, places it each
 * frame from a pose given in local space, and hands it back. Take records the scaled camera's
 * target and the galaxy camera's field of view before anything is changed, and Leave puts back
 * those values and the ones the constructor read. Current and Apply use the same pose form, so a
 * pose read with Current and passed to Apply leaves the camera where it was. Take and Leave each
 * take effect once only, guarded by their flags.
 */
using System;
using UnityEngine;
using Math = System.Math;

namespace Seamless
{
    /// <summary>
    /// Drives the planetarium camera during a transition: it takes the camera
    /// over, hides the orbit lines, moves the camera and sets its field of view
    /// and the sky, and gives everything back afterwards.
    /// </summary>
    internal sealed class PlanetariumRig : ICamDriver
    {
        private readonly Settings S;
        private readonly PlanetariumCamera pc;
        private readonly Camera cam;
        private readonly float origFov;
        private readonly GalaxyCubeControl galaxy;
        /// <summary>
        /// Galaxy colour read at construction; Apply always scales from this and never from the
        /// current colour, so the dimming of one frame does not add to the next.
        /// </summary>
        private readonly Color galaxyMax;
        private Transform prevScaledTarget;
        private bool taken, left;
        private OrbitLines lines;
        public Action TakenAway { get; set; }
        /// <summary>
        /// Stays -1 when Take found no galaxy camera, and Leave then leaves that camera's field of
        /// view alone.
        /// </summary>
        private float prevGalaxyFov = -1;

        public PlanetariumRig(Settings s, PlanetariumCamera pc)
        {
            S = s; this.pc = pc;
            cam = pc.GetComponent<Camera>();
            origFov = cam != null ? cam.fieldOfView : 60f;
            galaxy = GalaxyCubeControl.Instance;
            if (galaxy != null) galaxyMax = galaxy.maxGalaxyColor;
        }

        public void Take()
        {
            if (taken) return;
            taken = true;
            pc.enabled = false;
            lines = OrbitLines.Hide();
            var sc = ScaledCamera.Instance;
            if (sc != null)
            {
                prevScaledTarget = sc.tgtRef;
                sc.tgtRef = null;
                if (sc.galaxyCamera != null) prevGalaxyFov = sc.galaxyCamera.fieldOfView;
            }
        }

        public CamPose Current(Vector3d anchor)
        {
            // The position is made relative to anchor in local space; the third value is the
            // tangent of half the vertical field of view, e.g. 60 degrees gives tan 30 ≈ 0.577.
            Vector3d local = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
            float f = cam != null ? cam.fieldOfView : origFov;
            return new CamPose(local - anchor, pc.transform.rotation,
                               Math.Tan(f * 0.5 * Math.PI / 180.0));
        }

        public void Apply(Vector3d camPos, Quaternion rot, double tanV, double skyWeight)
        {
            // Keep the hidden orbit lines hidden while the camera is driven.
            try { if (lines != null) lines.Keep(); } catch { }
            pc.transform.position = ScaledSpace.LocalToScaledSpace(camPos);
            pc.transform.rotation = rot;
            float fov = (float)(2.0 * Math.Atan(tanV) * 180.0 / Math.PI);
            if (cam != null) cam.fieldOfView = fov;
            var sc = ScaledCamera.Instance;
            if (sc != null && sc.galaxyCamera != null)
                sc.galaxyCamera.fieldOfView = Mathf.Max(fov, Mathf.Min(S.skyboxMinFov, origFov));
            if (galaxy != null)
            {
                // skyWeight 0 keeps full brightness and 1 gives S.skyboxBrightness; e.g. 0.5 with
                // a brightness of 0.2 scales red, green and blue by 0.6, leaving alpha untouched.
                float f = Mathf.Lerp(1f, S.skyboxBrightness, Mathf.Clamp01((float)skyWeight));
                galaxy.maxGalaxyColor = new Color(galaxyMax.r*f, galaxyMax.g*f, galaxyMax.b*f, galaxyMax.a);
            }
        }

        public void Leave()
        {
            if (left) return;
            left = true;
            try
            {
                if (cam != null) cam.fieldOfView = origFov;
                var sc = ScaledCamera.Instance;
                if (sc != null)
                {
                    if (sc.galaxyCamera != null && prevGalaxyFov > 0) sc.galaxyCamera.fieldOfView = prevGalaxyFov;
                    // The target is put back only if Take ran and the target is still empty, so a
                    // target set by other code in the meantime is kept.
                    if (taken && sc.tgtRef == null) sc.tgtRef = prevScaledTarget;
                }
                if (galaxy != null) galaxy.maxGalaxyColor = galaxyMax;
                if (pc != null) pc.enabled = true;
                if (lines != null) { lines.Restore(); lines = null; }
            }
            catch (Exception e) { Log.Warn("planetarium camera restore: " + e.Message); }
        }
    }
}
