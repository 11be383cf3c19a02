// Stand-in for Nature's Fury, outside code that can't be had here. Its storm simulation is not
// rebuilt: this holds the values NF publishes, calm and not fresh until something sets them.
using UnityEngine;

namespace NaturesFury
{
    public static class KSPTornadoWeather
    {
        public static float CloudCover;
        public static float Rain;
        public static float WindNow;
        public static Vector3 WindDirWorld;
        public static float VortexProx;
        public static bool PushesCraft;

        public static bool Fresh { get; set; }
    }
}
