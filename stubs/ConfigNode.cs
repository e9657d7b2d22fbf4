/*
 * Stand-in for the game's ConfigNode, written for this plug-in: the game's .cfg text read and
 * written for real. A file is a root node holding values (key = value) and named child nodes
 * (NAME { ... }), nested to any depth, with // comments; braces may stand on their own line or
 * on the line of the name and the values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("root") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public string[] GetValues(string key) { return values.Where(kv => kv.Key == key).Select(kv => kv.Value).ToArray(); }
    public bool HasValue(string key) { return values.Any(kv => kv.Key == key); }

    public void AddValue(string key, object value) { values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))); }

    /// <summary>Replaces the first value of the key; adds it only when asked to.</summary>
    public bool SetValue(string key, string value, bool createIfNotFound = false)
    {
        int i = values.FindIndex(kv => kv.Key == key);
        if (i >= 0) { values[i] = new KeyValuePair<string, string>(key, value); return true; }
        if (!createIfNotFound) return false;
        AddValue(key, value);
        return true;
    }

    public ConfigNode GetNode(string nodeName) { return nodes.FirstOrDefault(n => n.name == nodeName); }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }
    public bool HasNode(string nodeName) { return nodes.Any(n => n.name == nodeName); }

    public ConfigNode AddNode(string nodeName) { var n = new ConfigNode(nodeName); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        return Parse(File.ReadAllText(fileFullName));
    }

    /// <summary>Reads .cfg text into a root node.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            var piece = new StringBuilder();
            foreach (char ch in line + "\n")
            {
                if (ch != '{' && ch != '}' && ch != '\n') { piece.Append(ch); continue; }
                string p = piece.ToString().Trim();
                piece.Clear();
                if (p.Length > 0)
                {
                    int eq = p.IndexOf('=');
                    if (eq >= 0) { open.Peek().AddValue(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim()); pendingName = null; }
                    else pendingName = p;
                }
                if (ch == '{') { open.Push(open.Peek().AddNode(pendingName ?? "")); pendingName = null; }
                else if (ch == '}' && open.Count > 1) open.Pop();
            }
        }
        return root;
    }

    /// <summary>Writes the node's contents (not the node itself) as .cfg text.</summary>
    public bool Save(string fileFullName)
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString());
        return true;
    }

    private void Write(StringBuilder sb, int depth)
    {
        string tabs = new string('\t', depth);
        foreach (var kv in values) sb.Append(tabs).Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(tabs).Append(n.name).Append('\n').Append(tabs).Append("{\n");
            n.Write(sb, depth + 1);
            sb.Append(tabs).Append("}\n");
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(name).Append("\n{\n");
        Write(sb, 1);
        sb.Append("}\n");
        return sb.ToString();
    }
}
