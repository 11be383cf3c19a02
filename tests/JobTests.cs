using System;
using System.Collections.Generic;
using System.Reflection;
using Atmosphere;
using FerramAerospaceResearch;
using KerbalWeatherProject;
using NaturalWeather;
using NaturesFury;
using UnityEngine;
using Xunit;

namespace WindUnifier.Tests
{
    /// <summary>One test a job, each through the booted stand-in game.</summary>
    public class JobTests
    {
        [Fact]
        public void StartupCreatesTheAddonOnceAndShutdownRestoresFar()
        {
            using (var game = new Session())
            {
                // Exactly one behaviour must be booted, and it must be the addon's own Instance,
                // so a second instantiation of the addon would fail here.
                Assert.Single(GameHost.Behaviours);
                Assert.Same(WindUnifierAddon.Instance, GameHost.Behaviours[0]);
                Assert.Contains("v1.4 started", game.Log.ToString());
                // The init line is matched as a whole string, so any change to its wording, to the
                // order of its fields or to the source flags breaks this test.
                Assert.Contains("init: sources nw=True kwp=climate_api far=True nf=True eve=False slot=original patches=8/8", game.Log.ToString());
                // In flight the addon's function owns FAR's slot; after Quit the slot must be back
                // to FARAtmosphere.Calm, the same function a disabled addon leaves in flight, and
                // the API must report inactive.
                game.Fly(0, -45, 2000, 2);
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
                GameHost.Quit();
                Assert.Equal("FARAtmosphere.Calm", game.Slot());
                Assert.Contains("slot restored: FARAtmosphere.Calm", game.Log.ToString());
                Assert.False(API.IsActive);
            }
        }

        [Fact]
        public void SettingsComeFromTheConfigNodeAndBadValuesKeepTheDefault()
        {
            // Traced against the asserts: weight 0.8 and maxTotal 30 are read, the trailing //
            // part being cut off by ConfigNode.Parse; nfTakeoverK 1.5 still ends at 1;
            // eveCloudGain abc keeps 0.25; debugHud yes does not count as true; onlyKerbin FALSE
            // is read as false against a default of true; enabled 1 leaves true.
            using (new Session("weight = 0.8\nmaxTotal = 30 // m/s\nnfTakeoverK = 1.5\neveCloudGain = abc\ndebugHud = yes\nonlyKerbin = FALSE\nenabled = 1"))
            {
                Settings cfg = WindUnifierAddon.Cfg;
                Assert.Equal(0.8f, cfg.weight);
                Assert.Equal(30f, cfg.maxTotal);
                Assert.Equal(1f, cfg.nfTakeoverK);
                Assert.Equal(0.25f, cfg.eveCloudGain);
                Assert.False(cfg.debugHud);
                Assert.False(cfg.onlyKerbin);
                Assert.True(cfg.enabled);
            }
            // Null gives no config node at all, which the log must report; the defaults checked
            // after it are the same values the bad entries above fell back to.
            using (var game = new Session(null))
            {
                Settings cfg = WindUnifierAddon.Cfg;
                Assert.Contains("no WINDUNIFIER_CONFIG, using defaults", game.Log.ToString());
                Assert.Equal(new[] { 0.55f, 0.25f, 250f, 1f }, new[] { cfg.weight, cfg.eveCloudGain, cfg.maxTotal, cfg.nfTakeoverK });
                Assert.True(cfg.enabled && cfg.onlyKerbin && !cfg.debugHud);
            }
        }

