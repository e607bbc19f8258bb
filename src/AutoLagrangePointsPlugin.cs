/*
 * Adds up to two extra bodies per eligible planet to the Kopernicus configuration, placed at
 * approximate L1 and L2 distances on copies of that planet's orbit. Start registers GeneratePoints
 * on the Kopernicus loader-apply event, and OnDestroy removes it. GeneratePoints first collects
 * gravitational parameters by body name and identifier, filling in missing gravParameter values.
 * It then derives Hill-sphere distances, a period, a shared sphere of influence and clamped point
 * gravParameters, and AddPoint builds each new node. A camera pre-cull hook separately restores
 * the sun light's intensity while the active vessel orbits one of the generated points.
 */
using Kopernicus;
using Kopernicus.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Created once, at the Instantly startup stage; Awake keeps the object alive across scene loads so
/// both the event registration and the camera hook persist.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class AutoLagrangePointsPlugin : MonoBehaviour
{
    /// <summary>
    /// Gravitational constant in SI units, used only to turn a configured mass into a
    /// gravParameter.
    /// </summary>
    private const double GravitationalConstant = 6.67408E-11;
    /// <summary>
    /// Converts geeASL, given in multiples of g, into m/s² for the surface-gravity fallback.
    /// </summary>
    private const double StandardGravity = 9.80665;
    /// <summary>
    /// Radius in metres given to every generated body.
    /// </summary>
    private const double PointRadius = 1000.0;
    /// <summary>
    /// Lower and upper bounds of the clamp applied to each generated gravParameter.
    /// </summary>
    private const double MinPointGravParameter = 5e4;
    private const double MaxPointGravParameter = 5e5;
    /// <summary>
    /// Scales the acceleration term in TryCalculatePointGravParameter before clamping.
    /// </summary>
    private const double PointGravityScale = 0.01;
    /// <summary>
    /// Last sun intensity seen above 0.01, reused when flux-based recovery has no flux to work
    /// from.
    /// </summary>
    private float _lastValidSunIntensity = 0.8f;

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
        // Without the event, nothing is ever generated; the component only logs and keeps running
        // the camera hook.
        if (Events.OnLoaderApply == null)
        {
            Debug.LogError("[AutoLagrangePoints] Kopernicus loader event is unavailable.");
            return;
        }

        Events.OnLoaderApply.Add(GeneratePoints);
        Debug.Log("[AutoLagrangePoints] Registered Kopernicus loader callback.");
    }

    private void OnDestroy()
    {
        if (Events.OnLoaderApply != null)
        {
            // Unregisters so the destroyed component's method is not invoked by later loader runs.
            Events.OnLoaderApply.Remove(GeneratePoints);
        }
    }

    private void OnEnable()
    {
        // Camera.onPreCull is a static event, so the handler is added on enable and removed on
        // disable to avoid calls into a disabled component.
        Camera.onPreCull += OnCameraPreCull;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= OnCameraPreCull;
    }

    /// <summary>
    /// Runs before every camera culls, so it must stay cheap; it only acts in flight when the
    /// active vessel's main body is a generated point.
    /// </summary>
    private void OnCameraPreCull(Camera cam)
    {
        if (!HighLogic.LoadedSceneIsFlight || FlightGlobals.ActiveVessel == null)
            return;
        
        Vessel v = FlightGlobals.ActiveVessel;
        CelestialBody body = v.mainBody;
        if (body == null || !IsGeneratedPointName(body.name))
            return;
            
        Light sun = (Sun.Instance != null) ? Sun.Instance.sunLight : null;
        if (sun == null)
            return;
            
        // Cache baseline intensity while it is valid
        if (sun.intensity > 0.01f)
        {
            _lastValidSunIntensity = sun.intensity;
        }
        else if (v.directSunlight)
        {
            // Recover from intensity = 0 using the vessel's solar flux.
            double homeLum = PhysicsGlobals.SolarLuminosityAtHome > 0
                             ? PhysicsGlobals.SolarLuminosityAtHome
                             : 1360.0;  // W/m² fallback
            // For example, a solarFlux of 680 with a home luminosity of 1360 gives 0.5 × 0.8 =
            // 0.4. A flux of 3000 gives about 1.76, which the clamp cuts to 1.2.
            float raw      = (float)(v.solarFlux / homeLum) * 0.8f;
            const float MIN_INTENSITY  = 0.05f;
            const float MAX_INTENSITY  = 1.2f;

            float recovered;
            // With direct sunlight but zero flux, the ratio carries no information, so the cached
            // intensity is used instead.
            if (v.solarFlux > 0.0)
            {
                recovered = Mathf.Clamp(raw, MIN_INTENSITY, MAX_INTENSITY);
            }
            else
            {
                recovered = _lastValidSunIntensity;
            }
            
            // The light is written only when its intensity has dropped to 0.01 or below and the
            // vessel is in direct sunlight; otherwise it is left untouched.
            sun.intensity = recovered;
        }
    }

    private void GeneratePoints(Loader loader, ConfigNode kopernicusNode)
    {
        ConfigNode[] bodies = kopernicusNode.GetNodes("Body");
        // Holds both the name and the identifier as keys, so a referenceBody given as either one
        // resolves. A later body with the same key overwrites an earlier one.
        var bodyGravParameters = new Dictionary<string, double>(StringComparer.Ordinal);
        // Shared with AddPoint, which also adds each generated name so duplicates are refused.
        var existingNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (ConfigNode bodyNode in bodies)
        {
            string bodyName = bodyNode.GetValue("name");
            if (string.IsNullOrEmpty(bodyName))
            {
                continue;
            }

            existingNames.Add(bodyName);
            ConfigNode properties = bodyNode.GetNode("Properties");
            double gravParameter;
            // May write a derived gravParameter back into the body's Properties node.
            if (TryGetGravParameter(properties, out gravParameter))
            {
                bodyGravParameters[bodyName] = gravParameter;
                string bodyIdentifier = bodyNode.GetValue("identifier");
                if (!string.IsNullOrEmpty(bodyIdentifier))
                {
                    bodyGravParameters[bodyIdentifier] = gravParameter;
                }
            }
        }

        int generatedBodies = 0;

        foreach (ConfigNode bodyNode in bodies)
        {
            string bodyName = bodyNode.GetValue("name");
            ConfigNode orbit = bodyNode.GetNode("Orbit");
            ConfigNode properties = bodyNode.GetNode("Properties");

            if (string.IsNullOrEmpty(bodyName) || orbit == null || properties == null)
            {
                continue;
            }

            // Keeps points from being generated around bodies whose names already mark them as
            // points.
            if (IsGeneratedPointName(bodyName))
            {
                continue;
            }

            string parentName = orbit.GetValue("referenceBody");

            if (string.IsNullOrEmpty(parentName))
            {
                Debug.LogWarning("[AutoLagrangePoints] Skipping " + bodyName + ": Orbit has no referenceBody.");
                continue;
            }

            double parentGm;
            // The parent must have yielded a gravParameter in the first pass; otherwise this body
            // gets no points.
            if (!bodyGravParameters.TryGetValue(parentName, out parentGm))
            {
                Debug.LogWarning("[AutoLagrangePoints] Skipping " + bodyName + ": no usable gravParameter found for parent " + parentName + ".");
                continue;
            }

            double planetGm;
            double semiMajorAxis;
            double planetRadius;

            if (!bodyGravParameters.TryGetValue(bodyName, out planetGm) ||
                !TryGetPositiveValue(orbit, "semiMajorAxis", out semiMajorAxis) ||
                !TryGetPositiveValue(properties, "radius", out planetRadius))
            {
                Debug.LogWarning("[AutoLagrangePoints] Skipping " + bodyName + ": missing or invalid gravParameter, semiMajorAxis, or radius.");
                continue;
            }

            // Hill-sphere series. If planetGm/(parentGm+planetGm) = 3e-6, then massRatio = 1e-6 and its
            // cube root is 0.01, so hillRadius = 0.01·a. L1 sits hill·(1 − 0.00333 − 0.0000111)
            // inside the planet's orbit and L2 sits hill·(1 + 0.00333 − 0.0000111) outside it.
            double massRatio = planetGm / (parentGm + planetGm) / 3.0;
            double cubeRootMassRatio = Math.Pow(massRatio, 1.0 / 3.0);
            double squaredCubeRootMassRatio = cubeRootMassRatio * cubeRootMassRatio;
            double hillRadius = semiMajorAxis * cubeRootMassRatio;
            double l1InwardSeries = hillRadius * (1.0 - cubeRootMassRatio / 3.0 - squaredCubeRootMassRatio / 9.0);
            double l2OutwardSeries = hillRadius * (1.0 + cubeRootMassRatio / 3.0 - squaredCubeRootMassRatio / 9.0);

            // L1 must lie more than 1.5 planet radii from the planet's centre. For a 6e5 m radius,
            // the inward distance must exceed 9e5 m. The other two checks keep both point orbits
            // at positive distances.
            if (l1InwardSeries <= planetRadius * 1.5 || semiMajorAxis - l1InwardSeries <= 0.0 || semiMajorAxis + l2OutwardSeries <= 0.0)
            {
                Debug.LogWarning("[AutoLagrangePoints] Skipping " + bodyName + ": calculated L1/L2 orbit is not valid for this body.");
                continue;
            }

            double period;
            if (!TryGetPositiveValue(orbit, "period", out period))
            {
                // Kepler's third law using the parent's gravParameter only. For example, a = 1e10
                // and GM = 1e18 give sqrt(1e12) = 1e6, times 2π ≈ 6.28e6 s.
                period = 2.0 * Math.PI * Math.Sqrt(semiMajorAxis * semiMajorAxis * semiMajorAxis / parentGm);
            }

            // One sphere of influence, 10% of the L1 distance, is shared by both points.
            double pointSphereOfInfluence = l1InwardSeries * 0.1;
            // Angular velocity of the planet's orbit; its square enters the acceleration term.
            double angularVelocity = 2.0 * Math.PI / period;
            double angularVelocitySquared = angularVelocity * angularVelocity;
            double l1PointGm;
            double l2PointGm;

            // L1 is passed parent distance a − l1 and planet distance l1; L2 is passed a + l2 and
            // l2.
            if (!TryCalculatePointGravParameter(parentGm, planetGm, semiMajorAxis - l1InwardSeries, l1InwardSeries, angularVelocitySquared, pointSphereOfInfluence, out l1PointGm) ||
                !TryCalculatePointGravParameter(parentGm, planetGm, semiMajorAxis + l2OutwardSeries, l2OutwardSeries, angularVelocitySquared, pointSphereOfInfluence, out l2PointGm))
            {
                Debug.LogWarning("[AutoLagrangePoints] Skipping " + bodyName + ": could not calculate finite L1/L2 gravitational parameters.");
                continue;
            }

            string planetDisplayName = properties.GetValue("displayName") ?? bodyName;
            Debug.Log("[AutoLagrangePoints] " + bodyName + " point gravParameters: L1=" + Format(l1PointGm) + ", L2=" + Format(l2PointGm) + ".");
            // AddPoint returns 1 or 0, so the total counts only nodes actually appended.
            generatedBodies += AddPoint(
                kopernicusNode,
                orbit,
                properties,
                existingNames,
                bodyName + "-L1",
                "[L1] " + planetDisplayName,
                semiMajorAxis - l1InwardSeries,
                period,
                pointSphereOfInfluence,
                l1PointGm,
                "Inner Lagrange point.");

            generatedBodies += AddPoint(
                kopernicusNode,
                orbit,
                properties,
                existingNames,
                bodyName + "-L2",
                "[L2] " + planetDisplayName,
                semiMajorAxis + l2OutwardSeries,
                period,
                pointSphereOfInfluence,
                l2PointGm,
                "Outer Lagrange point.");
        }

        Debug.Log("[AutoLagrangePoints] Generated " + generatedBodies + " L1/L2 body nodes.");
    }

    /// <summary>
    /// Builds a Body node from a Jool template with atmosphere, ocean and rings removed, and an
    /// invisible scaled version. Its orbit is copied from the planet with only the semi-major axis,
    /// period, colours, mode and icon replaced. The orbital period is also used as the rotation
    /// period. Returns 0 without changing the config when the name is already taken.
    /// </summary>
    private static int AddPoint(
        ConfigNode root,
        ConfigNode sourceOrbit,
        ConfigNode sourceProperties,
        HashSet<string> existingNames,
        string pointName,
        string displayName,
        double semiMajorAxis,
        double period,
        double sphereOfInfluence,
        double gravParameter,
        string description)
    {
        // HashSet.Add returns false for an existing name and otherwise records this one, so a
        // second call with the same name is refused.
        if (!existingNames.Add(pointName))
        {
            Debug.LogWarning("[AutoLagrangePoints] Body already exists; skipping " + pointName + ".");
            return 0;
        }

        var bodyNode = new ConfigNode("Body");
        bodyNode.AddValue("name", pointName);
        bodyNode.AddValue("cacheFile", "AutoLagrangePoints/Cache/" + pointName + ".bin");

        var templateNode = new ConfigNode("Template");
        templateNode.AddValue("name", "Jool");
        templateNode.AddValue("removeAtmosphere", "true");
        templateNode.AddValue("removeOcean", "true");
        templateNode.AddValue("removeRings", "true");
        bodyNode.AddNode(templateNode);

        var propertiesNode = new ConfigNode("Properties");
        propertiesNode.AddValue("displayName", displayName);
        propertiesNode.AddValue("description", description);
        propertiesNode.AddValue("radius", Format(PointRadius));
        propertiesNode.AddValue("gravParameter", Format(gravParameter));
        propertiesNode.AddValue("sphereOfInfluence", Format(sphereOfInfluence));
        propertiesNode.AddValue("isHomeWorld", "false");
        propertiesNode.AddValue("selectable", "true");
        propertiesNode.AddValue("rotates", "true");
        propertiesNode.AddValue("tidallyLocked", "false");
        propertiesNode.AddValue("rotationPeriod", Format(period));
        propertiesNode.AddValue("inverseRotThresholdAltitude", "10");
        propertiesNode.AddValue("timewarpAltitudeLimits", "0 0 0 0 0 0 0 0");
        propertiesNode.AddValue("castsShadows", "false");
        bodyNode.AddNode(propertiesNode);

        // Copying leaves the planet's own Orbit node unchanged and inherits every other orbital
        // value from it.
        ConfigNode orbitNode = CloneNode(sourceOrbit);
        SetValue(orbitNode, "semiMajorAxis", Format(semiMajorAxis));
        SetValue(orbitNode, "period", Format(period));
        SetValue(orbitNode, "color", "0.2, 0.85, 1.0, 0.30");
        SetValue(orbitNode, "iconColor", "0.2, 0.85, 1.0, 1.0");
        SetValue(orbitNode, "mode", "OFF");
        SetValue(orbitNode, "icon", "OBJ");
        bodyNode.AddNode(orbitNode);

        var scaledVersionNode = new ConfigNode("ScaledVersion");
        scaledVersionNode.AddValue("invisible", "true");
        bodyNode.AddNode(scaledVersionNode);

        // GeneratePoints loops over the array fetched before any additions, so appended nodes are
        // not revisited.
        root.AddNode(bodyNode);
        return 1;
    }

    /// <summary>
    /// Computes 0.01 × (2·GMparent/rp³ + 2·GMbody/rb³ + ω²) × soi³, clamped to the range 5e4–5e5.
    /// For example, a term of 1e-6 with soi = 1e8 gives 1e-6 × 1e24 × 0.01 = 1e16, which is clamped
    /// to 5e5. A zero distance yields infinity and returns false.
    /// </summary>
    private static bool TryCalculatePointGravParameter(
        double parentGravParameter,
        double bodyGravParameter,
        double parentDistance,
        double bodyDistance,
        double angularVelocitySquared,
        double sphereOfInfluence,
        out double gravParameter)
    {
        double parentCentralAcceleration = 2.0 * parentGravParameter / (parentDistance * parentDistance * parentDistance);
        double bodyCentralAcceleration = 2.0 * bodyGravParameter / (bodyDistance * bodyDistance * bodyDistance);
        double accelerationTerm = parentCentralAcceleration + bodyCentralAcceleration + angularVelocitySquared;
        double rawGravParameter = PointGravityScale * accelerationTerm * sphereOfInfluence * sphereOfInfluence * sphereOfInfluence;

        if (double.IsNaN(rawGravParameter) || double.IsInfinity(rawGravParameter) || rawGravParameter <= 0.0)
        {
            gravParameter = 0.0;
            return false;
        }

        gravParameter = Math.Max(MinPointGravParameter, Math.Min(MaxPointGravParameter, rawGravParameter));
        return true;
    }

    /// <summary>
    /// Tries sources in this order: an explicit gravParameter, then mass × G, then geeASL × g ×
    /// radius². For example, geeASL 1 and radius 6e5 give 9.80665 × 3.6e11 ≈ 3.53e12. A derived
    /// value is written back into the node.
    /// </summary>
    private static bool TryGetGravParameter(ConfigNode properties, out double gravParameter)
    {
        gravParameter = 0.0;
        if (properties == null)
        {
            return false;
        }

        if (TryGetPositiveValue(properties, "gravParameter", out gravParameter))
        {
            return true;
        }

        double mass;
        if (TryGetPositiveValue(properties, "mass", out mass))
        {
            gravParameter = mass * GravitationalConstant;
        }
        else
        {
            double geeAsl;
            double radius;
            if (TryGetPositiveValue(properties, "geeASL", out geeAsl) && TryGetPositiveValue(properties, "radius", out radius))
            {
                gravParameter = geeAsl * StandardGravity * radius * radius;
            }
            else
            {
                return false;
            }
        }

        // Very large inputs can overflow the product to infinity, so the result is checked before
        // it is stored.
        if (gravParameter <= 0.0 || double.IsNaN(gravParameter) || double.IsInfinity(gravParameter))
        {
            return false;
        }

        SetValue(properties, "gravParameter", Format(gravParameter));
        return true;
    }

    /// <summary>
    /// A null node or a missing key gives null text, which TryParse rejects. Parsing uses the
    /// invariant culture, and zero or negative values fail.
    /// </summary>
    private static bool TryGetPositiveValue(ConfigNode node, string key, out double value)
    {
        value = 0.0;
        string text = node != null ? node.GetValue(key) : null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Recursive deep copy that keeps the order of values and child nodes.
    /// </summary>
    private static ConfigNode CloneNode(ConfigNode source)
    {
        var copy = new ConfigNode(source.name);

        foreach (ConfigNode.Value value in source.values)
        {
            copy.AddValue(value.name, value.value);
        }

        foreach (ConfigNode node in source.nodes)
        {
            copy.AddNode(CloneNode(node));
        }

        return copy;
    }

    /// <summary>
    /// Replaces an existing value or adds a new one, so a key absent from the copied orbit still
    /// gets set.
    /// </summary>
    private static void SetValue(ConfigNode node, string key, string value)
    {
        if (node.HasValue(key))
        {
            node.SetValue(key, value);
        }
        else
        {
            node.AddValue(key, value);
        }
    }

    /// <summary>
    /// Any body whose name ends in -L1 or -L2 counts as generated, whether or not this code created
    /// it.
    /// </summary>
    private static bool IsGeneratedPointName(string name)
    {
        return name.EndsWith("-L1", StringComparison.Ordinal) || name.EndsWith("-L2", StringComparison.Ordinal);
    }

    /// <summary>
    /// Round-trip format with invariant culture, so written numbers parse back to the same double
    /// and always use a dot as the decimal separator.
    /// </summary>
    private static string Format(double value)
    {
        return value.ToString("R", CultureInfo.InvariantCulture);
    }
}
