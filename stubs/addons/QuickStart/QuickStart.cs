/*
 * Stand-in for the QuickStart add-on, written from what the plug-in reaches in it: at the main
 * menu it loads the last game by itself, and from the Space Center it goes on to the scene its
 * settings name. QLoading.Ended tells when its run is over. Not the add-on itself.
 */
using UnityEngine;

namespace QuickStart
{
    public class QSettings
    {
        public static QSettings Instance { get; private set; }

        public bool Enabled = true;
        /// <summary>The scene QuickStart takes the game to, a GameScenes value.</summary>
        public int gameScene = (int)GameScenes.FLIGHT;

        internal static void Reset() { Instance = new QSettings(); }
    }

    public static class QLoading
    {
        public static bool Ended;
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class QuickStart_Persistent : MonoBehaviour
    {
        private bool notice;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            QSettings.Reset();
            QLoading.Ended = false;
        }

        private void Update() { SkippingScreen(); }

        // QuickStart's notice of where it is going, shown while its run lasts.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SkippingScreen()
        {
            bool show = QSettings.Instance.Enabled && !QLoading.Ended;
            if (show && !notice) Debug.Log("[QuickStart] going to the " + (GameScenes)QSettings.Instance.gameScene);
            notice = show;
        }
    }

    // At the main menu: the last game is loaded and started.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class QMainMenu : MonoBehaviour
    {
        private float since;
        private bool done;

        private void Update()
        {
            if (done || QLoading.Ended || !QSettings.Instance.Enabled || (since += Time.unscaledDeltaTime) < 1f) return;
            done = true;
            Debug.Log("[QuickStart] loading " + HighLogic.SaveFolder);
            HighLogic.CurrentGame = GamePersistence.LoadGame("persistent", HighLogic.SaveFolder);
            HighLogic.CurrentGame.Start();
        }
    }

    // At the Space Center: on to the scene of the settings.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class QSpaceCenter : MonoBehaviour
    {
        private float since;
        private bool done;

        private void Update()
        {
            if (done || QLoading.Ended || !QSettings.Instance.Enabled || (since += Time.unscaledDeltaTime) < 1f) return;
            done = true;
            var scene = (GameScenes)QSettings.Instance.gameScene;
            if (scene == GameScenes.FLIGHT)
            {
                FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.RESUME_SAVED_FILE;
                FlightDriver.FocusVesselAfterLoad = HighLogic.CurrentGame.flightState.activeVesselIdx;
            }
            HighLogic.LoadScene(scene);
            if (scene != GameScenes.FLIGHT) QLoading.Ended = true;
        }
    }

    // In flight: its pass over the new flight closes QuickStart's run.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class QFlight : MonoBehaviour
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (QLoading.Ended || FlightGlobals.ActiveVessel == null) return;
            QLoading.Ended = true;
            Debug.Log("[QuickStart] arrived on " + FlightGlobals.ActiveVessel.vesselName);
        }
    }
}
