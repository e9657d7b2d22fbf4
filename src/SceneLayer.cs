/*
 * Keeps a camera and a screen-space canvas on a layer of their own, parked away from the scene, to
 * draw a frozen image over what the game's cameras draw. The one camera serves two uses.
 * BeginCapture attaches a command buffer that copies the finished frame into a render texture, and
 * TakeCapture reads that texture into a Texture2D and detaches everything. Show draws the canvas,
 * either over the live view or over a black clear. While a capture is pending, Show does nothing.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Seamless
{
    /// <summary>
    /// One layer with what has to sit in front of a transition: the camera
    /// that draws it and the canvas that holds the frozen image. The camera
    /// can also copy the frame that was just drawn into a texture.
    /// </summary>
    internal sealed class SceneLayer
    {
        /// <summary>
        /// A camera with a higher depth draws later, so this one draws on top of the cameras with
        /// lower depth.
        /// </summary>
        private const float Depth = 4.8f;
        /// <summary>
        /// This camera clears nothing and culls everything, so at this event the active target
        /// still holds what the cameras drawn before it left there.
        /// </summary>
        private const CameraEvent CopyEvent = CameraEvent.AfterForwardAlpha;
        private const int Layer = 14;
        /// <summary>
        /// Found by reflection; they stay null when the type is not found, and HdrOutput then
        /// reports false.
        /// </summary>
        private static readonly PropertyInfo HdrMain, HdrActive;

        private readonly GameObject root;
        private readonly Camera cam;
        private readonly Canvas canvas;
        private static readonly Vector3 Place = new Vector3(9000f, -9000f, 9000f);
        private CommandBuffer copy;
        private RenderTexture shot;

        static SceneLayer()
        {
            try
            {
                var h = Type.GetType("UnityEngine.HDROutputSettings, UnityEngine.CoreModule");
                if (h == null) return;
                HdrMain = h.GetProperty("main", BindingFlags.Public | BindingFlags.Static);
                HdrActive = h.GetProperty("active", BindingFlags.Public | BindingFlags.Instance);
            }
            catch { }
        }

        /// <summary>
        /// Whether the display is taking an HDR signal right now.
        /// </summary>
        internal static bool HdrOutput
        {
            get
            {
                try
                {
                    if (HdrMain == null || HdrActive == null) return false;
                    var m = HdrMain.GetValue(null, null);
                    return m != null && (bool)HdrActive.GetValue(m, null);
                }
                catch { return false; }
            }
        }

        internal SceneLayer(bool persistent)
        {
            root = new GameObject("SeamlessSceneLayer");
            // DontDestroyOnLoad keeps the layer alive across scene loads, so it can stay on screen
            // through the switch.
            if (persistent) UnityEngine.Object.DontDestroyOnLoad(root);
            root.layer = Layer;
            root.transform.position = Place;

            cam = root.AddComponent<Camera>();
            cam.depth = Depth;
            cam.clearFlags = CameraClearFlags.Nothing;
            cam.cullingMask = 0;                        // nothing under it draws
            cam.orthographic = true;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 10f;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            // The camera and canvas stay disabled until Show or BeginCapture turns them on.
            cam.enabled = false;

            var go = new GameObject("FrozenCanvas", typeof(RectTransform));
            go.layer = Layer;
            go.transform.SetParent(root.transform, false);
            canvas = go.AddComponent<Canvas>();
            // With planeDistance 1, the canvas sits inside the camera's 0.1 to 10 clip range.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 1f;
            canvas.enabled = false;
        }

        /// <summary>
        /// Images parented here appear on the canvas only after Adopt, because the camera's mask
        /// admits just this one layer.
        /// </summary>
        internal Transform Parent { get { return canvas.transform; } }

        // Puts an image on the layer so the layer's camera draws it.
        internal void Adopt(GameObject image)
        {
            image.layer = Layer;
        }

        // Copies what was drawn this frame into a texture, to be read by
        // TakeCapture.
        internal void BeginCapture()
        {
            try
            {
                // Any earlier capture is dropped first, so there is never more than one texture
                // and one command buffer.
                EndCapture();
                // Sized to the screen at the time of the call, with no depth buffer.
                shot = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                shot.name = "Seamless frozen frame";
                shot.filterMode = FilterMode.Point;
                shot.Create();
                copy = new CommandBuffer { name = "Seamless frozen frame" };
                copy.Blit(BuiltinRenderTextureType.CurrentActive, shot);
                cam.AddCommandBuffer(CopyEvent, copy);
                cam.clearFlags = CameraClearFlags.Nothing;
                cam.cullingMask = 0;
                // The command buffer runs only while the camera is enabled; with the mask at 0,
                // the camera itself adds nothing to the frame.
                cam.enabled = true;
            }
            catch (Exception e)
            {
                Log.Warn("3D picture capture not started: " + e.Message);
                EndCapture();
            }
        }

        internal Texture2D TakeCapture()
        {
            // Null when BeginCapture was not called or failed.
            if (shot == null) return null;
            var prev = RenderTexture.active;
            try
            {
                var t = new Texture2D(shot.width, shot.height, TextureFormat.RGBA32, false);
                RenderTexture.active = shot;
                // ReadPixels reads from the active render texture, so shot is made active here and
                // the previous target is put back in finally.
                t.ReadPixels(new Rect(0, 0, shot.width, shot.height), 0, 0, false);
                return t;
            }
            catch (Exception e) { Log.Warn("3D picture capture: " + e.Message); return null; }
            finally
            {
                RenderTexture.active = prev;
                // The capture is used once: the texture and command buffer are released whether
                // the read worked or not.
                EndCapture();
            }
        }

        private void EndCapture()
        {
            if (copy != null)
            {
                try { cam.RemoveCommandBuffer(CopyEvent, copy); } catch { }
                copy.Release(); copy = null;
            }
            if (shot != null)
            {
                shot.Release(); UnityEngine.Object.Destroy(shot); shot = null;
            }
            cam.enabled = false;
        }

        internal void Show(bool visible, bool opaque)
        {
            // The camera's flags, mask and enabled state belong to the capture until TakeCapture
            // or Destroy ends it.
            if (copy != null) return;   // capturing
            canvas.enabled = visible;
            cam.cullingMask = visible ? (1 << Layer) : 0;
            // Opaque clears to black before the canvas is drawn, hiding the live scene completely;
            // otherwise the canvas is drawn over the scene.
            cam.clearFlags = visible && opaque
                ? CameraClearFlags.SolidColor
                : CameraClearFlags.Nothing;
            cam.backgroundColor = Color.black;
            cam.enabled = visible;
        }

        internal void Destroy()
        {
            try { EndCapture(); } catch { }
            if (root != null) UnityEngine.Object.Destroy(root);
        }
    }
}
