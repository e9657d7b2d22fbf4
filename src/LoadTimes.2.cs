/*
 * Keeps, for each transition key, the durations of its last three runs in two kinds, read and
 * after the switch, and stores them in loadtimes.cfg under the game root. Data() reads the file
 * once on first use and caches the result. Record adds a run, trims each list and rewrites the
 * whole file. Expected hands back the largest value of each kind, so a wait can be sized from the
 * slowest recent run on this machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Seamless
{
    // Times of the previous runs of each transition: load times depend on the machine,
    // so a fixed timeout sized for one machine is wrong on the next.
    internal static class LoadTimes
    {
        /// <summary>
        /// Two rolling lists, oldest first, each capped at Keep by Push.
        /// </summary>
        private sealed class Entry
        {
            public readonly List<float> Read = new List<float>();
            public readonly List<float> After = new List<float>();
        }

        /// <summary>
        /// With Keep at 3, recording 7.0 onto 4.0, 5.0, 6.0 leaves 5.0, 6.0, 7.0.
        /// </summary>
        private const int Keep = 3;
        private static Dictionary<string, Entry> data;

        private static string FilePath
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/PluginData/loadtimes.cfg"); }
        }

        // Longest recorded of each kind for this transition.
        internal static bool Expected(string key, out float read, out float after)
        {
            read = after = 0f;
            Entry e;
            // Both lists must hold a value; an entry loaded with only one kind parsed counts as no
            // record.
            if (!Data().TryGetValue(key, out e) || e.Read.Count == 0 || e.After.Count == 0)
                return false;
            read = e.Read.Max();
            after = e.After.Max();
            return true;
        }

        internal static string Describe(string key)
        {
            Entry e;
            // A key that exists but has empty lists still gets a description with empty value
            // lists, not "none".
            return Data().TryGetValue(key, out e)
                ? "read " + Join(e.Read) + " s, after the switch " + Join(e.After) + " s"
                : "none";
        }

        internal static void Record(string key, float read, float after)
        {
            Entry e;
            if (!Data().TryGetValue(key, out e))
                data[key] = e = new Entry();
            // Negative durations are clamped to zero so every stored value stays inside the range
            // Parse accepts.
            Push(e.Read, Math.Max(0f, read));
            Push(e.After, Math.Max(0f, after));
            Save();
        }

        private static void Push(List<float> l, float v)
        {
            l.Add(v);
            while (l.Count > Keep)
                l.RemoveAt(0);
        }

        private static string Join(List<float> l)
        {
            // One decimal in invariant culture, so 12.34 is written as "12.3" and reads back
            // rounded.
            return string.Join(", ", l.ConvertAll(v => v.ToString("F1", CultureInfo.InvariantCulture)).ToArray());
        }

        private static Dictionary<string, Entry> Data()
        {
            if (data != null)
                return data;
            // Assigned before reading, so a failure partway keeps the transitions read so far and
            // the file is not read again.
            data = new Dictionary<string, Entry>();
            try
            {
                if (!File.Exists(FilePath))
                    return data;
                ConfigNode root = ConfigNode.Load(FilePath);
                ConfigNode node = root != null ? root.GetNode("LOADTIMES") : null;
                if (node == null)
                    return data;
                foreach (ConfigNode t in node.GetNodes("TRANSITION"))
                {
                    string name = t.GetValue("name");
                    // Nodes without a name are skipped; if a name repeats, the later node replaces
                    // the earlier.
                    if (string.IsNullOrEmpty(name))
                        continue;
                    Entry e = new Entry();
                    // Values go through Push, so a file holding more than three per kind keeps
                    // only the last three.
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
            if (string.IsNullOrEmpty(s))
                return;
            foreach (string p in s.Split(','))
            {
                float v;
                // Each value is checked on its own: "3.1, x, -2, 5.0" yields 3.1 and 5.0.
                if (float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                    v >= 0f && v < 3600f)
                    Push(into, v);
            }
        }

        private static void Save()
        {
            try
            {
                ConfigNode node = new ConfigNode("LOADTIMES");
                // Ordinal key order writes transitions in the same order on every save.
                foreach (KeyValuePair<string, Entry> kv in data.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    ConfigNode t = node.AddNode("TRANSITION");
                    t.AddValue("name", kv.Key);
                    t.AddValue("read", Join(kv.Value.Read));
                    t.AddValue("afterSwitch", Join(kv.Value.After));
                }
                ConfigNode root = new ConfigNode();
                root.AddNode(node);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                root.Save(FilePath);
            }
            catch (Exception e)
            {
                Log.Warn("loadtimes.cfg not saved: " + e.Message);
            }
        }
    }
}
