/*
 * Checks the L1 and L2 bodies the plugin appends when the Kopernicus loader event fires: their
 * orbit distances, sphere of influence, template flags, gravity and period, and which input bodies
 * are skipped and with what warnings. Each test builds body nodes with the host's Body helper and
 * runs them through ApplyLoader. It then reads the changed tree with Find, Number and Names.
 * Asserting on exact strings and value orders pins down both what the plugin writes and the order
 * in which it writes it.
 */
using System;
using Xunit;

public class PointGenerationTests : PluginHost
{
    // planetGm / (parentGm + planetGm) = 3e-6, as in the plugin's comment: massRatio 1e-6, its cube root
    // 0.01, Hill radius 0.01 · 1e10 = 1e8 m.
    private static ConfigNode HillSystem(string planetGravParameter, string period)
    {
        ConfigNode planet = Body("Kerbin", "Sun", "1E+10", "gravParameter", planetGravParameter, "radius", "600000");
        planet.GetNode("Orbit").AddValue("inclination", "5");
        // A null period adds no period value, so the plugin has to derive one, as the last test
        // checks.
        if (period != null)
        {
            planet.GetNode("Orbit").AddValue("period", period);
        }

        // The Sun has no parent or distance, so it is only the reference body and never gets
        // points of its own.
        return ApplyLoader(Body("Sun", null, null, "gravParameter", "9.99997E+17"), planet);
    }

    [Fact]
    public void PointsSitAtTheHillSeriesDistances()
    {
        ConfigNode root = HillSystem("3E+12", null);
        ConfigNode l1 = Find(root, "Kerbin-L1");
        ConfigNode l2 = Find(root, "Kerbin-L2");

        // L1: 1e8 · (1 − 1/300 − 1/90000) = 99665555.556 m inside; L2: 1e8 · (1 + 1/300 − 1/90000)
        // = 100332222.222 m outside.
        Assert.Equal(9900334444.444, Number(l1.GetNode("Orbit"), "semiMajorAxis"), 0.01);
        Assert.Equal(10100332222.222, Number(l2.GetNode("Orbit"), "semiMajorAxis"), 0.01);
        // Both points get one tenth of the L1 offset from the planet, 99665555.556 / 10, even
        // though L2 sits farther out.
        Assert.Equal(9966555.556, Number(l1.GetNode("Properties"), "sphereOfInfluence"), 0.001);
        Assert.Equal(9966555.556, Number(l2.GetNode("Properties"), "sphereOfInfluence"), 0.001);

        // The template strips atmosphere, ocean and rings from Jool, and the names and values must
        // come in this order.
        Assert.Equal(new[] { "Jool", "true", "true", "true" }, l1.GetNode("Template").values.ConvertAll(value => value.value));
        Assert.Equal(new[] { "name", "removeAtmosphere", "removeOcean", "removeRings" }, l1.GetNode("Template").values.ConvertAll(value => value.name));
        // The radius is fixed at 1000 m and is not taken from the planet's 600000 m.
        Assert.Equal("1000", l1.GetNode("Properties").GetValue("radius"));
        // The points orbit the planet's parent rather than the planet, and they copy its
        // inclination of 5.
        Assert.Equal("Sun", l1.GetNode("Orbit").GetValue("referenceBody"));
        Assert.Equal("5", l1.GetNode("Orbit").GetValue("inclination"));
        Assert.Equal("true", l1.GetNode("ScaledVersion").GetValue("invisible"));

        ConfigNode planetOrbit = Find(root, "Kerbin").GetNode("Orbit");
        // The planet's own orbit keeps exactly the values it was given, with no values added and
        // no numbers rewritten.
        Assert.Equal(new[] { "referenceBody", "semiMajorAxis", "inclination" }, planetOrbit.values.ConvertAll(value => value.name));
        Assert.Equal("1E+10", planetOrbit.GetValue("semiMajorAxis"));
    }

