/*
 * Stand-in for the KSPTextureLoader add-on, written from what the plug-in reaches in it: each
 * frame it loads its queued textures, without blocking the frame while a scene switch is
 * pending, and in one go otherwise. Not the add-on itself.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KSPTextureLoader
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class TextureLoader : MonoBehaviour
    {
        public int asyncFrames, syncFrames;

        /// <summary>A scene switch is under way.</summary>
        public bool PendingSceneSwitch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return HighLogic.LoadedScene == GameScenes.LOADINGBUFFER; }
        }

        private void Awake() { DontDestroyOnLoad(gameObject); }

        private void Update()
        {
            if (PendingSceneSwitch) asyncFrames++;
            else syncFrames++;
        }
    }
}
