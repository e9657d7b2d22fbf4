/*
 * Carries one frame's overlay values (bar and text fades, the frozen image's fade, zoom and pivot,
 * and where the planet and marker sit on screen), which Transitions fills each frame and passes to
 * overlay.Apply.
 */
using UnityEngine;

namespace Seamless
{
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
