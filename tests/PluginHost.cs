using Kopernicus;
using Kopernicus.Configuration;
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

// The tests share static host state: Kopernicus's event, Camera.onPreCull, the flight globals.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the plugin as KSP does, captures its log, and destroys it after each test.
public abstract class PluginHost : IDisposable
{
    protected readonly StringWriter Log = new StringWriter();
    protected readonly Component Plugin;
    private readonly TextWriter _console = Console.Out;

    protected PluginHost()
    {
        Console.SetOut(Log);
        Plugin = new GameObject("AutoLagrangePoints").AddComponent(typeof(AutoLagrangePointsPlugin));
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Plugin);
        Console.SetOut(_console);
    }

    // A Body node; an Orbit is added where semiMajorAxis is given. Properties come as key, value pairs.
    protected static ConfigNode Body(string name, string referenceBody, string semiMajorAxis, params string[] properties)
    {
        var body = new ConfigNode("Body");
        body.AddValue("name", name);
        var propertiesNode = new ConfigNode("Properties");
        for (int i = 0; i < properties.Length; i += 2)
        {
            propertiesNode.AddValue(properties[i], properties[i + 1]);
        }

        body.AddNode(propertiesNode);
        if (semiMajorAxis != null)
        {
            var orbit = new ConfigNode("Orbit");
            if (referenceBody != null)
            {
                orbit.AddValue("referenceBody", referenceBody);
            }

            orbit.AddValue("semiMajorAxis", semiMajorAxis);
            body.AddNode(orbit);
        }

        return body;
    }

    // Fires the loader event, as Kopernicus does, on a root node holding the given bodies.
    protected static ConfigNode ApplyLoader(params ConfigNode[] bodies)
    {
        var root = new ConfigNode("Kopernicus");
        root.nodes.AddRange(bodies);
        Events.OnLoaderApply.Fire(new Loader(), root);
        return root;
    }

    protected static string[] Names(ConfigNode root)
    {
        return Array.ConvertAll(root.GetNodes("Body"), body => body.GetValue("name"));
    }

    protected static ConfigNode Find(ConfigNode root, string name)
    {
        return Array.Find(root.GetNodes("Body"), body => body.GetValue("name") == name);
    }

    protected static double Number(ConfigNode node, string key)
    {
        return double.Parse(node.GetValue(key), CultureInfo.InvariantCulture);
    }
}
