// Stand-in for Kerbal Space Program's own classes (Assembly-CSharp.dll): only the members that the
// plugin, the example and the tests use. ConfigNode works for real, as the plugin's job runs through
// it; the flight state is plain settable fields, set by the host's part (the example, the tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Imitates the few KSP types that the plugin and the tests touch: an addon attribute, a
/// list-backed ConfigNode that can parse and print cfg text, a two-argument event, and static
/// flight-state fields that the tests set directly.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public ConfigNode[] GetNodes(string name)
    {
        return nodes.FindAll(node => node.name == name).ToArray();
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(node => node.name == name);
    }

    public string GetValue(string name)
    {
        Value found = values.Find(value => value.name == name);
        return found != null ? found.value : null;
    }

    public bool HasValue(string name)
    {
        return values.Exists(value => value.name == name);
    }

    public void SetValue(string name, string value)
    {
        // A name with no existing value throws a NullReferenceException here, unlike KSP's
        // ConfigNode, whose SetValue returns false when the value is missing unless it is asked to
        // create it.
        values.Find(item => item.name == name).value = value;
    }

    public void AddValue(string name, string value)
    {
        values.Add(new Value(name, value));
    }

    public void AddNode(ConfigNode node)
    {
        nodes.Add(node);
    }

    // Reads KSP's cfg syntax: `Name` then `{ ... }`, the brace on the same line or the next;
    // `key = value` lines; `//` comments. The root node holds the file's top-level nodes.
    public static ConfigNode Load(string path)
    {
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pendingName = null;
        foreach (string rawLine in File.ReadAllLines(path))
        {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = (comment >= 0 ? rawLine.Substring(0, comment) : rawLine).Trim();
            int equals = line.IndexOf('=');
            if (line.EndsWith("{", StringComparison.Ordinal))
            {
                string nodeName = line.Substring(0, line.Length - 1).Trim();
                var node = new ConfigNode(nodeName.Length > 0 ? nodeName : pendingName);
                open.Peek().AddNode(node);
                open.Push(node);
            }
            else if (line == "}")
            {
                open.Pop();
            }
            else if (equals >= 0)
            {
                open.Peek().AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
            else if (line.Length > 0)
            {
                pendingName = line;
            }
        }

        return open.Pop();
    }

    public override string ToString()
    {
        var text = new StringBuilder();
        Write(text, "");
        return text.ToString();
    }

    private void Write(StringBuilder text, string indent)
    {
        text.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (Value value in values)
        {
            text.Append(indent).Append('\t').Append(value.name).Append(" = ").Append(value.value).Append('\n');
        }

        foreach (ConfigNode node in nodes)
        {
            node.Write(text, indent + "\t");
        }

        text.Append(indent).Append("}\n");
    }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt)
    {
        handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    public void Fire(T1 data0, T2 data1)
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            handler(data0, data1);
        }
    }
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}

public class Vessel : MonoBehaviour
{
    public CelestialBody mainBody;
    public bool directSunlight;
    public double solarFlux;
}

public class CelestialBody : MonoBehaviour
{
}

public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;
}

public static class PhysicsGlobals
{
    public static double SolarLuminosityAtHome;
}
