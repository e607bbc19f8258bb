/*
 * Checks that the plugin restores the sun light's intensity during camera pre-cull while the
 * active vessel orbits a Lagrange point body. The intensity is derived from solar flux against
 * home luminosity, or else taken from the last valid value.
 */
using UnityEngine;
using Xunit;

public class SunLightTests : PluginHost
{
    // One rendered frame in flight: sets the vessel and the sun light, then calls onPreCull as Unity does.
    private static float Frame(bool inFlight, string body, bool directSunlight, double solarFlux, float intensity)
    {
        HighLogic.LoadedSceneIsFlight = inFlight;
        FlightGlobals.ActiveVessel = new Vessel { mainBody = new CelestialBody { name = body }, directSunlight = directSunlight, solarFlux = solarFlux };
        // A new Sun and Light are made on each frame, so the returned value shows only what this
        // frame's handler set.
        Sun.Instance = new Sun { sunLight = new Light { intensity = intensity } };
        // After the plugin is destroyed, the delegate can be null, and the frame then leaves the
        // light unchanged.
        if (Camera.onPreCull != null)
        {
            Camera.onPreCull(new Camera());
        }

        return Sun.Instance.sunLight.intensity;
    }

    [Fact]
    public void DarkLightAtAPointIsRecoveredFromSolarFlux()
    {
        PhysicsGlobals.SolarLuminosityAtHome = 1360.0;
        // A flux of 680, half of the home value, gives 0.4, while a flux far above home gives 1.2
        // and a flux far below it gives 0.05.
        Assert.Equal(0.4f, Frame(true, "Kerbin-L1", true, 680.0, 0f));
        Assert.Equal(1.2f, Frame(true, "Kerbin-L2", true, 1e6, 0f));
        Assert.Equal(0.05f, Frame(true, "Kerbin-L1", true, 1.0, 0f));

        // No home luminosity: 1360 is assumed.
        PhysicsGlobals.SolarLuminosityAtHome = 0.0;
        Assert.Equal(0.4f, Frame(true, "Kerbin-L1", true, 680.0, 0f));
    }

    [Fact]
    public void WithoutFluxTheLastValidIntensityReturns()
    {
        // Zero flux with no intensity seen before gives 0.8, while a frame that already has 0.9
        // keeps it and makes 0.9 the value used when the flux later drops to zero.
        Assert.Equal(0.8f, Frame(true, "Kerbin-L1", true, 0.0, 0f));
        Assert.Equal(0.9f, Frame(true, "Kerbin-L1", true, 680.0, 0.9f));
        Assert.Equal(0.9f, Frame(true, "Kerbin-L1", true, 0.0, 0f));
    }

    [Fact]
    public void LightIsLeftAloneOutsideAPointAndAfterDestroy()
    {
        PhysicsGlobals.SolarLuminosityAtHome = 1360.0;
        // The light stays dark out of flight, near a body without a point suffix, and without
        // direct sunlight.
        Assert.Equal(0f, Frame(false, "Kerbin-L1", true, 680.0, 0f));
        Assert.Equal(0f, Frame(true, "Kerbin", true, 680.0, 0f));
        Assert.Equal(0f, Frame(true, "Kerbin-L1", false, 680.0, 0f));

        Object.Destroy(Plugin);
        Assert.Equal(0f, Frame(true, "Kerbin-L1", true, 680.0, 0f));
    }
}
