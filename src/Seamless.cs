/*
 * Declares shared types: an assembly version constant, a camera-driver contract with take, query,
 * apply and leave operations plus a settable callback, and a struct of per-frame overlay values.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using HarmonyLib;

namespace Seamless
{
    public static class AssemblyInfo
    {
        public const string Version = "1.0.0.0";
    }

    internal interface ICamDriver
    {
        Action TakenAway { get; set; }
        void Take();
        CamPose Current(Vector3d anchor);
        void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight);
        void Leave();
    }

    /// <summary>
    /// A mutable struct, so each assignment copies it and changing a field on a copy leaves the
    /// original untouched.
    /// </summary>
    internal struct OverlayFrame
    {
        public float Bars;
        public bool PlanetOnScreen;
        public Vector2 Planet;
        public float PlanetRadius;
        public float Line;
        public float TitleAlpha;
        public float DetailAlpha;
        public bool MarkerOnScreen;
        public Vector2 Marker;
        public float MarkerAlpha;
        public bool LowerThird;
        public float FrozenAlpha;
        public float FrozenZoom;
        public Vector2 FrozenPivot;
    }
}
