/*
 * Pins rules the job tests lean on: KWP humidity raised from Nature's Fury cloud and rain but
 * never lowered, the conditions under which a storm may take over FAR's wind, and what zero
 * settings and onlyKerbin = false do to the climate wind. Each test flies a vessel first, then
 * flips KSPTornadoWeather fields or settings and reads the result straight away or after a short
 * run.
 */
using KerbalWeatherProject;
using NaturalWeather;
using NaturesFury;
using UnityEngine;
using Xunit;

namespace WindUnifier.Tests
{
    /// <summary>The rules the jobs rest on that no job test covers.</summary>
    public class RuleTests
    {
        [Fact]
        public void HumidityTakesCloudAndRainInputsButNeverLowersKwp()
        {
            using (var game = new Session())
            {
                game.Fly(60, -45, 1000, 2);
                var climo = new KerbalWxClimo();
                // KWP: cover 0.15, no rain, 44 % humidity; 60 % of the cover is below it.
                Assert.Equal(44d, climo.getWx2D()[6], 3);
                // Fresh NF data with cover 0.9 and no rain lifts humidity to 98, any rain lifts it
                // to the 99.5 cap, and stale data gives back KWP's 44.
                KSPTornadoWeather.WindNow = 0f;
                KSPTornadoWeather.CloudCover = 0.9f;
                KSPTornadoWeather.Rain = 0f;
                KSPTornadoWeather.Fresh = true;
                Assert.Equal(98d, climo.getWx2D()[6], 3);
                KSPTornadoWeather.Rain = 0.2f;
                Assert.Equal(99.5d, climo.getWx3D()[5], 3);
                KSPTornadoWeather.Fresh = false;
                Assert.Equal(44d, climo.getWx2D()[6], 3);
            }
        }

        [Fact]
        public void StormTakesOverOnlyOnFreshPushingDataWithANonZeroK()
        {
            using (var game = new Session())
            {
                game.Fly(0, -45, 2000, 2);
                JobTests.Storm(30f, 0f);
                // A storm that does not push craft, or stale data, must not start the takeover
                // even at 30 m/s.
                KSPTornadoWeather.PushesCraft = false;
                GameHost.Run(1);
                KSPTornadoWeather.PushesCraft = true;
                KSPTornadoWeather.Fresh = false;
                GameHost.Run(1);
                Assert.Equal(0, game.Count("active=True"));
                // Vortex proximity alone starts it, above 0.05.
                JobTests.Storm(0f, 0.06f);
                GameHost.Run(1);
                Assert.Equal("WindCore.ZeroWind", game.Slot());
                // With no NF wind the takeover wind is zero.
                Assert.Equal(Vector3.zero, game.FarWind());
                Assert.Equal(Vector3.zero, API.UnifiedWind(game.Vessel.mainBody, null, (Vector3)game.Vessel.CoMD));
            }
            // A K of 0 turns the takeover off even for a 30 m/s storm beside a vortex.
            using (var game = new Session("nfTakeoverK = 0"))
            {
                game.Fly(0, -45, 2000, 2);
                JobTests.Storm(30f, 0.5f);
                GameHost.Run(1);
                Assert.Equal(0, game.Count("active=True"));
                Assert.Equal("WindCore.UnifiedWind", game.Slot());
            }
        }

        [Fact]
        public void ZeroCapAndGainLeaveTheClimateWindWholeAndOnlyKerbinFalseReachesOtherBodies()
        {
            // maxTotal 0 means no cap and eveCloudGain 0 no cloud boost, so at 60 km the wind
            // stays above 250 and matches KWP's within 0.05.
            using (var game = new Session("maxTotal = 0\neveCloudGain = 0\nonlyKerbin = false"))
            {
                Weather.On.Value = false;
                Vessel vessel = game.Fly(0, 45, 60000, 3);
                Assert.True(game.FarWind().magnitude > 250f);
                Session.Near(Session.KwpWind(vessel), game.FarWind(), 0.05f);
                var mun = new CelestialBody("Mun", 200000, false);
                Assert.NotEqual(Vector3.zero, API.UnifiedWind(mun, null, (Vector3)mun.GetWorldSurfacePosition(0, 0, 1000)));
            }
        }
    }
}