        [Fact]
        public void FarSlotIsGuardedInFlightAndLeftAloneWhenDisabled()
        {
            Func<CelestialBody, Part, Vector3, Vector3> other = (body, part, position) => new Vector3(1f, 2f, 3f);
            using (var game = new Session())
            {
                game.Fly(0, -45, 2000, 2);
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
                // The slot still shows the unified wind straight after SetWindFunction, with no
                // frame run in between.
                FARAtmosphere.SetWindFunction(other);
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
                // Writing the field directly bypasses the setter; the unified wind is only
                // expected back after GameHost runs 1.1 s, so the guard must check the slot at
                // least about once a second.
                FARAtmosphere.windFunction = new WindDispatch(other);
                GameHost.Run(1.1);
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
            }
            // Disabled, the addon leaves Calm in place and lets the other mod's function keep the
            // slot through the same 1.1 s.
            using (var game = new Session("enabled = false"))
            {
                game.Fly(0, -45, 2000, 2);
                Assert.Equal("FARAtmosphere.Calm", game.Slot());
                FARAtmosphere.SetWindFunction(other);
                GameHost.Run(1.1);
                Assert.Same(other, FARAtmosphere.windFunction.Function);
            }
        }

        [Fact]
        public void KwpClimateIsTheWindWhileNaturalWeatherIsOff()
        {
            using (var game = new Session())
            {
                // With Natural Weather off, KWP's climate wind is the source.
                Weather.On.Value = false;
                Vessel vessel = game.Fly(10, 30, 3000, 3);
                // Worked gain: 0.25 is the default eveCloudGain, so with a KWP cover of 0.6 the
                // wind is 1 + 0.25 × 0.6 = 1.15 times the climate wind; gain above 1.1 needs cover
                // above 0.4 at this spot.
                float gain = 1f + 0.25f * Session.Cover(vessel);
                Assert.True(gain > 1.1f);
                Session.Near(Session.KwpWind(vessel) * gain, game.FarWind());
                // Higher up the climate wind passes maxTotal (250 m/s) and is cut to it.
                vessel.altitude = 60000;
                Vector3 high = game.FarWind();
                Assert.Equal(250f, high.magnitude, 2);
                // The cut keeps the direction: both normalised vectors agree within 0.001, so the
                // cap scales the whole vector rather than clipping components.
                Session.Near(Session.KwpWind(vessel).normalized, high.normalized, 0.001f);
                // Off Kerbin there is no climate wind while onlyKerbin.
                var mun = new CelestialBody("Mun", 200000, false);
                // The part is null here, so UnifiedWind must answer without one; the position is 1
                // km above the Mun at latitude and longitude 0.
                Assert.Equal(Vector3.zero, API.UnifiedWind(mun, null, (Vector3)mun.GetWorldSurfacePosition(0, 0, 1000)));
            }
        }

        [Fact]
        public void NaturalWeatherWindWinsAndItsCalmIsNotFilledByKwp()
        {
            using (var game = new Session())
            {
                Vessel vessel = game.Fly(20, 45, 2000, 3);
                // The status starts with the source that won, nw, since Natural Weather is on
                // unless a test turns it off.
                Assert.StartsWith("nw |v|=", API.Status);
                float gain = 1f + 0.25f * Session.Cover(vessel);
                // The expected wind is NW's own wind from Bridge.Wind, scaled by the same KWP
                // cover gain as the climate wind.
                Session.Near((Vector3)Bridge.Wind(vessel) * gain, game.FarWind());
                Assert.True(game.FarWind().magnitude > 1f);
                // Dropping the injected city makes NW calm; FAR must get zero at once rather than
                // KWP's climate wind, and the status reads nw-zero once it is refreshed after 1.1
                // s.
                Overrides.UseCity = false;
                Assert.Equal(Vector3.zero, game.FarWind());
                GameHost.Run(1.1);
                Assert.StartsWith("nw-zero |v|=0.0", API.Status);
            }
        }

