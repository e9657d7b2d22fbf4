/*
 * Stand-in for the game's own state and services, written for this plug-in: the game folder and
 * calendar (KSPUtil), the config database, the loaded game with its scenarios and flights, the
 * alarm clock and the display-name grammar. Plain settable state, as the game sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public interface IDateTimeFormatter
{
    int Day { get; }
    int Year { get; }
}

/// <summary>The home planet's calendar: six-hour days, 426 days a year.</summary>
public class DateTimeFormatter : IDateTimeFormatter
{
    public int Day { get { return 6 * 3600; } }
    public int Year { get { return 426 * Day; } }
}

public static class KSPUtil
{
    /// <summary>The game's folder, ending in a separator.</summary>
    public static string ApplicationRootPath = "";
    public static IDateTimeFormatter dateTimeFormatter = new DateTimeFormatter();

    /// <summary>"Year 1, Day 1", optionally with the time of day.</summary>
    public static string PrintDate(double time, bool includeTime, bool includeSeconds)
    {
        var f = dateTimeFormatter;
        long t = (long)Math.Floor(Math.Max(0, time));
        long year = t / f.Year + 1, day = t % f.Year / f.Day + 1, rest = t % f.Day;
        string s = "Year " + year + ", Day " + day;
        if (includeTime) s += " - " + rest / 3600 + "h, " + rest % 3600 / 60 + "m";
        if (includeTime && includeSeconds) s += ", " + rest % 60 + "s";
        return s;
    }
}

/// <summary>The config files the game read from GameData, as root nodes.</summary>
public class GameDatabase
{
    public static GameDatabase Instance;
    public readonly List<ConfigNode> configs = new List<ConfigNode>();

    /// <summary>Every top-level node of that name, in the order the files were read.</summary>
    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.SelectMany(c => c.GetNodes(typeName)).ToArray();
    }
}

public static class LingoonaGrammarExtensions
{
    /// <summary>Drops the grammar tag ("^N") the game keeps after a display name.</summary>
    public static string LocalizeRemoveGender(string text)
    {
        if (text == null) return null;
        int caret = text.IndexOf('^');
        return caret >= 0 ? text.Substring(0, caret) : text;
    }
}

public class ProtoScenarioModule
{
    public string moduleName;
    private readonly ConfigNode data;

    public ProtoScenarioModule(ConfigNode node)
    {
        data = node;
        moduleName = node.GetValue("name");
    }

    public ConfigNode GetData() { return data; }
}

public class FlightState
{
    public double universalTime;
    public int activeVesselIdx;
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();

    public FlightState() { }

    public FlightState(ConfigNode node)
    {
        universalTime = ConfigNum.Get(node, "UT");
        activeVesselIdx = (int)ConfigNum.Get(node, "activeVessel");
        foreach (ConfigNode v in node.GetNodes("VESSEL")) protoVessels.Add(new ProtoVessel(v));
    }
}

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCENARIOS = 2, SCENARIO_NON_RESUMABLE = 3, SCIENCE_SANDBOX = 4, MISSION_BUILDER = 5, MISSION = 6 }

    public string Title;
    public Modes Mode;
    public GameScenes startScene = GameScenes.SPACECENTER;
    public EditorFacility editorFacility = EditorFacility.VAB;
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public FlightState flightState = new FlightState();

    public Game() { }

    /// <summary>A saved game (a GAME node): its mode, scenarios and flights.</summary>
    public Game(ConfigNode node)
    {
        Title = node.GetValue("Title");
        Mode = (Modes)Enum.Parse(typeof(Modes), node.GetValue("Mode") ?? "SANDBOX", true);
        if (node.HasValue("scene")) startScene = (GameScenes)Enum.Parse(typeof(GameScenes), node.GetValue("scene"), true);
        foreach (ConfigNode s in node.GetNodes("SCENARIO")) scenarios.Add(new ProtoScenarioModule(s));
        flightState = new FlightState(node.GetNode("FLIGHTSTATE") ?? new ConfigNode("FLIGHTSTATE"));
    }

    /// <summary>Starts playing the game: its time, then its scene (a flight on its active vessel).</summary>
    public void Start()
    {
        Planetarium.UniversalTime = flightState.universalTime;
        bool flight = startScene == GameScenes.FLIGHT && flightState.activeVesselIdx >= 0
            && flightState.activeVesselIdx < flightState.protoVessels.Count;
        if (flight)
        {
            FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.RESUME_SAVED_FILE;
            FlightDriver.FocusVesselAfterLoad = flightState.activeVesselIdx;
        }
        HighLogic.LoadScene(flight ? GameScenes.FLIGHT : GameScenes.SPACECENTER);
    }
}

/// <summary>Reads the game's saves: saves/&lt;folder&gt;/&lt;name&gt;.sfs under the game folder.</summary>
public static class GamePersistence
{
    public static Game LoadGame(string filename, string saveFolder)
    {
        string path = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, filename + ".sfs");
        ConfigNode root = ConfigNode.Load(path);
        ConfigNode game = root != null ? root.GetNode("GAME") : null;
        return game != null ? new Game(game) : null;
    }

    /// <summary>Loads a save of the current folder and plays it.</summary>
    internal static void Resume(string filename)
    {
        Game g = LoadGame(filename, HighLogic.SaveFolder);
        if (g == null) return;
        HighLogic.CurrentGame = g;
        g.Start();
    }
}

/// <summary>The quickload: the folder's quicksave, or another of its saves, loaded and started.</summary>
public static class QuickSaveLoad
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void quickLoad(string filename) { GamePersistence.Resume(filename); }
}

/// <summary>The Space Center's pause menu, whose load dialog ends by loading the chosen save.</summary>
public static class KSCPauseMenu
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void onPipelineFinished(string saveName) { GamePersistence.Resume(saveName); }
}

public class AlarmTypeBase
{
    public uint vesselId;
    public double ut;
    public string title;
}

public class AlarmClockScenario
{
    public static AlarmClockScenario Instance;
    public Dictionary<uint, AlarmTypeBase> alarms = new Dictionary<uint, AlarmTypeBase>();
}
