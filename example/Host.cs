using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless.Example
{
    // The game's part, as far as this plug-in sees it: reads a game folder and its save, holds
    // the solar system, loads the add-ons as the game does, builds each scene's objects when the
    // scene loads, runs frames at a fixed step and plays the player's actions.
    public sealed partial class Host : IDisposable
    {
        public readonly string GameDir;
        public readonly List<string> Log = new List<string>();
        public SolarSystem System { get; private set; }

        private readonly List<Type> addons = new List<Type>();
        private readonly List<Type> vesselModules = new List<Type>();
        private readonly HashSet<Type> startedOnce = new HashSet<Type>();
        private readonly List<string> installed = new List<string>();

        public Host(string gameDir)
        {
            GameDir = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        // Start-up: the game's folder, config database and persistent objects, the add-ons, the
        // save that is resumed, and the main menu.
        public void Start()
        {
            Application.logMessageReceived += OnLog;
            KSPUtil.ApplicationRootPath = GameDir;
            GameDatabase.Instance = new GameDatabase();
            string gameData = Path.Combine(GameDir, "GameData");
            if (Directory.Exists(gameData))
                foreach (string cfg in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    GameDatabase.Instance.configs.Add(ConfigNode.Load(cfg));

            // The game's state as it starts.
            HighLogic.LoadedScene = GameScenes.LOADING;
            EditorDriver.editorFacility = EditorFacility.VAB;
            FlightDriver.FlightStateCache = null;
            InputLockManager.ClearControlLocks();
            SceneManager.BuildScene = BuildScene;
            var logic = new GameObject("HighLogic");
            UnityEngine.Object.DontDestroyOnLoad(logic);
            logic.AddComponent<HighLogic>();
            logic.AddComponent<VolumeNormalizer>();
            Interface();
            UISkinManager.TMPFont = GameFont();
            System = new SolarSystem();

            LoadAddons();
            FlightGlobals.SwitchingToUnloaded = v => SaveFlight();
            StartAddons(GameScenes.LOADING);
            string save = Directory.Exists(Path.Combine(GameDir, "saves"))
                ? Directory.GetDirectories(Path.Combine(GameDir, "saves")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault()
                : null;
            if (save != null) LoadSave(save, "persistent");
            SceneManager.LoadScene((int)GameScenes.MAINMENU);
            Frame();
        }

        private void OnLog(string message, string stack, LogType type) { Log.Add(message); }

        /// <summary>Puts another add-on into GameData before the game starts (a stand-in's assembly name).</summary>
        public void Install(string addOn) { installed.Add(addOn); }

        // The game loads every assembly in GameData, Harmony first, then starts the add-ons.
        private void LoadAddons()
        {
            var assemblies = new[] { "0Harmony", "Seamless" }.Concat(installed).Select(Assembly.Load).ToArray();
            foreach (Type t in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (t.GetCustomAttribute<KSPAddon>() != null) addons.Add(t);
                if (typeof(VesselModule).IsAssignableFrom(t) && !t.IsAbstract) vesselModules.Add(t);
            }
        }

        // Each add-on whose start-up scene this is gets a game object of its own; once-only ones
        // are started the first time only.
        private void StartAddons(GameScenes scene)
        {
            foreach (Type t in addons)
            {
                KSPAddon a = t.GetCustomAttribute<KSPAddon>();
                bool now = a.startup == KSPAddon.Startup.EveryScene && scene != GameScenes.LOADING
                    || (a.startup == KSPAddon.Startup.Instantly ? scene == GameScenes.LOADING : (int)a.startup == (int)scene);
                if (!now || (a.once && startedOnce.Contains(t))) continue;
                startedOnce.Add(t);
                new GameObject(t.Name).AddComponent(t);
            }
        }

        private static TMPro.TMP_FontAsset GameFont()
        {
            var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            font.name = "Calibri SDF";
            font.material = new Material("_MainTex", "_TextureWidth", "_TextureHeight", "_GradientScale", "_FaceDilate",
                "_OutlineWidth", "_OutlineSoftness", "_WeightNormal", "_WeightBold", "_Sharpness", "_ScaleRatioA");
            font.material.name = "Calibri SDF Material";
            font.material.SetFloat("_GradientScale", 5f);
            return font;
        }

        // One frame: the universal time runs on in the game's scenes, then the engine steps.
        public void Frame()
        {
            GameScenes s = HighLogic.LoadedScene;
            if (s == GameScenes.FLIGHT || s == GameScenes.SPACECENTER || s == GameScenes.TRACKSTATION)
                Planetarium.UniversalTime += EngineLoop.FrameSeconds * Time.timeScale * TimeWarp.CurrentRate;
            EngineLoop.Step();
        }

        public void Wait(double seconds)
        {
            for (int i = 0; i < (int)Math.Round(seconds / EngineLoop.FrameSeconds); i++) Frame();
        }

        // One step from the command line: the player's action, then a frame.
        public void Run(string step)
        {
            int eq = step.IndexOf('=');
            string verb = eq >= 0 ? step.Substring(0, eq) : step, arg = eq >= 0 ? step.Substring(eq + 1) : null;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "== {0} (in {1}, UT {2:F0})", step, HighLogic.LoadedScene, Planetarium.GetUniversalTime()));
            switch (verb)
            {
                case "wait": Wait(double.Parse(arg, CultureInfo.InvariantCulture)); return;
                case "key": Input.KeysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
                case "scene": ChangeScene(arg); break;
                case "launch": Launch(arg); break;
                case "switch": Switch(arg); break;
                case "revert": Revert(); break;
                case "recover": Recover(); break;
                case "quickload": QuickLoad(); break;
                case "load": Load(arg); break;
                default: throw new ArgumentException("unknown step " + step);
            }
            Frame();
        }

        // A plain scene change as the game's buttons make it: VAB and SPH name the editor's
        // facility, the flight is saved when it is left, a flight is resumed at the save's
        // active vessel.
        public void ChangeScene(string name)
        {
            GameScenes scene;
            if (name == "VAB" || name == "SPH")
            {
                EditorDriver.editorFacility = name == "SPH" ? EditorFacility.SPH : EditorFacility.VAB;
                scene = GameScenes.EDITOR;
            }
            else scene = (GameScenes)Enum.Parse(typeof(GameScenes), name, true);
            if (HighLogic.LoadedScene == GameScenes.FLIGHT) SaveFlight();
            if (scene == GameScenes.FLIGHT)
            {
                FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.RESUME_SAVED_FILE;
                FlightDriver.FocusVesselAfterLoad = HighLogic.CurrentGame.flightState.activeVesselIdx;
            }
            HighLogic.LoadScene(scene);
        }

        // The objects each scene holds, then that scene's add-ons.
        private void BuildScene(int index)
        {
            var scene = (GameScenes)index;
            FlightGlobals.ready = false;
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            MapView.MapIsEnabled = false;
            switch (scene)
            {
                case GameScenes.FLIGHT: BuildFlight(); break;
                case GameScenes.SPACECENTER: BuildSpaceCenter(); break;
                case GameScenes.TRACKSTATION: BuildTrackingStation(); break;
                case GameScenes.EDITOR: BuildEditor(); break;
                case GameScenes.MAINMENU: BuildMainMenu(); break;
            }
            foreach (CelestialBody b in FlightGlobals.Bodies) b.UpdatePosition();
            StartAddons(scene);
        }

        // A new craft from the save's Ships folder (VAB or SPH) launched to the pad or the
        // runway, from the editor or from the Space Center or Tracking Station.
        private void Launch(string craft)
        {
            string ships = Path.Combine(GameDir, "saves", HighLogic.SaveFolder, "Ships");
            string path = new[] { "VAB", "SPH" }.Select(f => Path.Combine(ships, f, craft + ".craft")).First(File.Exists);
            bool sph = Path.GetFileName(Path.GetDirectoryName(path)) == "SPH";
            EditorDriver.editorFacility = HighLogic.CurrentGame.editorFacility = sph ? EditorFacility.SPH : EditorFacility.VAB;
            if (EditorLogic.fetch != null) EditorLogic.fetch.ship.shipName = ConfigNode.Load(path).GetValue("ship");
            FlightDriver.newShipToLoadPath = path;
            FlightDriver.LaunchSiteName = sph ? "Runway" : "LaunchPad";
            FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.NEW_FROM_FILE;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT) SaveFlight();
            HighLogic.LoadScene(GameScenes.FLIGHT);
        }

        // The player's switch to another vessel of the flight, by name.
        private void Switch(string name)
        {
            FlightGlobals.SetActiveVessel(FlightGlobals.Vessels.First(v => v.vesselName == name));
        }

        // Revert to launch: the flight as it was when the craft was launched.
        private void Revert()
        {
            GameEvents.OnRevertToLaunchFlightState.Fire(FlightDriver.FlightStateCache.flightState);
            FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE;
            HighLogic.LoadScene(GameScenes.FLIGHT);
        }

        // Recovery of the active vessel: it leaves the save, and the game goes to the Space Center.
        private void Recover()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            SaveFlight();
            GameEvents.OnVesselRecoveryRequested.Fire(v);
            HighLogic.CurrentGame.flightState.protoVessels.Remove(v.protoVessel);
            HighLogic.CurrentGame.flightState.activeVesselIdx = 0;
            HighLogic.LoadScene(GameScenes.SPACECENTER);
        }

        private void QuickLoad()
        {
            if (HighLogic.LoadedScene == GameScenes.FLIGHT) SaveFlight();
            QuickSaveLoad.quickLoad("quicksave");
        }

        // From the main menu a save folder is loaded and resumed; elsewhere a save of the current
        // folder is loaded through the Space Center's load dialog.
        private void Load(string save)
        {
            if (HighLogic.LoadedScene == GameScenes.MAINMENU)
            {
                LoadSave(save, "persistent");
                HighLogic.CurrentGame.Start();
            }
            else KSCPauseMenu.onPipelineFinished(save);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            new HarmonyLib.Harmony("Seamless.Example").UnpatchAll(null);
            EngineLoop.Reset();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            MapView.MapIsEnabled = false;
        }
    }
}