        [Fact]
        public void KwpClimateIsInjectedAsANaturalWeatherCity()
        {
            using (var game = new Session())
            {
                Vessel vessel = game.Fly(5, 20, 1500, 1.5);
                CityWeather city = Overrides.City;
                WindSample wind = climate_data.getWind(5, 20, 1500);
                // Meteorological from-direction, clockwise from north: u is east and v is north,
                // so both are negated; for example u = 5, v = 0 (blowing east) gives Atan2(−5, −0)
                // = −90°, which 360 is then added to, giving 270°, a wind from the west.
                double from = Math.Atan2(-wind.uwind, -wind.vwind) * 180 / Math.PI;
                Assert.True(Overrides.UseCity);
                Assert.Equal(Math.Sqrt(wind.uwind * wind.uwind + wind.vwind * wind.vwind), city.WindSpeed, 3);
                Assert.Equal(from < 0 ? from + 360 : from, city.WindFrom, 2);
                // The city's low cloud is KWP's cover at the vessel, to four places.
                Assert.Equal(Session.Cover(vessel), city.CloudLow, 4);
                Assert.Equal(5d, city.Latitude);
                // The status's from-direction agrees with the city's.
                Assert.Contains(" " + city.WindFrom.ToString("F0") + "deg", API.Status);

                // NW's weight of the city is weight x the linear fade to zero at 200 km.
                MethodInfo cityWeight = typeof(Overrides).GetMethod("CityWeight", BindingFlags.Static | BindingFlags.NonPublic);
                var world = new World(5, 20);
                // Worked: on a 600 km radius one degree is 600000 × π / 180 ≈ 10471.976 m, so 0.5°
                // is about 5236 m; the fade is 1 − 5236 / 200000 ≈ 0.974, and times weight 0.55
                // this is about 0.536.
                Assert.Equal(0.55f * (1f - 0.5f * 10471.976f / 200000f), (float)cityWeight.Invoke(null, new object[] { world, 5.5, 20.0 }), 3);
                // 25° away is about 262 km, past the 200 km fade, so the weight is exactly 0.
                Assert.Equal(0f, (float)cityWeight.Invoke(null, new object[] { world, 30.0, 20.0 }));

                // Refreshed only after 30 s or a 10 km move.
                vessel.latitude += 0.5;
                // 0.5° is about 5.2 km, under the 10 km move, so after 20 s the same city remains
                // and it is only replaced once 30 s in all have passed.
                GameHost.Run(20);
                Assert.Same(city, Overrides.City);
                GameHost.Run(10);
                Assert.NotSame(city, Overrides.City);
                city = Overrides.City;
                // 1° is about 10.5 km, just past 10 km, so this move alone replaces the city
                // within 1.1 s and the new city sits at the vessel's new latitude.
                vessel.latitude += 1;
                GameHost.Run(1.1);
                Assert.NotSame(city, Overrides.City);
                Assert.Equal(vessel.latitude, Overrides.City.Latitude);
            }
        }

        [Fact]
        public void KwpWeatherIsOverriddenOnlyWhileNaturalWeatherIsOn()
        {
            using (var game = new Session())
            {
                Vessel vessel = game.Fly(20, 45, 2000, 3);
                // KerbalWxClimo and KerbalWxPoint are KWP's own readers; while NW is on they must
                // hand back the unified wind instead of KWP's climate.
                var climo = new KerbalWxClimo();
                Vector3 unified = API.UnifiedWind(vessel.mainBody, null, (Vector3)vessel.CoMD);
                Assert.True(unified.magnitude > 1f);
                Session.Near(unified, climo.GetTheWind());
                // getWx3D's first three slots are the wind's north, east and up components, so
                // each must equal the unified wind projected on the vessel's axes.
                List<double> wx3d = new KerbalWxPoint().getWx3D();
                Assert.Equal(Vector3.Dot(unified, (Vector3)vessel.north), wx3d[0], 3);
                Assert.Equal(Vector3.Dot(unified, (Vector3)vessel.east), wx3d[1], 3);
                Assert.Equal(Vector3.Dot(unified, (Vector3)vessel.upAxis), wx3d[2], 3);
                // Full KWP cover rains (3.2 mm/h), so humidity goes to its 99.5 cap over KWP's 95.
                Assert.Equal(99.5, wx3d[5], 3);
                Assert.Equal(99.5, climo.getWx2D()[6], 3);

                // With NW off the readers return KWP's own data: slot 0 is the raw vwind (north)
                // and slot 1 the raw uwind (east) at the current universal time, and humidity is
                // KWP's 95.
                Weather.On.Value = false;
                Session.Near(Session.KwpWind(vessel), climo.GetTheWind());
                wx3d = climo.getWx3D();
                Assert.Equal(climate_api.vwind(20, 45, 2000, Planetarium.GetUniversalTime()), wx3d[0], 6);
                Assert.Equal(climate_api.uwind(20, 45, 2000, Planetarium.GetUniversalTime()), wx3d[1], 6);
                Assert.Equal(95d, wx3d[5], 6);
            }
        }

