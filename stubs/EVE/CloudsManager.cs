// Stand-in for EVE's cloud manager, outside code that can't be had here. Clouds are not rendered:
// the list holds EVE's cloud layers, empty until layers are added as EVE's loader would.
using System.Collections.Generic;

namespace Atmosphere
{
    /// <summary>A layer's band, in metres from the planet's centre.</summary>
    public class CloudVolume
    {
        public float InnerSphereRadius { get; set; }
        public float OuterSphereRadius { get; set; }
        public float PlanetRadius { get; set; }
    }

    public class CloudLayer
    {
        public string Body { get; set; }
        public CloudVolume LayerRaymarchedVolume { get; set; }
    }

    public static class CloudsManager
    {
        private static readonly List<CloudLayer> layers = new List<CloudLayer>();

        public static List<CloudLayer> GetObjectList()
        {
            return layers;
        }
    }
}
