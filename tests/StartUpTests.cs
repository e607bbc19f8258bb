/*
 * Checks that the plugin adds points only while it is alive, and that it logs an error when the
 * Kopernicus loader event is absent.
 */
using Kopernicus;
using Kopernicus.Configuration;
using UnityEngine;
using Xunit;

public class StartUpTests : PluginHost
{
    [Fact]
    public void LoaderEventAddsPointsUntilThePluginIsDestroyed()
    {
        ConfigNode root = ApplyLoader(Body("Sun", null, null, "gravParameter", "1E+18"), Body("Kerbin", "Sun", "1E+10", "gravParameter", "3E+12", "radius", "600000"));
        Assert.Equal(new[] { "Sun", "Kerbin", "Kerbin-L1", "Kerbin-L2" }, Names(root));

        // Destroying the plugin unhooks its handler, so the same input then comes back with no
        // points added.
        UnityEngine.Object.Destroy(Plugin);
        root = ApplyLoader(Body("Sun", null, null, "gravParameter", "1E+18"), Body("Kerbin", "Sun", "1E+10", "gravParameter", "3E+12", "radius", "600000"));
        Assert.Equal(new[] { "Sun", "Kerbin" }, Names(root));
    }

    [Fact]
    public void MissingLoaderEventIsLoggedAsAnError()
    {
        EventData<Loader, ConfigNode> loaderEvent = Events.OnLoaderApply;
        // The static event is cleared only for this test, and the finally block restores it so
        // that other tests see the real event.
        Events.OnLoaderApply = null;
        try
        {
            // The error is expected from creating a second plugin while the event is null.
            UnityEngine.Object.Destroy(new GameObject("Second").AddComponent(typeof(AutoLagrangePointsPlugin)));
        }
        finally
        {
            Events.OnLoaderApply = loaderEvent;
        }

        Assert.Contains("[ERR] [AutoLagrangePoints] Kopernicus loader event is unavailable.", Log.ToString());
    }
}