        [Fact]
        public void StrongNaturesFuryStormTakesOverAndHandsBack()
        {
            using (var game = new Session())
            {
                game.Fly(0, -45, 2000, 2);
                // A 20 m/s Nature's Fury wind with no vortex, enough to start a takeover.
                Storm(20f, 0f);
                GameHost.Run(1.1);
                Assert.Contains("mode=nf-takeover active=True", game.Log.ToString());
                Assert.Equal("WindCore.ZeroWind", game.Slot());
                // In takeover FAR's slot holds the zero function and the unified wind is NF's
                // alone: WindDirWorld (0, 3, 0) normalised, times 20, gives (0, 20, 0).
                Assert.Equal(new Vector3(0f, 20f, 0f), API.UnifiedWind(game.Vessel.mainBody, null, (Vector3)game.Vessel.CoMD));
                Assert.StartsWith("nf-takeover", API.Status);
                KSPTornadoWeather.WindNow = 400f;
                GameHost.Run(0.6);
                // A 400 m/s storm is still cut to the default maxTotal of 250.
                Assert.Equal(250f, API.UnifiedWind(game.Vessel.mainBody, null, (Vector3)game.Vessel.CoMD).magnitude, 3);
                // Between the exit and enter thresholds it stays on.
                Storm(13f, 0.04f);
                GameHost.Run(2);
                Assert.Equal("WindCore.ZeroWind", game.Slot());
                // 11 m/s with 0.02 proximity falls below the exit threshold, so within 0.6 s the
                // mode logs active=False and the unified function is back in the slot.
                Storm(11f, 0.02f);
                GameHost.Run(0.6);
                Assert.Contains("mode=nf-takeover active=False", game.Log.ToString());
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
                // Between the thresholds it does not start either.
                Storm(13f, 0.04f);
                GameHost.Run(2);
                // Only one active=True line in the whole log shows that the 13 m/s storm did not
                // start a second takeover.
                Assert.Equal(1, game.Count("active=True"));
            }
        }

        [Fact]
        public void EveCloudBandFoundLateGivesTheFullGain()
        {
            using (var game = new Session())
            {
                Vessel vessel = game.Fly(0, 10, 2000, 2);
                // The Kerbin band runs 1 to 3 km above the surface, so the vessel at 2 km is
                // inside it; the EVE assembly is registered after flight starts, and the 62 s run
                // gives the addon time to find it.
                CloudsManager.GetObjectList().Add(Layer("Kerbin", 1000f, 3000f));
                CloudsManager.GetObjectList().Add(Layer("Duna", 4000f, 6000f));
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly("EVE", typeof(CloudsManager).Assembly));
                GameHost.Run(62);
                Assert.Contains("EVE clouds bound: CloudsManager", game.Log.ToString());
                // Inside the band the full eveCloudGain applies: 1.25 times NW's wind, whatever
                // the KWP cover.
                Session.Near((Vector3)Bridge.Wind(vessel) * 1.25f, game.FarWind());
                // Outside the band, and inside another body's, the KWP cover scales the gain.
                vessel.altitude = 5000;
                // At 5 km the vessel is above Kerbin's 3 km top and inside only Duna's band, which
                // must not count while flying over Kerbin.
                GameHost.Run(1.1);
                Session.Near((Vector3)Bridge.Wind(vessel) * (1f + 0.25f * Session.Cover(vessel)), game.FarWind());
            }
        }