    [Fact]
    public void GravParameterIsDerivedWrittenBackAndFoundByIdentifier()
    {
        // Ceto gives a mass instead of a gravParameter, and its moon Pelle gives only a surface
        // gravity, so both values have to be derived.
        ConfigNode planet = Body("Ceto", "Sun", "2E+10", "radius", "320000", "mass", "4.5E+21");
        planet.AddValue("identifier", "Example/Ceto");
        // The moon names its parent by Ceto's identifier rather than its name, and the parent is
        // still found.
        ConfigNode moon = Body("Pelle", "Example/Ceto", "2800000", "radius", "60000", "geeASL", "0.03");
        ConfigNode root = ApplyLoader(Body("Sun", null, null, "gravParameter", "1E+18"), planet, moon);

        // G · m = 6.67408e-11 · 4.5e21; geeASL · g0 · R² = 0.03 · 9.80665 · 6e4².
        Assert.Equal(3.003336e11, Number(planet.GetNode("Properties"), "gravParameter"), 1e-3);
        Assert.Equal(1.0591182e9, Number(moon.GetNode("Properties"), "gravParameter"), 1e-3);
        // The input bodies stay in their order, and the points for each body follow in the same
        // order, L1 before L2.
        Assert.Equal(new[] { "Sun", "Ceto", "Pelle", "Ceto-L1", "Ceto-L2", "Pelle-L1", "Pelle-L2" }, Names(root));
    }

    [Fact]
    public void UnusableBodiesAndTakenNamesAreSkippedWithWarnings()
    {
        // Each body after the Sun breaks one rule: no parent, an unknown parent, an oversized
        // radius, or a name that collides with a point.
        ConfigNode root = ApplyLoader(
            Body("Sun", null, null, "gravParameter", "1E+18"),
            Body("Drifter", null, "1E+10", "gravParameter", "3E+12", "radius", "600000"),
            Body("Orphan", "Nowhere", "1E+10", "gravParameter", "3E+12", "radius", "600000"),
            Body("Bloated", "Sun", "1E+10", "gravParameter", "3E+12", "radius", "7E+7"),
            Body("Twin-L1", "Sun", "1E+10", "gravParameter", "3E+12", "radius", "600000"),
            Body("Twin", "Sun", "1E+10", "gravParameter", "3E+12", "radius", "600000"));

        // Only Twin-L2 is added. Twin's L1 is dropped because a body already has that name, and
        // the body named Twin-L1 gets no points of its own.
        Assert.Equal(new[] { "Sun", "Drifter", "Orphan", "Bloated", "Twin-L1", "Twin", "Twin-L2" }, Names(root));
        string log = Log.ToString();
        Assert.Contains("[WRN] [AutoLagrangePoints] Skipping Drifter: Orbit has no referenceBody.", log);
        Assert.Contains("[WRN] [AutoLagrangePoints] Skipping Orphan: no usable gravParameter found for parent Nowhere.", log);
        // Bloated differs from Twin only in its radius of 7E+7, so the radius alone makes its
        // points invalid.
        Assert.Contains("[WRN] [AutoLagrangePoints] Skipping Bloated: calculated L1/L2 orbit is not valid for this body.", log);
        Assert.Contains("[WRN] [AutoLagrangePoints] Body already exists; skipping Twin-L1.", log);
    }

    [Fact]
    public void PointGravityIsClampedAndPeriodIsKeptOrFromKepler()
    {
        ConfigNode heavy = Find(HillSystem("3E+12", "1234567"), "Kerbin-L1");
        // With a planet gravParameter of 3e12, the point's gravParameter comes out as the 500000
        // ceiling.
        Assert.Equal("500000", heavy.GetNode("Properties").GetValue("gravParameter"));
        Assert.Equal("1234567", heavy.GetNode("Orbit").GetValue("period"));
        // A given period is copied unchanged into both the orbit's period and the rotation period.
        Assert.Equal("1234567", heavy.GetNode("Properties").GetValue("rotationPeriod"));

        ConfigNode light = Find(HillSystem("1E+9", null), "Kerbin-L2");
        // With a planet gravParameter of only 1e9, the value comes out as the 50000 floor.
        Assert.Equal("50000", light.GetNode("Properties").GetValue("gravParameter"));
        // With no given period, Kepler's law is used with the planet's distance (1e10)³ = 1e30 and
        // the Sun's 9.99997e17, giving 2π · 1000001.5 ≈ 6283195 s.
        Assert.Equal(2.0 * Math.PI * Math.Sqrt(1e30 / 9.99997e17), Number(light.GetNode("Orbit"), "period"), 1e-6);
    }
}
