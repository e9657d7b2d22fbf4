/*
 * Builds a disabled orthographic camera with a screen-space canvas, all on one layer at a distant
 * point, and uses it in two exclusive modes. For a capture, BeginCapture attaches a command buffer
 * that blits the active render target into a new screen-sized texture. After a frame has rendered,
 * TakeCapture reads that texture back into a Texture2D and EndCapture removes the buffer, frees
 * the texture and disables the camera. For display, Show enables the canvas and sets the camera's
 * culling mask to the layer, clearing to black first when asked. Show does nothing while a capture
 * buffer exists.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Seamless
{
    /// <summary>
    /// A tiny standalone layer: a camera and a canvas held far from the game. It can grab the finished frame into a texture,
    /// and it can show images adopted onto its canvas over the game.
    /// </summary>
    internal sealed class SceneLayer
    {
        /// <summary>
        /// Cameras render in ascending depth order, so this one draws, and runs its copy, after
        /// enabled cameras with a lower depth.
        /// </summary>
        private const float Depth = 4.8f;
        /// <summary>
        /// Shared by the root, the canvas and adopted images; Show turns it into the culling mask 1
        /// &lt;&lt; 14 = 16384.
        /// </summary>
        private const int Layer = 14;
        /// <summary>
        /// During a capture this camera culls nothing and clears nothing, so at this point the
        /// active target still holds what earlier cameras drew.
        /// </summary>
        private const CameraEvent CopyEvent = CameraEvent.AfterForwardAlpha;
        private static readonly Vector3 Place = new Vector3(9000f, -9000f, 9000f);

        private static readonly PropertyInfo HdrMain;
        private static readonly PropertyInfo HdrActive;

        /// <summary>
        /// Looks the HDR settings type up by name. If the type or its properties are missing, or
        /// the lookup throws, the fields stay null and HdrOutput reports false.
        /// </summary>
        static SceneLayer()
        {
            try
            {
                Type t = Type.GetType("UnityEngine.HDROutputSettings, UnityEngine.CoreModule");
                if (t == null) return;
                HdrMain = t.GetProperty("main", BindingFlags.Public | BindingFlags.Static);
                HdrActive = t.GetProperty("active", BindingFlags.Public | BindingFlags.Instance);
            }
            catch { }
        }

        /// <summary>Whether the main display output is in HDR.</summary>
        internal static bool HdrOutput
        {
            get
            {
                try
                {
                    if (HdrMain == null || HdrActive == null) return false;
                    object s = HdrMain.GetValue(null, null);
                    // A non-bool value from the property makes the cast throw, and the catch turns
                    // that into false as well.
                    return s != null && (bool)HdrActive.GetValue(s, null);
                }
                catch { return false; }
            }
        }

        private readonly GameObject root;
        private readonly Camera cam;
        private readonly Canvas canvas;
        /// <summary>
        /// Both are non-null only between BeginCapture and EndCapture; Show checks copy to tell
        /// that a capture is running.
        /// </summary>
        private CommandBuffer copy;
        private RenderTexture shot;

        internal SceneLayer(bool persistent)
        {
            root = new GameObject("SeamlessSceneLayer");
            // Without this call the layer is destroyed along with the scene that was active when
            // it was built.
            if (persistent) UnityEngine.Object.DontDestroyOnLoad(root);
            root.layer = Layer;
            root.transform.position = Place;

            cam = root.AddComponent<Camera>();
            cam.depth = Depth;
            cam.clearFlags = CameraClearFlags.Nothing;
            // Starts inert, with no layers, no clear and the camera disabled, so it draws nothing
            // until a capture or Show enables it.
            cam.cullingMask = 0;
            cam.orthographic = true;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 10f;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            cam.enabled = false;

            GameObject go = new GameObject("FrozenCanvas", typeof(RectTransform));
            go.layer = Layer;
            go.transform.SetParent(root.transform, false);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            // The canvas sits one unit in front of the camera, inside its 0.1 to 10 clip range, so
            // it is not clipped.
            canvas.planeDistance = 1f;
            canvas.enabled = false;
        }

        /// <summary>The frozen scene's host transform.</summary>
        internal Transform Parent { get { return canvas.transform; } }

        /// <summary>
        /// Sets only this object's layer. Children keep their own layers and are drawn only if
        /// those layers are in the camera's mask.
        /// </summary>
        internal void Adopt(GameObject image) { image.layer = Layer; }

        /// <summary>Starts a frame copy of the current render target into a screen-sized render texture.
        /// Screen.width/height are the display's size, matching the backbuffer.</summary>
        internal void BeginCapture()
        {
            try
            {
                // Disposes any capture still pending, so repeated calls do not stack command
                // buffers on the camera.
                EndCapture();
                // No depth buffer (0) is needed for a straight copy, and point filtering keeps the
                // copied pixels unblended.
                shot = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Seamless frozen frame",
                    filterMode = FilterMode.Point
                };
                shot.Create();
                copy = new CommandBuffer { name = "Seamless frozen frame" };
                copy.Blit(BuiltinRenderTextureType.CurrentActive, shot);
                cam.AddCommandBuffer(CopyEvent, copy);
                // Undoes any Show state: a SolidColor clear would blank the target before the
                // copy, and a layer mask would draw the canvas into it.
                cam.clearFlags = CameraClearFlags.Nothing;
                cam.cullingMask = 0;
                cam.enabled = true;
            }
            catch (Exception ex)
            {
                Log.Warn("3D picture capture not started: " + ex.Message);
                EndCapture();
            }
        }

        /// <summary>The finished frame as a CPU texture.
        /// Await one rendered frame before calling; the caller owns the texture.</summary>
        internal Texture2D TakeCapture()
        {
            // Saved because ReadPixels reads from RenderTexture.active; the finally block puts it
            // back.
            RenderTexture prev = RenderTexture.active;
            if (shot == null) return null;
            try
            {
                Texture2D image = new Texture2D(shot.width, shot.height, TextureFormat.RGBA32, false);
                RenderTexture.active = shot;
                image.ReadPixels(new Rect(0, 0, shot.width, shot.height), 0, 0, false);
                return image;
            }
            catch (Exception ex)
            {
                Log.Warn("3D picture capture: " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                // This runs on success too, so the render texture is freed as soon as its pixels
                // have been copied into the returned Texture2D.
                EndCapture();
            }
        }

        private void EndCapture()
        {
            if (copy != null)
            {
                // An exception here is ignored so that the buffer is still released.
                try { cam.RemoveCommandBuffer(CopyEvent, copy); } catch { }
                copy.Release();
                copy = null;
            }
            if (shot != null) { shot.Release(); UnityEngine.Object.Destroy(shot); shot = null; }
            // Always disables the camera, so a layer that was shown before a capture stays hidden
            // until Show is called again.
            cam.enabled = false;
        }

        internal void Show(bool visible, bool opaque)
        {
            // While a capture is pending, the camera state belongs to the capture.
            if (copy != null) return;
            canvas.enabled = visible;
            cam.cullingMask = visible ? (1 << Layer) : 0;
            // When opaque, the camera clears to black first and hides everything drawn before it;
            // otherwise the canvas is drawn over the existing frame.
            cam.clearFlags = (visible && opaque) ? CameraClearFlags.SolidColor : CameraClearFlags.Nothing;
            cam.backgroundColor = Color.black;
            cam.enabled = visible;
        }

        internal void Destroy()
        {
            // Errors from capture teardown are swallowed so that the root is still destroyed.
            try { EndCapture(); } catch { }
            if (root != null) UnityEngine.Object.Destroy(root);
        }
    }
}
