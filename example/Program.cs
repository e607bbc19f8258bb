// The hosts' part, as KSP and Kopernicus do it: starts the plugin, applies Kopernicus's loader to
// the bodies of a cfg file, prints them, then draws each `Flight` node of the file as one frame.
using Kopernicus;
using Kopernicus.Configuration;
using System;
using System.Globalization;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: Example.exe <system.cfg>");
            return 1;
        }

        ConfigNode file = ConfigNode.Load(args[0]);
        foreach (Type type in typeof(AutoLagrangePointsPlugin).Assembly.GetTypes())
        {
            if (type.IsDefined(typeof(KSPAddon), false))
            {
                new GameObject(type.Name).AddComponent(type);
            }
        }

        ConfigNode kopernicusNode = file.GetNode("Kopernicus");
        Events.OnLoaderApply.Fire(new Loader(), kopernicusNode);
        Console.WriteLine(kopernicusNode.ToString());

        foreach (ConfigNode frame in file.GetNodes("Flight"))
        {
            DrawFrame(frame);
        }

        return 0;
    }

    private static void DrawFrame(ConfigNode frame)
    {
        HighLogic.LoadedSceneIsFlight = true;
        FlightGlobals.ActiveVessel = new Vessel
        {
            mainBody = new CelestialBody { name = frame.GetValue("body") },
            directSunlight = bool.Parse(frame.GetValue("directSunlight")),
            solarFlux = double.Parse(frame.GetValue("solarFlux"), CultureInfo.InvariantCulture)
        };
        if (frame.HasValue("homeLuminosity"))
        {
            PhysicsGlobals.SolarLuminosityAtHome = double.Parse(frame.GetValue("homeLuminosity"), CultureInfo.InvariantCulture);
        }

        if (Sun.Instance == null)
        {
            Sun.Instance = new Sun { sunLight = new Light() };
        }

        if (frame.HasValue("sunIntensity"))
        {
            Sun.Instance.sunLight.intensity = float.Parse(frame.GetValue("sunIntensity"), CultureInfo.InvariantCulture);
        }

        // Unity calls onPreCull for each camera before it culls the frame.
        if (Camera.onPreCull != null)
        {
            Camera.onPreCull(new Camera());
        }

        Console.WriteLine("Flight frame at " + frame.GetValue("body") + ": sun intensity " + Sun.Instance.sunLight.intensity.ToString(CultureInfo.InvariantCulture));
    }
}