        [Fact]
        public void FlightStatusIsShownEachSecondAndLogged()
        {
            using (var game = new Session("debugHud = true"))
            {
                Weather.On.Value = false;
                game.Fly(0, -45, 2000, 3.1);
                // With debugHud each status shows for 1.1 s; the range 2 to 3 allows for where the
                // one-second ticks fall within the 3.1 s flight.
                Assert.InRange(game.Count("[SCREEN UPPER_CENTER 1.1s] [WindUnifier] kwp |v|="), 2, 3);
                Assert.Equal(1, game.Count("[WindUnifier] dependencies: FAR 1.0.0.0, KWP 1.0.0.0, NaturalWeather 1.0.0.0, NaturesFury 1.0.0.0"));
                // A second flight in the same session must not log the dependency line again.
                game.Fly(0, -45, 2000, 60);
                Assert.Equal(1, game.Count("[WindUnifier] dependencies:"));
                Assert.Contains("[WindUnifier] state: scene=FLIGHT slot=WindCore.UnifiedWind", game.Log.ToString());
            }
            using (var game = new Session())
            {
                game.Fly(0, -45, 2000, 3);
                Assert.Equal(0, game.Count("[SCREEN"));
            }
        }

        [Fact]
        public void ApiGivesTheUnifiedAndVisualWind()
        {
            using (var game = new Session())
            {
                Weather.On.Value = false;
                Vessel vessel = game.Fly(60, -45, 0, 3);
                Vector3 position = (Vector3)vessel.CoMD;
                Assert.True(API.IsActive);
                Assert.StartsWith("kwp |v|=", API.Status);
                // The root part is passed here and a null part below; with no Nature's Fury wind
                // the visual wind equals the unified one.
                Vector3 unified = API.UnifiedWind(vessel.mainBody, vessel.rootPart, position);
                Session.Near(game.FarWind(), unified);
                Assert.Equal(unified, API.VisualWind(vessel.mainBody, null, position));
                // A Nature's Fury wind below takeover but stronger than the unified wind is the visual one.
                Storm(14f, 0f);
                GameHost.Run(1);
                Assert.Equal(new Vector3(0f, 14f, 0f), API.VisualWind(vessel.mainBody, null, position));
                // The flight wind stays the unified one: a storm below takeover only changes what
                // is shown.
                Session.Near(unified, API.UnifiedWind(vessel.mainBody, null, position));
            }
            using (var game = new Session("enabled = false"))
            {
                game.Fly(0, -45, 2000, 1.1);
                Assert.False(API.IsActive);
                Assert.Equal("off", API.Status);
            }
        }

        /// <summary>
        /// Sets every Nature's Fury reading at once, with PushesCraft and Fresh true so the data
        /// counts; the direction (0, 3, 0) is not unit length, so tests also check that only its
        /// direction is used.
        /// </summary>
        internal static void Storm(float wind, float vortexProx)
        {
            KSPTornadoWeather.WindNow = wind;
            KSPTornadoWeather.VortexProx = vortexProx;
            KSPTornadoWeather.WindDirWorld = new Vector3(0f, 3f, 0f);
            KSPTornadoWeather.PushesCraft = true;
            KSPTornadoWeather.Fresh = true;
        }

        /// <summary>
        /// EVE radii are measured from the planet's centre, so a band from bottom to top metres
        /// above a 600 km planet is 600000 plus each height.
        /// </summary>
        private static CloudLayer Layer(string body, float bottom, float top)
        {
            return new CloudLayer
            {
                Body = body,
                LayerRaymarchedVolume = new CloudVolume { InnerSphereRadius = 600000f + bottom, OuterSphereRadius = 600000f + top, PlanetRadius = 600000f }
            };
        }
    }
}
