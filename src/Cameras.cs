/*
 * Declares the contract for anything that moves the camera through a transition, and the per-frame
 * overlay geometry. A driver is claimed with Take, reports its pose against an anchor with
 * Current, and is given one Apply per frame with position, rotation and weights. It gives the
 * camera up with Leave. TakenAway lets it report that something else claimed the camera.
 */
using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// Anything that can carry the camera toward a target pose, one frame at a time.
    /// </summary>
    internal interface ICamDriver
    {
        /// <summary>
        /// Called when the camera is taken away from the driver.
        /// </summary>
        Action TakenAway { get; set; }

        /// <summary>
        /// Gain authority over the camera for the run, keeping its current position.
        /// </summary>
        void Take();

        /// <summary>The current position and rotation relative to the anchor.</summary>
        CamPose Current(Vector3d anchor);

        /// <summary>Write one frame of the carrying move.</summary>
        void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight);

        /// <summary>Release the camera; the scene's own next frame owns it.</summary>
        void Leave();
    }

    /// <summary>One frame of the overlay's geometry.</summary>
    internal struct OverlayFrame
    {
        public float Bars;
        public bool PlanetOnScreen;
        public Vector2 Planet;
        public float PlanetRadius;
        public float Line;
        public float TitleAlpha, DetailAlpha;
        public bool MarkerOnScreen;
        public Vector2 Marker;
        public float MarkerAlpha;
        public bool LowerThird;
        public float FrozenAlpha;
        public float FrozenZoom;
        public Vector2 FrozenPivot;
    }
}
