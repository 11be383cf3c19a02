// Stand-in for Natural Weather, outside code that can't be had here. NW's live weather feed can't be
// reached, so its only weather is the city set in Overrides while UseCity is set and On is on.
using System;
using System.Runtime.CompilerServices;

namespace NaturalWeather
{
    /// <summary>NW's on switch.</summary>
    public class Switch
    {
        public bool Value { get; set; }
    }

    public static class Weather
    {
        public static Switch On = new Switch { Value = true };
    }

    public class CityWeather
    {
        public float WindSpeed;
        public float WindFrom;
        public float WindGusts;
        public float CloudLow;
        public float CloudMid;
        public float CloudHigh;
        public float Precipitation;
        public float Snowfall;
        public float Temperature;
        public float Visibility;
        public int Code;
        public double Latitude;
        public double Longitude;
    }

    /// <summary>The point NW's weather is asked for.</summary>
    public class World
    {
        public readonly double Latitude;
        public readonly double Longitude;

        public World(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public static class Overrides
    {
        public static CityWeather City;
        public static bool UseCity;

        /// <summary>NW's own weight of a city: full at the world's point, none a degree or more away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float CityWeight(World world, double lat, double lon)
        {
            double dLat = lat - world.Latitude;
            double dLon = lon - world.Longitude;
            return (float)Math.Max(0d, 1d - Math.Sqrt(dLat * dLat + dLon * dLon));
        }

        internal static float Weight(World world, CityWeather city)
        {
            return CityWeight(world, city.Latitude, city.Longitude);
        }
    }

    public static class Bridge
    {
        /// <summary>The city's wind at the vessel in world axes, blowing from WindFrom (degrees clockwise from north).</summary>
        public static Vector3d Wind(Vessel v)
        {
            CityWeather city = Overrides.City;
            if (v == null || city == null || !Overrides.UseCity || !Weather.On.Value)
                return Vector3d.zero;
            double speed = city.WindSpeed * Overrides.Weight(new World(v.latitude, v.longitude), city);
            double from = city.WindFrom * Math.PI / 180d;
            return (v.north * -Math.Cos(from) + v.east * -Math.Sin(from)) * speed;
        }
    }
}
