using System;
using System.IO;
using Atmosphere;
using NaturalWeather;
using NaturesFury;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindUnifier.Tests
{
    /// <summary>
    /// One game session on the stand-in: the example's GameData with the given WINDUNIFIER_CONFIG
    /// body (null: no node) and without EVE, booted, with its log captured; disposing quits.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public Session(string config = "")
        {
            Weather.On.Value = true;
            Overrides.City = null;
            Overrides.UseCity = false;
            KSPTornadoWeather.Fresh = false;
            CloudsManager.GetObjectList().Clear();
            string gameData = Start.LayOut(Path.Combine(AppContext.BaseDirectory, "KSP"), "EVE");
            string cfg = Path.Combine(gameData, "WindUnifier", "WindUnifier.cfg");
            if (config == null)
                File.Delete(cfg);
            else
                File.WriteAllText(cfg, "WINDUNIFIER_CONFIG\n{\n" + config + "\n}\n");
            Console.SetOut(Log);
            GameHost.Boot(gameData);
            // The plug-in's state lives on in this process: 30 s on, its first pass in flight
            // injects a fresh climate city.
            GameHost.Run(30);
        }

        public Vessel Vessel
        {
            get { return FlightGlobals.ActiveVessel; }
        }

        public Vessel Fly(double latitude, double longitude, double altitude, double seconds)
        {
            Vessel vessel = GameHost.EnterFlight(latitude, longitude, altitude);
            GameHost.Run(seconds);
            return vessel;
        }

        public int Count(string text)
        {
            return Log.ToString().Split(text).Length - 1;
        }

        /// <summary>What FAR gets for the wind on the vessel's root part.</summary>
        public Vector3 FarWind()
        {
            return FerramAerospaceResearch.FARAtmosphere.windFunction.Function(Vessel.mainBody, Vessel.rootPart, (Vector3)Vessel.CoMD);
        }

        public string Slot()
        {
            var method = FerramAerospaceResearch.FARAtmosphere.windFunction.Function.Method;
            return method.DeclaringType.Name + "." + method.Name;
        }

        public void Dispose()
        {
            GameHost.Quit();
            Console.SetOut(console);
        }

        /// <summary>KWP's climate wind at the vessel now, in world axes.</summary>
        public static Vector3 KwpWind(Vessel v)
        {
            double ut = Planetarium.GetUniversalTime();
            Vector3d wind = v.east * KerbalWeatherProject.climate_api.uwind(v.latitude, v.longitude, v.altitude, ut)
                + v.north * KerbalWeatherProject.climate_api.vwind(v.latitude, v.longitude, v.altitude, ut)
                + v.upAxis * KerbalWeatherProject.climate_api.zwind(v.latitude, v.longitude, v.altitude, ut);
            return (Vector3)wind;
        }

        public static float Cover(Vessel v)
        {
            return (float)KerbalWeatherProject.climate_data.getAmbientWx2D(v.latitude, v.longitude).cloudcover;
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.Equal(expected.x, actual.x, tolerance);
            Assert.Equal(expected.y, actual.y, tolerance);
            Assert.Equal(expected.z, actual.z, tolerance);
        }
    }
}
