// Stand-in for the Kopernicus mod, which KSP loads beside this plugin: only its loader event and
// the Loader type that the event hands on. Kopernicus fires the event before it builds its bodies.
namespace Kopernicus
{
    public static class Events
    {
        public static EventData<Configuration.Loader, ConfigNode> OnLoaderApply = new EventData<Configuration.Loader, ConfigNode>();
    }
}

namespace Kopernicus.Configuration
{
    public class Loader
    {
    }
}
