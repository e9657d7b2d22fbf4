/*
 * Stand-in for the game's map overlays and interface, written for this plug-in: the orbit
 * renderers with their draw settings and lines, the patched-conic renderers, the CommNet line
 * view, the map view flag, the UI master and the game's font. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vectrosity;

public class OrbitRendererBase : MonoBehaviour
{
    public enum DrawMode { OFF, REDRAW_ONLY, REDRAW_AND_FOLLOW, REDRAW_AND_RECALCULATE }
    public enum DrawIcons { NONE, OBJ, OBJ_PE_AP, ALL }

    public DrawMode drawMode = DrawMode.REDRAW_AND_RECALCULATE;
    public DrawIcons drawIcons = DrawIcons.ALL;
    public bool drawNodes = true;
    public VectorLine OrbitLine;
}

public class PatchRendering
{
    public VectorLine line;

    /// <summary>
    /// This stub only drops the reference to the line, unlike the game, which also destroys the
    /// Vectrosity line.
    /// </summary>
    public void DestroyVector() { line = null; }
}

public class PatchedConicRenderer : MonoBehaviour
{
    public List<PatchRendering> patchRenders;
    public List<PatchRendering> flightPlanRenders;
}

public static class MapView
{
    public static bool MapIsEnabled;

    /// <summary>
    /// This stub only clears the flag, unlike the game, which also switches the camera back to the
    /// flight view.
    /// </summary>
    public static void ExitMapView() { MapIsEnabled = false; }
}

public static class UISkinManager
{
    /// <summary>The game's TextMesh Pro face.</summary>
    public static TMPro.TMP_FontAsset TMPFont;
}

namespace CommNet
{
    public class CommNetUI : MonoBehaviour
    {
        public static CommNetUI Instance;
        private bool isShown;

        public VectorLine Line;

        protected virtual void Awake() { Instance = this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

        public void Show() { isShown = true; }
        public void Hide() { isShown = false; }
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance;
        public Canvas mainCanvas, appCanvas;
        public Camera uiCamera;

        public bool IsUIShowing { get; private set; } = true;

        protected virtual void Awake() { Instance = this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowUI() { IsUIShowing = true; SetCanvases(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideUI() { IsUIShowing = false; SetCanvases(false); }

        private void SetCanvases(bool on)
        {
            if (uiCamera != null) uiCamera.enabled = on;
            if (mainCanvas != null) mainCanvas.enabled = on;
            if (appCanvas != null) appCanvas.enabled = on;
        }
    }
}
