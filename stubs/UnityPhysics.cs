/*
 * Stand-in for Unity's colliders, renderers, meshes, lights, audio and raycasts, written for
 * this plug-in. Colliders and renderers take their box from a mesh (or their own size) placed by
 * their transform; a raycast meets the world-axis box around each active collider. Audio only
 * keeps its settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        /// <summary>
        /// Settable here; in Unity isReadable is read-only.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // The world-axis box around a local box placed by a transform.
    internal static class Boxes
    {
        public static Bounds World(Transform t, Bounds local)
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                corners.Add(t.TransformPoint(local.center + new Vector3(
                    (i & 1) == 0 ? -local.extents.x : local.extents.x,
                    (i & 2) == 0 ? -local.extents.y : local.extents.y,
                    (i & 4) == 0 ? -local.extents.z : local.extents.z)));
            var b = new Bounds(corners[0], Vector3.zero);
            foreach (Vector3 c in corners) b.Encapsulate(c);
            return b;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? Boxes.World(transform, mf.sharedMesh.bounds)
                    : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        protected virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }

        public Bounds bounds { get { return Boxes.World(transform, LocalBox()); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Unity keeps a sphere collider round, sized by its largest scale axis; here the cube
        /// around the sphere is placed by the transform, so rotation or uneven scale gives a larger
        /// or stretched box.
        /// </summary>
        protected override Bounds LocalBox() { return new Bounds(center, Vector3.one * (2f * radius)); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        protected override Bounds LocalBox() { return sharedMesh != null ? sharedMesh.bounds : base.LocalBox(); }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // Hits are taken against each collider's world-axis box, not its real shape as in
                // Unity, and a ray starting inside a box hits it at 0, whereas Unity's raycasts
                // miss a collider that contains the origin.
                if (Enter(origin, d, c.bounds, out float at) && at <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, point = origin + d * at, distance = at });
            }
            return hits.ToArray();
        }

        // Where a ray enters a box (slab test); a ray starting inside enters at 0.
        private static bool Enter(Vector3 o, Vector3 d, Bounds b, out float at)
        {
            float near = 0f, far = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < lo[i] || os[i] > hi[i]) { at = 0; return false; }
                    continue;
                }
                float t1 = (lo[i] - os[i]) / ds[i], t2 = (hi[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            at = near;
            return near <= far;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Settable and never changed here; in Unity isPlaying is read-only and follows playback.
        /// </summary>
        public bool isPlaying { get; set; }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
        public static bool pause;
    }

    public static class ScreenCapture
    {
        /// <summary>The last frame drawn; nothing is drawn here, so it is black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), Screen.width * Screen.height).ToArray());
            return t;
        }
    }
}
