/*
 * Stand-in for the game's scene logic and events, written for this plug-in. HighLogic.LoadScene
 * is the game's scene change: it raises onGameSceneLoadRequested, then loads the scene through
 * the loading buffer (bufferedLoad, where the transition matrix says so) or directly with
 * SceneManager.LoadScene. When a scene is in, LoadedScene is set and onLevelWasLoaded raised.
 * GameScenes values are the scenes' build indices. KSPAddon marks the classes the game starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

/// <summary>Which scene changes pass through the loading buffer.</summary>
public class SceneTransitionMatrix
{
    /// <summary>
    /// This stub uses a fixed rule instead of the game's table of scene pairs. A change between two
    /// different scenes goes through the buffer unless it starts from the loading scene or the
    /// buffer scene.
    /// </summary>
    public bool GetTransitionValue(GameScenes from, GameScenes to)
    {
        return from != to && from != GameScenes.LOADING && from != GameScenes.LOADINGBUFFER;
    }
}

public class HighLogic : MonoBehaviour
{
    public static HighLogic fetch;
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static Game CurrentGame;
    public static string SaveFolder;
    public SceneTransitionMatrix sceneBufferTransitionMatrix = new SceneTransitionMatrix();

    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }

    protected virtual void Awake()
    {
        fetch = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    protected virtual void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; }

    private static void OnSceneLoaded(Scene s, LoadSceneMode mode)
    {
        LoadedScene = (GameScenes)s.buildIndex;
        if (LoadedScene != GameScenes.LOADINGBUFFER) GameEvents.onLevelWasLoaded.Fire(LoadedScene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (fetch.sceneBufferTransitionMatrix.GetTransitionValue(LoadedScene, scene))
            fetch.StartCoroutine(bufferedLoad((int)scene, true));
        else
            SceneManager.LoadScene((int)scene);
    }

    /// <summary>Shows the loading buffer for a frame, then loads the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerator bufferedLoad(int sceneToLoad, bool viaBuffer)
    {
        if (viaBuffer)
        {
            SceneManager.LoadScene((int)GameScenes.LOADINGBUFFER);
            yield return null;
            yield return null;
        }
        SceneManager.LoadScene(sceneToLoad);
    }
}

public class EventVoid
{
    private readonly List<Callback> handlers = new List<Callback>();
    public readonly string name;

    public EventVoid(string name) { this.name = name; }

    public void Add(Callback evt) { handlers.Add(evt); }
    public void Remove(Callback evt) { handlers.Remove(evt); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        foreach (Callback h in handlers.ToArray())
            try { h(); } catch (Exception e) { Debug.LogException(e); }
    }
}

public class EventData<T>
{
    private readonly List<Callback<T>> handlers = new List<Callback<T>>();
    public readonly string name;

    public EventData(string name) { this.name = name; }

    public void Add(Callback<T> evt) { handlers.Add(evt); }
    public void Remove(Callback<T> evt) { handlers.Remove(evt); }

    public void Fire(T data)
    {
        foreach (Callback<T> h in handlers.ToArray())
            try { h(data); } catch (Exception e) { Debug.LogException(e); }
    }
}

public class EventData<T, U>
{
    private readonly List<Callback<T, U>> handlers = new List<Callback<T, U>>();
    public readonly string name;

    public EventData(string name) { this.name = name; }

    public void Add(Callback<T, U> evt) { handlers.Add(evt); }
    public void Remove(Callback<T, U> evt) { handlers.Remove(evt); }

    public void Fire(T a, U b)
    {
        foreach (Callback<T, U> h in handlers.ToArray())
            try { h(a, b); } catch (Exception e) { Debug.LogException(e); }
    }
}

public static class GameEvents
{
    public static EventVoid onHideUI = new EventVoid("onHideUI");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static EventData<Vessel, Vessel> onVesselSwitchingToUnloaded = new EventData<Vessel, Vessel>("onVesselSwitchingToUnloaded");
    public static EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>("onLevelWasLoaded");
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventData<Vessel> OnVesselRecoveryRequested = new EventData<Vessel>("OnVesselRecoveryRequested");
    public static EventData<FlightState> OnRevertToPrelaunchFlightState = new EventData<FlightState>("OnRevertToPrelaunchFlightState");
    public static EventData<FlightState> OnRevertToLaunchFlightState = new EventData<FlightState>("OnRevertToLaunchFlightState");
}
