/*
 * Keeps, for each transition key, the last three read and after-switch durations in seconds. They
 * are loaded lazily from loadtimes.cfg on first use, and the whole file is rewritten after each
 * Record. Expected returns the largest kept value of each kind, so hold times follow the slowest
 * recent load; Describe formats the values for the log. A missing or unreadable file gives an
 * empty table instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Seamless
{
    // Remembers how long the last few loads of each transition actually
    // took here, so the hold times can be fit to the machine.
    //
    // Two measurements per transition:
    //
    //   - Read: how long the save took to read.
    //
    //   - After the switch: how much longer everything took after the
    //     scene switch.
    //
    // The last few values of each are kept in
    // GameData/Seamless/PluginData/loadtimes.cfg.
    internal static class LoadTimes
    {
        /// <summary>
        /// Push drops the oldest value once a list holds more than this many.
        /// </summary>
        private const int Keep = 3;

        /// <summary>
        /// Null until the first Data() call, and never null after it; Save reads it directly, and
        /// it is only called from Record, after Data().
        /// </summary>
        private static Dictionary<string, Entry> data;

        private static string FilePath
        {
            get
            {
                return Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/Seamless/PluginData/loadtimes.cfg");
            }
        }

        // The measurements for a transition, each the largest of the last few;
        // false if there are none yet.
        internal static bool Expected(string key, out float read, out float after)
        {
            read = after = 0f;
            Entry e;
            // Both lists must be non-empty. Example: read [2.1, 3.4, 2.8] gives 3.4.
            if (!Data().TryGetValue(key, out e) || e.Read.Count == 0 || e.After.Count == 0) return false;
            read = e.Read.Max(); after = e.After.Max();
            return true;
        }

        internal static string Describe(string key)
        {
            Entry e;
            if (!Data().TryGetValue(key, out e)) return "none";
            // Example: "read 2.1, 3.4 s, after the switch 0.5 s"; a key that was never recorded
            // gives "none".
            return "read " + Join(e.Read) + " s, after the switch " + Join(e.After) + " s";
        }

        internal static void Record(string key, float read, float after)
        {
            Entry e;
            if (!Data().TryGetValue(key, out e)) Data()[key] = e = new Entry();
            // Negative durations are stored as 0, so a stored value is never below zero.
            Push(e.Read, Math.Max(0f, read));
            Push(e.After, Math.Max(0f, after));
            Save();
        }

        private static void Push(List<float> l, float v)
        {
            // Example: [1, 2, 3] with 4 pushed becomes [2, 3, 4].
            l.Add(v);
            while (l.Count > Keep) l.RemoveAt(0);
        }

        private static string Join(List<float> l)
        {
            // F1 with the invariant culture turns 2.349 into "2.3", always with a dot, so Parse
            // reads it back the same in any locale.
            return string.Join(", ", l.Select(v => v.ToString("F1", CultureInfo.InvariantCulture)).ToArray());
        }

        private static Dictionary<string, Entry> Data()
        {
            if (data != null) return data;
            // The table is assigned before the file is read, so a failure partway keeps the
            // entries parsed so far and later calls do not read the file again.
            data = new Dictionary<string, Entry>();
            try
            {
                if (!File.Exists(FilePath)) return data;
                ConfigNode root = ConfigNode.Load(FilePath);
                ConfigNode node = root != null ? root.GetNode("LOADTIMES") : null;
                if (node == null) return data;
                foreach (ConfigNode t in node.GetNodes("TRANSITION"))
                {
                    string name = t.GetValue("name");
                    // Nodes without a name are skipped; when names repeat, the last node wins.
                    if (string.IsNullOrEmpty(name)) continue;
                    Entry e = new Entry();
                    Parse(t.GetValue("read"), e.Read);
                    Parse(t.GetValue("afterSwitch"), e.After);
                    data[name] = e;
                }
            }
            catch (Exception e)
            {
                Log.Warn("loadtimes.cfg unreadable, starting over: " + e.Message);
            }
            return data;
        }

        private static void Parse(string s, List<float> into)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string t in s.Split(','))
            {
                float v;
                // Values that fail to parse or fall outside 0 to below 3600 are dropped; Push
                // keeps only the last three that pass.
                if (float.TryParse(t.Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && v >= 0f && v < 3600f) Push(into, v);
            }
        }

        private static void Save()
        {
            try
            {
                ConfigNode node = new ConfigNode("LOADTIMES");
                // Ordinal ordering by key gives the same file layout whatever order the entries
                // were recorded in.
                foreach (KeyValuePair<string, Entry> kv in
                    data.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    ConfigNode t = node.AddNode("TRANSITION");
                    t.AddValue("name", kv.Key);
                    t.AddValue("read", Join(kv.Value.Read));
                    t.AddValue("afterSwitch", Join(kv.Value.After));
                }
                ConfigNode file = new ConfigNode();
                file.AddNode(node);
                // Creates PluginData if it is missing; when it already exists, this does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                file.Save(FilePath);
            }
            catch (Exception e)
            {
                Log.Warn("loadtimes.cfg not saved: " + e.Message);
            }
        }

        private sealed class Entry
        {
            public readonly List<float> Read = new List<float>();
            public readonly List<float> After = new List<float>();
        }
    }
}
