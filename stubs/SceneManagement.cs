/*
 * Stand-in for Unity's scene manager, written for this plug-in. Scenes are numbered by build
 * index. LoadScene finishes at the start of the next frame; LoadSceneAsync reads for
 * ReadSeconds of real time, stops at progress 0.9 while activation is held, and activates on the
 * frame after it is allowed. Activating a single-mode scene destroys the root objects of the
 * scenes before it (those kept with DontDestroyOnLoad stay), builds the new scene's objects
 * through BuildScene (what a scene file holds; the host supplies it) and raises sceneLoaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal const int DontDestroyOnLoadHandle = -1;
        private readonly int handle;

        internal Scene(int handle) { this.handle = handle; }

        public int buildIndex { get { return SceneManager.IndexOf(handle); } }
        public string name { get { return handle == DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : "Scene " + buildIndex; } }
        public bool isLoaded { get { return SceneManager.Loaded(handle); } }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }

        public bool IsValid() { return handle == DontDestroyOnLoadHandle || SceneManager.IndexOf(handle) >= 0; }

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.Live.OfType<GameObject>()
                .Where(g => !g.destroyed && g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
    }

    public static class SceneManager
    {
        /// <summary>Builds the objects a scene holds when it activates; the host supplies it.</summary>
        public static Action<int> BuildScene;
        /// <summary>How long reading a scene takes, in seconds of real time.</summary>
        public static float ReadSeconds = 1f;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        private static readonly Dictionary<int, int> indexOf = new Dictionary<int, int>();
        private static readonly List<int> loaded = new List<int>();
        private static int nextHandle = 1;
        private static int pendingIndex = -1;
        private static readonly List<Pending> reading = new List<Pending>();

        private sealed class Pending
        {
            public int Index;
            public AsyncOperation Op;
            public float StartedAt;
        }

        internal static int ActiveHandle { get { return loaded.Count > 0 ? loaded[loaded.Count - 1] : 0; } }
        internal static int IndexOf(int handle) { return indexOf.TryGetValue(handle, out int i) ? i : -1; }
        internal static bool Loaded(int handle) { return handle == Scene.DontDestroyOnLoadHandle || loaded.Contains(handle); }

        public static int sceneCount { get { return loaded.Count; } }
        public static Scene GetSceneAt(int i) { return new Scene(loaded[i]); }
        public static Scene GetActiveScene() { return new Scene(ActiveHandle); }

        public static void LoadScene(int sceneBuildIndex) { pendingIndex = sceneBuildIndex; }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            var p = new Pending { Index = sceneBuildIndex, Op = new AsyncOperation(), StartedAt = Time.realtimeSinceStartup };
            reading.Add(p);
            return p.Op;
        }

        internal static void Reset()
        {
            BuildScene = null;
            loaded.Clear();
            reading.Clear();
            pendingIndex = -1;
        }

        // Called once at the start of each frame.
        internal static void FinishPendingLoad()
        {
            if (pendingIndex >= 0)
            {
                int i = pendingIndex;
                pendingIndex = -1;
                // A load that is not read ahead holds the frame for the whole read.
                Time.realtimeSinceStartup += ReadSeconds;
                Activate(i);
            }
            foreach (Pending p in reading.ToList())
            {
                float read = ReadSeconds <= 0 ? 1f : (Time.realtimeSinceStartup - p.StartedAt) / ReadSeconds;
                p.Op.progress = Math.Min(0.9f, 0.9f * read);
                if (p.Op.progress < 0.9f || !p.Op.allowSceneActivation) continue;
                reading.Remove(p);
                Activate(p.Index);
                p.Op.progress = 1f;
                p.Op.isDone = true;
            }
        }

        private static void Activate(int index)
        {
            foreach (int h in loaded.ToList())
                foreach (GameObject g in new Scene(h).GetRootGameObjects()) Object.Destroy(g);
            loaded.Clear();
            int handle = nextHandle++;
            indexOf[handle] = index;
            loaded.Add(handle);
            BuildScene?.Invoke(index);
            sceneLoaded?.Invoke(new Scene(handle), LoadSceneMode.Single);
        }
    }
}
