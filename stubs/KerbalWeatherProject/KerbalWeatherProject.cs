// Stand-in for the Kerbal Weather Project, outside code that can't be had here. Its climate data
// can't be had either, so this computes a small deterministic climate from its arguments.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KerbalWeatherProject
{
    public class WindSample
    {
        public double uwind;
        public double vwind;
        public double zwind;
    }

    public class AmbientSample
    {
        public double cloudcover;
        public double precipitation_rate;
        public double temperature;
    }

    /// <summary>Wind in m/s: east (u), north (v), up (z); it grows with altitude, varies by latitude band and turns over a 6 h day.</summary>
    public static class climate_api
    {
        public static double uwind(double lat, double lon, double alt, double ut)
        {
            return Speed(lat, alt) * Math.Cos(Heading(lat, lon, ut));
        }

        public static double vwind(double lat, double lon, double alt, double ut)
        {
            return Speed(lat, alt) * Math.Sin(Heading(lat, lon, ut));
        }

        public static double zwind(double lat, double lon, double alt, double ut)
        {
            return 0.2d * Math.Sin(Rad(lon)) * Math.Cos(Rad(lat));
        }

        internal static double Rad(double degrees)
        {
            return degrees * Math.PI / 180d;
        }

        private static double Speed(double lat, double alt)
        {
            return (4d + Math.Max(0d, alt) / 500d) * (1.5d + Math.Cos(3d * Rad(lat)));
        }

        private static double Heading(double lat, double lon, double ut)
        {
            return 2d * Rad(lat) + 0.5d * Rad(lon) + 2d * Math.PI * ut / 21600d;
        }
    }

    /// <summary>The climatology at universal time 0; cloud cover 0..1, precipitation in mm/h, temperature in K.</summary>
    public static class climate_data
    {
        public static WindSample getWind(double lat, double lon, double alt)
        {
            return new WindSample
            {
                uwind = climate_api.uwind(lat, lon, alt, 0d),
                vwind = climate_api.vwind(lat, lon, alt, 0d),
                zwind = climate_api.zwind(lat, lon, alt, 0d)
            };
        }

        public static AmbientSample getAmbientWx2D(double lat, double lon)
        {
            double cover = Mathf.Clamp01((float)(0.5d + 0.7d * Math.Sin(2d * climate_api.Rad(lon)) * Math.Cos(climate_api.Rad(lat))));
            double sinLat = Math.Sin(climate_api.Rad(lat));
            return new AmbientSample
            {
                cloudcover = cover,
                precipitation_rate = 8d * Math.Max(0d, cover - 0.6d),
                temperature = 300d - 45d * sinLat * sinLat - 5d * cover
            };
        }

        /// <summary>3D list at the active vessel: north, east, up wind, pressure (Pa), temperature (K), humidity (%).</summary>
        internal static List<double> Wx3D(double ut)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            AmbientSample ambient = getAmbientWx2D(v.latitude, v.longitude);
            return new List<double>
            {
                climate_api.vwind(v.latitude, v.longitude, v.altitude, ut),
                climate_api.uwind(v.latitude, v.longitude, v.altitude, ut),
                climate_api.zwind(v.latitude, v.longitude, v.altitude, ut),
                101325d * Math.Exp(-v.altitude / 5000d),
                ambient.temperature - 0.0065d * v.altitude,
                Humidity(ambient)
            };
        }

        /// <summary>2D list at the active vessel: cover, precipitation, temperature, surface east, north and up wind, humidity (%).</summary>
        internal static List<double> Wx2D(double ut)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            AmbientSample ambient = getAmbientWx2D(v.latitude, v.longitude);
            return new List<double>
            {
                ambient.cloudcover,
                ambient.precipitation_rate,
                ambient.temperature,
                climate_api.uwind(v.latitude, v.longitude, 0d, ut),
                climate_api.vwind(v.latitude, v.longitude, 0d, ut),
                climate_api.zwind(v.latitude, v.longitude, 0d, ut),
                Humidity(ambient)
            };
        }

        /// <summary>KWP's wind at the active vessel in world axes.</summary>
        internal static Vector3 WorldWind(double ut)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            Vector3d wind = v.east * climate_api.uwind(v.latitude, v.longitude, v.altitude, ut)
                + v.north * climate_api.vwind(v.latitude, v.longitude, v.altitude, ut)
                + v.upAxis * climate_api.zwind(v.latitude, v.longitude, v.altitude, ut);
            return (Vector3)wind;
        }

        private static double Humidity(AmbientSample ambient)
        {
            return 35d + 60d * ambient.cloudcover;
        }
    }

    /// <summary>KWP's climatology flight behaviour: the climate at the current universal time.</summary>
    public class KerbalWxClimo : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<double> getWx3D()
        {
            return climate_data.Wx3D(Planetarium.GetUniversalTime());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<double> getWx2D()
        {
            return climate_data.Wx2D(Planetarium.GetUniversalTime());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetTheWind()
        {
            return climate_data.WorldWind(Planetarium.GetUniversalTime());
        }
    }

    /// <summary>KWP's point-data flight behaviour: the climatology as sampled at universal time 0.</summary>
    public class KerbalWxPoint : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<double> getWx3D()
        {
            return climate_data.Wx3D(0d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<double> getWx2D()
        {
            return climate_data.Wx2D(0d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetTheWind()
        {
            return climate_data.WorldWind(0d);
        }
    }
}
