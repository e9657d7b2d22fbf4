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
}

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCENARIOS = 2, SCENARIO_NON_RESUMABLE = 3, SCIENCE_SANDBOX = 4, MISSION_BUILDER = 5, MISSION = 6 }

    public string Title;
    public Modes Mode;
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public FlightState flightState = new FlightState();
}

public class AlarmTypeBase
{
    public uint Id;
    public uint vesselId;
    public double ut;
    public string title;
}

public class AlarmClockScenario
{
    public static AlarmClockScenario Instance;
    public Dictionary<uint, AlarmTypeBase> alarms = new Dictionary<uint, AlarmTypeBase>();
}
