/*
 * Merges wind and weather from several optional plugins, each found at run time by type name, into
 * one wind vector that it installs as FAR's atmosphere wind function. Init resolves the reflection
 * handles, applies Harmony patches and starts a once-per-second coroutine that keeps FAR's slot
 * holding a WindCore delegate and refreshes a city-weather object built from KWP climate data.
 * UnifiedWind picks the cached Nature's Fury wind during a takeover, else the Natural Weather
 * bridge wind, else KWP climate wind, then scales it by a cloud gain and caps it. Patches also
 * overwrite KWP wind and humidity outputs and weight the injected city by distance. All state is
 * static and shared across these paths, and a plugin that is absent leaves its handles null so the
 * paths needing it return early or zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WindUnifier
{
    internal static class WindCore
    {
        /// <summary>
        /// Master switch read by every patch and by UnifiedWind; when false the prefix lets the
        /// original run and the postfixes leave results unchanged. Init sets it after Resolve, and
        /// Shutdown or any Init exception clears it.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Short text for the state log; ForceSlot warns only while Status is not already
        /// slot-error, so repeated slot failures log once until another path overwrites Status.
        /// </summary>
        public static string Status = "init";
        /// <summary>
        /// Set by UnifiedWind and NfTakeoverWind to the branch that produced the latest wind (off,
        /// nf-takeover, nw, nw-zero, kwp or none); DescribeWind prints it.
        /// </summary>
        public static string LastSource = "-";
        /// <summary>
        /// Horizontal KWP wind speed in m/s from the last successful city injection, shown by
        /// DescribeWind.
        /// </summary>
        public static float CitySpeed = 0f;

        private static Harmony harmony;
        /// <summary>
        /// True while ForceSlot or RestoreSlot is calling SetWindFunction itself; SetWindPostfix
        /// checks it so our own call does not re-enter ForceSlot through the patch.
        /// </summary>
        private static bool slotGuard;
        /// <summary>
        /// Makes Patch run once per process, so a second Init does not add duplicate Harmony
        /// patches.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Counts of successful and failed SafePatch calls, reported in the init log line.
        /// </summary>
        private static int patchOk;
        private static int patchFail;
        private static bool loggedOk;
        /// <summary>
        /// True after TryRefreshCity has stored a city object in the override; CityWeightPrefix
        /// replaces the weight only while this holds.
        /// </summary>
        private static bool cityInjected;
        /// <summary>
        /// Counts every failed resolve step, including repeated EVE retries from Loop.
        /// </summary>
        private static int resolveFail;
        /// <summary>
        /// Step names already warned about, so a step failing again adds to resolveFail but logs
        /// nothing more.
        /// </summary>
        private static readonly HashSet<string> resolveWarned = new HashSet<string>();

        // FAR
        private static Type farAtm;
        private static MethodInfo farSetWind;
        private static FieldInfo farWindField;

        // Natural Weather overrides
        private static Type ovType;
        private static FieldInfo ovCity;
        private static FieldInfo ovUseCity;
        private static Type cityType;
        private static Type nwWorld;
        private static MethodInfo nwCityWeight;

        // KWP
        private static Type kwpClim;
        private static MethodInfo kwpGetWind;
        private static MethodInfo kwpGetWx2d;
        private static MethodInfo kwpWx3dClimo;
        private static MethodInfo kwpWx3dPoint;
        private static Type kwpClimateApi;
        private static MethodInfo kwpApiU;
        private static MethodInfo kwpApiV;
        private static MethodInfo kwpApiW;
        /// <summary>
        /// Limits the KWP climate failure warning to one per session.
        /// </summary>
        private static bool kwpClimateWarned;

        // FAR slot capture
        private static Delegate originalWindDelegate;
        /// <summary>
        /// Set once CaptureSlot has read FAR's slot; RestoreSlot does nothing until then, and
        /// clearing it makes the next ForceSlot capture the slot afresh.
        /// </summary>
        private static bool slotCaptured;

        /// <summary>
        /// Natural Weather bridge method taking a Vessel; the first-choice wind source in
        /// UnifiedWind.
        /// </summary>
        private static MethodInfo nwBridgeWind;

        // Nature's Fury
        private static Type nfWeather;
        private static FieldInfo nfCoverField;
        private static FieldInfo nfRainField;
        private static PropertyInfo nfFreshProp;
        private static FieldInfo nfWindNowField;
        private static FieldInfo nfWindDirField;
        private static PropertyInfo nfWindDirProp;
        private static FieldInfo nfVortexProxField;
        private static FieldInfo nfPushesField;
        /// <summary>
        /// While true, UnifiedWind returns the cached Nature's Fury wind and FAR's slot holds
        /// ZeroWind; changed through SetNfTakeover and reset by Init and Shutdown.
        /// </summary>
        private static bool nfTakeover;
        private static float nfProxNow;
        private static float nfWindNow;
        /// <summary>
        /// World-space wind from the last poll: the Nature's Fury direction normalized and scaled
        /// by its current speed.
        /// </summary>
        private static Vector3 nfWindCache;
        /// <summary>
        /// Real time of the last poll; -1 means never, so the next PollNfTakeover call always
        /// samples.
        /// </summary>
        private static float nfPollStamp = -1f;
        private const float NfPollSeconds = 0.5f;
        /// <summary>
        /// Hysteresis thresholds: takeover starts when vortex proximity exceeds 0.05 or wind
        /// exceeds 15, and ends only once proximity is at most 0.03 and wind at most 12, so
        /// readings hovering near one threshold do not flip the mode every poll.
        /// </summary>
        private const float NfProxEnter = 0.05f;
        private const float NfProxExit = 0.03f;
        private const float NfWindEnter = 15f;
        private const float NfWindExit = 12f;

        private static Type nwWeather;
        private static FieldInfo nwOn;

        // EVE
        private static MethodInfo evGetList;
        /// <summary>
        /// Latched after five consecutive EVE scan failures; from then CloudGain uses only the KWP
        /// cloud cover.
        /// </summary>
        private static bool cloudBroken;
        private static int cloudFail;
        /// <summary>
        /// Cached multiplier from CloudGain, reused for one second of real time after cloudStamp; a
        /// stamp of -1 forces the first computation.
        /// </summary>
        private static float cloudGain = 1f;
        private static float cloudStamp = -1f;
        /// <summary>
        /// Real time of the last EVE resolve retry in Loop, spacing retries 60 seconds apart.
        /// </summary>
        private static float lastEveTry = -1f;

        /// <summary>
        /// Cloud cover from the last city refresh, clamped to 0..1; read by Humidity and
        /// KwpCloudGain.
        /// </summary>
        private static float lastCloudCover;
        /// <summary>
        /// 1 when the last EVE scan found the vessel inside a cloud layer's altitude band, else 0.
        /// </summary>
        private static float lastEveCover;
        private static float lastPrecip;
        /// <summary>
        /// Latest humidity output and KWP input, kept for the state log; -1 until Humidity first
        /// runs.
        /// </summary>
        private static float lastHum = -1f;
        private static double lastKwpHum = -1d;

        /// <summary>
        /// Vessel position at the last city injection; with cityStamp it decides whether an
        /// unforced refresh can be skipped.
        /// </summary>
        private static Vector3d cityPos;
        private static float cityStamp = -1f;
        /// <summary>
        /// Real time of the last failed injection, which blocks unforced retries for 60 seconds.
        /// </summary>
        private static float cityFailStamp = -1f;
        /// <summary>
        /// Distance at which the injected city's weight fades to zero in CityWeightPrefix.
        /// </summary>
        private const float CityFadeMeters = 200000f;
        /// <summary>
        /// Sphere radius used for every great-circle distance, whatever body the vessel orbits.
        /// </summary>
        private const double KerbinRadius = 600000d;

        private static float stateStamp;

        /// <summary>
        /// Every settings read goes through this property, so a changed setting takes effect on the
        /// next call.
        /// </summary>
        private static Settings Cfg
        {
            get { return WindUnifierAddon.Cfg; }
        }

        /// <summary>
        /// Clears Active first so the patches and ForceSlot go inert, puts FAR's captured delegate
        /// back, then forgets the capture so a later Init records the slot again.
        /// </summary>
        public static void Shutdown()
        {
            Active = false;
            nfTakeover = false;
            nfPollStamp = -1f;
            nfWindCache = Vector3.zero;
            RestoreSlot();
            slotCaptured = false;
            originalWindDelegate = null;
        }

        /// <summary>
        /// Order matters: Resolve fills the handles that Patch and HasWindSource read, and Active
        /// must be true before ForceSlot, which refuses to run otherwise. When disabled or without
        /// a source, RestoreSlot runs but does nothing unless a capture already happened. Any
        /// exception disables the plugin rather than leaving it half set up.
        /// </summary>
        public static void Init(MonoBehaviour host)
        {
            try
            {
                Resolve();
                Active = true;
                Patch();
                if (Cfg.enabled && HasWindSource())
                {
                    // Outside the flight scene the slot is left alone here; SetWindPostfix or
                    // Loop's CheckSlot claims it later.
                    if (InFlight)
                        ForceSlot();
                }
                else
                {
                    RestoreSlot();
                }
                host.StartCoroutine(Loop());
                nfTakeover = false;
                nfPollStamp = -1f;
                nfWindCache = Vector3.zero;
                Debug.Log("[WindUnifier] init: sources nw=" + (nwBridgeWind != null).ToString()
                    + " kwp=" + KwpSourceName()
                    + " far=" + (farSetWind != null).ToString()
                    + " nf=" + (nfWeather != null).ToString()
                    + " eve=" + (evGetList != null).ToString()
                    + " slot=" + SlotState()
                    + " patches=" + patchOk.ToString() + "/" + (patchOk + patchFail).ToString());
                if (resolveFail > 0)
                {
                    Debug.LogWarning("[WindUnifier] init: " + resolveFail.ToString() + " reflection step(s) failed; continuing with partial sources");
                }
            }
            catch (Exception e)
            {
                Active = false;
                Debug.LogError("[WindUnifier] init failed, plugin disabled: " + e);
            }
        }

        /// <summary>
        /// Reports which KWP path KwpClimateWind will take: the climate_api trio wins over getWind,
        /// matching that method's order.
        /// </summary>
        private static string KwpSourceName()
        {
            if (kwpApiU != null && kwpApiV != null && kwpApiW != null)
                return "climate_api";
            if (kwpGetWind != null)
                return "getWind";
            return "none";
        }

        /// <summary>
        /// Gives unified only when the slot holds UnifiedWind; any other delegate, including
        /// ZeroWind, reads as original.
        /// </summary>
        private static string SlotState()
        {
            return SlotName() == "WindCore.UnifiedWind" ? "unified" : "original";
        }

        /// <summary>
        /// A source counts if the Natural Weather bridge is bound and its On flag allows it, or if
        /// either KWP wind path is bound. Nature's Fury alone does not count, which is why callers
        /// also test nfTakeover.
        /// </summary>
        private static bool HasWindSource()
        {
            return (nwBridgeWind != null && NwReady()) || KwpClimateAvailable;
        }

        private static bool KwpClimateAvailable
        {
            get
            {
                return (kwpApiU != null && kwpApiV != null && kwpApiW != null) || kwpGetWind != null;
            }
        }

        private static bool InFlight
        {
            get { return HighLogic.LoadedScene == GameScenes.FLIGHT; }
        }

        /// <summary>
        /// Each plugin is resolved in its own TryResolve step, so one throwing leaves the other
        /// handles intact; an absent type just leaves its fields null.
        /// </summary>
        private static void Resolve()
        {
            TryResolve("FAR", () =>
            {
                farAtm = FindType("FerramAerospaceResearch.FARAtmosphere");
                if (farAtm == null)
                    return;
                // Only the overload taking exactly this delegate type is bound; ForceSlot later
                // reads the parameter type back from it to build the delegate.
                farSetWind = farAtm.GetMethod("SetWindFunction", BindingFlags.Static | BindingFlags.Public, null,
                    new Type[] { typeof(Func<CelestialBody, Part, Vector3, Vector3>) }, null);
                // The static windFunction field holds a dispatch object whose Function property is
                // the installed delegate; CaptureSlot, CheckSlot and SlotName read it.
                farWindField = farAtm.GetField("windFunction", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            });
            TryResolve("NaturalWeather.Overrides", () =>
            {
                ovType = FindType("NaturalWeather.Overrides");
                cityType = FindType("NaturalWeather.CityWeather");
                nwWorld = FindType("NaturalWeather.World");
                if (ovType == null)
                    return;
                ovCity = ovType.GetField("City", BindingFlags.Static | BindingFlags.Public);
                ovUseCity = ovType.GetField("UseCity", BindingFlags.Static | BindingFlags.Public);
                // CityWeight is matched with World as its first parameter, so it can be bound only
                // when World resolved.
                if (nwWorld != null)
                {
                    nwCityWeight = ovType.GetMethod("CityWeight", BindingFlags.Static | BindingFlags.NonPublic, null,
                        new Type[] { nwWorld, typeof(double), typeof(double) }, null);
                }
            });
            TryResolve("KWP.climate_api", () =>
            {
                kwpClimateApi = FindType("KerbalWeatherProject.climate_api");
                if (kwpClimateApi == null)
                    return;
                // All three climate_api methods take four doubles, passed as latitude, longitude,
                // altitude and universal time in KwpClimateWind.
                Type[] sig = new Type[] { typeof(double), typeof(double), typeof(double), typeof(double) };
                kwpApiU = kwpClimateApi.GetMethod("uwind", sig);
                kwpApiV = kwpClimateApi.GetMethod("vwind", sig);
                kwpApiW = kwpClimateApi.GetMethod("zwind", sig);
            });
            TryResolve("KWP.climate_data", () =>
            {
                kwpClim = FindType("KerbalWeatherProject.climate_data");
                if (kwpClim == null)
                    return;
                kwpGetWind = kwpClim.GetMethod("getWind", new Type[] { typeof(double), typeof(double), typeof(double) });
                kwpGetWx2d = kwpClim.GetMethod("getAmbientWx2D", new Type[] { typeof(double), typeof(double) });
            });
            TryResolve("KWP.wx3D", () =>
            {
                Type climo = FindType("KerbalWeatherProject.KerbalWxClimo");
                if (climo != null)
                    kwpWx3dClimo = climo.GetMethod("getWx3D", Type.EmptyTypes);
                Type point = FindType("KerbalWeatherProject.KerbalWxPoint");
                if (point != null)
                    kwpWx3dPoint = point.GetMethod("getWx3D", Type.EmptyTypes);
            });
            TryResolve("NaturalWeather.Bridge", () =>
            {
                Type bridge = FindType("NaturalWeather.Bridge");
                if (bridge != null)
                {
                    nwBridgeWind = bridge.GetMethod("Wind", BindingFlags.Static | BindingFlags.Public, null,
                        new Type[] { typeof(Vessel) }, null);
                }
            });
            TryResolve("NatureFury", () =>
            {
                // The type is tried first without a namespace, then under NaturesFury.
                nfWeather = FindType("KSPTornadoWeather") ?? FindType("NaturesFury.KSPTornadoWeather");
                if (nfWeather == null)
                    return;
                nfCoverField = nfWeather.GetField("CloudCover", BindingFlags.Static | BindingFlags.Public);
                nfRainField = nfWeather.GetField("Rain", BindingFlags.Static | BindingFlags.Public);
                nfFreshProp = nfWeather.GetProperty("Fresh", BindingFlags.Static | BindingFlags.Public);
                nfWindNowField = nfWeather.GetField("WindNow", BindingFlags.Static | BindingFlags.Public);
                nfWindDirField = nfWeather.GetField("WindDirWorld", BindingFlags.Static | BindingFlags.Public);
                // WindDirWorld is bound both as a field and as a property; NfWindDir prefers the
                // field.
                nfWindDirProp = nfWeather.GetProperty("WindDirWorld", BindingFlags.Static | BindingFlags.Public);
                nfVortexProxField = nfWeather.GetField("VortexProx", BindingFlags.Static | BindingFlags.Public);
                nfPushesField = nfWeather.GetField("PushesCraft", BindingFlags.Static | BindingFlags.Public);
            });
            TryResolve("NaturalWeather.Weather", () =>
            {
                nwWeather = FindType("NaturalWeather.Weather");
                if (nwWeather != null)
                    nwOn = nwWeather.GetField("On", BindingFlags.Static | BindingFlags.Public);
            });
            TryResolve("EVE", ResolveEve);
        }

        /// <summary>
        /// Reflection called through a delegate may wrap the real error in
        /// TargetInvocationException, so the inner exception is logged when present.
        /// </summary>
        private static void TryResolve(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                resolveFail++;
                if (resolveWarned.Add(step))
                {
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Debug.LogWarning("[WindUnifier] resolve step '" + step + "' failed (continuing): " + inner.GetType().Name + ": " + inner.Message);
                }
            }
        }

        /// <summary>
        /// Returns at once when already bound, so Loop's retries cost nothing after success.
        /// GetObjectList is searched with FlattenHierarchy, then directly on the base type, to
        /// reach a static method declared on a parent class.
        /// </summary>
        private static void ResolveEve()
        {
            if (evGetList != null)
                return;
            Type manager = FindType("Atmosphere.CloudsManager");
            if (manager == null)
                return;
            evGetList = manager.GetMethod("GetObjectList", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
            if (evGetList == null && manager.BaseType != null)
            {
                evGetList = manager.BaseType.GetMethod("GetObjectList", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            }
            if (evGetList != null)
            {
                Debug.Log("[WindUnifier] EVE clouds bound: " + evGetList.DeclaringType.Name);
            }
        }

        /// <summary>
        /// FAR gets a postfix on SetWindFunction so any later replacement of the slot is undone;
        /// CityWeight gets a prefix; KWP's getWx3D, getWx2D and GetTheWind get postfixes. Every
        /// patch goes through SafePatch, so one failure does not stop the rest.
        /// </summary>
        private static void Patch()
        {
            if (patched)
                return;
            patched = true;
            harmony = new Harmony("windunifier.core");
            if (farSetWind != null)
                SafePatch(farSetWind, null, Hm("SetWindPostfix"));
            if (nwCityWeight != null)
                SafePatch(nwCityWeight, Hm("CityWeightPrefix"), null);
            if (kwpWx3dClimo != null)
                SafePatch(kwpWx3dClimo, null, Hm("Wx3DPostfix"));
            if (kwpWx3dPoint != null)
                SafePatch(kwpWx3dPoint, null, Hm("Wx3DPostfix"));
            // getWx2D and GetTheWind are looked up here directly, on both KWP classes, rather than
            // in Resolve.
            foreach (string typeName in new string[] { "KerbalWeatherProject.KerbalWxClimo", "KerbalWeatherProject.KerbalWxPoint" })
            {
                Type type = FindType(typeName);
                if (type == null)
                    continue;
                MethodInfo wx2d = type.GetMethod("getWx2D", Type.EmptyTypes);
                if (wx2d != null)
                    SafePatch(wx2d, null, Hm("Wx2DPostfix"));
            }
            foreach (string typeName in new string[] { "KerbalWeatherProject.KerbalWxClimo", "KerbalWeatherProject.KerbalWxPoint" })
            {
                Type type = FindType(typeName);
                if (type == null)
                    continue;
                MethodInfo getTheWind = type.GetMethod("GetTheWind", BindingFlags.Instance | BindingFlags.Public);
                if (getTheWind != null)
                    SafePatch(getTheWind, null, Hm("KwpWindPostfix"));
            }
        }

        /// <summary>
        /// A failed patch is counted and logged; the target method then keeps its unpatched
        /// behaviour.
        /// </summary>
        private static void SafePatch(MethodInfo target, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            try
            {
                harmony.Patch(target, prefix, postfix);
                patchOk++;
            }
            catch (Exception e)
            {
                patchFail++;
                Debug.LogError("[WindUnifier] patch failed on " + target.DeclaringType.Name + "." + target.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Patch methods are private static members of WindCore found by name, so renaming one
        /// requires updating its Hm call.
        /// </summary>
        private static HarmonyMethod Hm(string name)
        {
            return new HarmonyMethod(typeof(WindCore).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original CityWeight and uses __result,
        /// returning true lets it run. Harmony binds lat and lon by parameter name, so they must
        /// match the target's names. Weight falls linearly from the configured value at the vessel
        /// to zero at 200 km: weight 0.8 at 50 km gives 0.8 * (1 - 50000/200000) = 0.6.
        /// </summary>
        private static bool CityWeightPrefix(double lat, double lon, ref float __result)
        {
            if (!Active || !Cfg.enabled || !cityInjected || ovCity == null || ovCity.GetValue(null) == null)
                return true;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null)
            {
                // Without an active vessel there is no distance, so the full clamped weight
                // applies.
                __result = Mathf.Clamp01(Cfg.weight);
                return false;
            }
            float distance = GreatCircleMeters(lat, lon, vessel.latitude, vessel.longitude);
            if (distance >= CityFadeMeters)
            {
                __result = 0f;
                return false;
            }
            __result = Mathf.Clamp01(Cfg.weight) * (1f - distance / CityFadeMeters);
            return false;
        }

        /// <summary>
        /// Haversine distance on a sphere of KerbinRadius, degrees in and meters out. One degree of
        /// latitude gives 2 * 600000 * asin(sin(0.5°)), about 10472 m.
        /// </summary>
        private static float GreatCircleMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double deg2Rad = Math.PI / 180d;
            double dLat = (lat2 - lat1) * deg2Rad;
            double dLon = (lon2 - lon1) * deg2Rad;
            double sinLat = Math.Sin(dLat * 0.5);
            double sinLon = Math.Sin(dLon * 0.5);
            double h = sinLat * sinLat + Math.Cos(lat1 * deg2Rad) * Math.Cos(lat2 * deg2Rad) * sinLon * sinLon;
            // Rounding can push h slightly above 1, which would make Asin return NaN.
            if (h > 1d)
                h = 1d;
            return (float)(2d * KerbinRadius * Math.Asin(Math.Sqrt(h)));
        }

        /// <summary>
        /// Runs after every SetWindFunction call. A call made by ForceSlot or RestoreSlot is under
        /// slotGuard and ignored; a call from elsewhere is overridden by reinstalling our delegate
        /// whenever a source or takeover exists.
        /// </summary>
        private static void SetWindPostfix()
        {
            if (!Active || slotGuard)
                return;
            if (!Cfg.enabled)
                return;
            if (!HasWindSource() && !nfTakeover)
                return;
            ForceSlot();
        }

        /// <summary>
        /// Replaces GetTheWind's result with the unified wind at the active vessel's centre of
        /// mass, but only while Natural Weather reports ready; otherwise KWP's own value stands.
        /// </summary>
        private static void KwpWindPostfix(ref Vector3 __result)
        {
            if (!Active || !Cfg.enabled)
                return;
            if (!NwReady())
                return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null)
                return;
            __result = UnifiedWind(vessel.mainBody, null, (Vector3)vessel.CoMD);
        }

        /// <summary>
        /// Rewrites the first three entries of the getWx3D list with the unified wind projected
        /// onto the vessel's local axes: index 0 north, 1 east, 2 up. Index 5, when present, goes
        /// through Humidity. Lists shorter than three are left untouched.
        /// </summary>
        private static void Wx3DPostfix(ref List<double> __result)
        {
            if (!Active || !Cfg.enabled || __result == null || __result.Count < 3)
                return;
            if (!NwReady())
                return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.mainBody == null)
                return;
            Vector3 wind = UnifiedWind(vessel.mainBody, null, (Vector3)vessel.CoMD);
            Vector3 east = new Vector3((float)vessel.east.x, (float)vessel.east.y, (float)vessel.east.z);
            Vector3 north = new Vector3((float)vessel.north.x, (float)vessel.north.y, (float)vessel.north.z);
            Vector3 up = new Vector3((float)vessel.upAxis.x, (float)vessel.upAxis.y, (float)vessel.upAxis.z);
            __result[0] = Vector3.Dot(wind, north);
            __result[1] = Vector3.Dot(wind, east);
            __result[2] = Vector3.Dot(wind, up);
            if (__result.Count > 5)
                __result[5] = Humidity(__result[5]);
        }

        /// <summary>
        /// Only index 6 of the getWx2D list is changed, and only when the list has at least seven
        /// entries.
        /// </summary>
        private static void Wx2DPostfix(ref List<double> __result)
        {
            if (!Active || !Cfg.enabled || __result == null || __result.Count < 7)
                return;
            __result[6] = Humidity(__result[6]);
        }

        /// <summary>
        /// Derives a humidity floor from cloud cover and rain and never returns less than KWP's own
        /// value. Cover above 0.5 maps onto 90..100 (0.75 gives 95), at or below it onto 0..50 (0.3
        /// gives 30); rain above 0.1 sets the target to 100. The result is clamped to 0..99.5, so
        /// KWP 80 with cover 0.75 returns 95.
        /// </summary>
        private static float Humidity(double kwpHum)
        {
            float cover = Mathf.Max(lastEveCover, NfCover());
            // KWP cover counts at 60% against the EVE and Nature's Fury readings.
            cover = Mathf.Max(cover, lastCloudCover * 0.6f);
            float rain = NfRain();
            // KWP precipitation above 1 lifts rain to at least 1, which passes the 0.1 test below.
            if (lastPrecip > 1f)
                rain = Mathf.Max(rain, 1f);
            float target;
            if (cover > 0.5f)
                target = Mathf.Lerp(90f, 100f, (cover - 0.5f) * 2f);
            else
                target = 100f * cover;
            if (rain > 0.1f)
                target = 100f;
            lastKwpHum = kwpHum;
            lastHum = Mathf.Clamp(Mathf.Max((float)kwpHum, target), 0f, 99.5f);
            return lastHum;
        }

        private static float NfCover()
        {
            return NfField(nfCoverField);
        }

        private static float NfRain()
        {
            return NfField(nfRainField);
        }

        /// <summary>
        /// Returns 0 unless Nature's Fury reports Fresh, else the field value clamped to 0..1; any
        /// reflection or conversion error also gives 0.
        /// </summary>
        private static float NfField(FieldInfo field)
        {
            if (field == null || nfFreshProp == null)
                return 0f;
            try
            {
                if (!(bool)nfFreshProp.GetValue(null, null))
                    return 0f;
                object value = field.GetValue(null);
                return Mathf.Clamp01(value == null ? 0f : Convert.ToSingle(value));
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// False when the On field is missing or holds null. If the held object has a public Value
        /// property its bool decides; without one, a non-null On counts as ready.
        /// </summary>
        private static bool NwReady()
        {
            if (nwOn == null)
                return false;
            object on = nwOn.GetValue(null);
            if (on == null)
                return false;
            PropertyInfo valueProp = on.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
            return valueProp == null || (bool)valueProp.GetValue(on, null);
        }

        /// <summary>
        /// Public with the signature FAR's wind function takes, so ForceSlot can install it
        /// directly. KWP climate wind is used only when the bridge gives near-zero wind and Natural
        /// Weather is not ready; a ready bridge reporting calm returns zero without falling back.
        /// The result is multiplied by CloudGain and scaled down to maxTotal: 30 m/s with maxTotal
        /// 20 becomes 20 m/s in the same direction, and maxTotal 0 or less disables the cap.
        /// </summary>
        public static Vector3 UnifiedWind(CelestialBody body, Part part, Vector3 position)
        {
            if (!Active || !Cfg.enabled)
            {
                LastSource = "off";
                return Vector3.zero;
            }
            if (nfTakeover)
                return NfTakeoverWind();

            Vector3 wind = NwWind(part != null ? part.vessel : FlightGlobals.ActiveVessel);
            // A squared magnitude under 1e-6 means a speed below about 0.001 m/s.
            if (wind.sqrMagnitude < 1e-06f)
            {
                if (!NwReady())
                {
                    wind = KwpClimateWind(body, position);
                    LastSource = wind.sqrMagnitude < 1e-06f ? "none" : "kwp";
                }
                else
                {
                    LastSource = "nw-zero";
                    return Vector3.zero;
                }
            }
            else
            {
                LastSource = "nw";
            }
            if (wind.sqrMagnitude < 1e-06f)
                return Vector3.zero;

            wind *= CloudGain(position);
            float maxTotal = Mathf.Max(0f, Cfg.maxTotal);
            float speed = wind.magnitude;
            if (maxTotal > 0f && speed > maxTotal)
                wind *= maxTotal / speed;
            // NaN or infinite components give zero instead of reaching FAR.
            if (!IsFinite(wind))
                return Vector3.zero;
            return wind;
        }

        private static bool IsFinite(Vector3 v)
        {
            return !(float.IsNaN(v.x) || float.IsInfinity(v.x)
                || float.IsNaN(v.y) || float.IsInfinity(v.y)
                || float.IsNaN(v.z) || float.IsInfinity(v.z));
        }

        /// <summary>
        /// Converts the world position to latitude, longitude and altitude on the body, asks KWP
        /// for east (u), north (v) and vertical (w) components, and maps them to world space
        /// through EnuBasis. The climate_api path also passes universal time; the getWind path
        /// reads its result under several member names. Falls back to the active vessel's body when
        /// none is given; every failure returns zero.
        /// </summary>
        private static Vector3 KwpClimateWind(CelestialBody body, Vector3 position)
        {
            if (!KwpClimateAvailable)
                return Vector3.zero;
            try
            {
                if (body == null)
                {
                    Vessel vessel = FlightGlobals.ActiveVessel;
                    body = vessel != null ? vessel.mainBody : null;
                }
                if (body == null)
                    return Vector3.zero;
                // With onlyKerbin set, any other body gets no KWP wind.
                if (Cfg.onlyKerbin && !string.Equals(body.bodyName, "Kerbin", StringComparison.Ordinal))
                    return Vector3.zero;

                double lat, lon, alt;
                body.GetLatLonAlt((Vector3d)position, out lat, out lon, out alt);
                double ut = Planetarium.GetUniversalTime();
                double u = 0d;
                double v = 0d;
                double w = 0d;
                bool got = false;
                if (kwpApiU != null && kwpApiV != null && kwpApiW != null)
                {
                    u = Convert.ToDouble(kwpApiU.Invoke(null, new object[] { lat, lon, alt, ut }));
                    v = Convert.ToDouble(kwpApiV.Invoke(null, new object[] { lat, lon, alt, ut }));
                    w = Convert.ToDouble(kwpApiW.Invoke(null, new object[] { lat, lon, alt, ut }));
                    got = true;
                }
                else if (kwpGetWind != null)
                {
                    object result = kwpGetWind.Invoke(null, new object[] { lat, lon, alt });
                    if (result != null)
                    {
                        u = ReadNumber(result, "u", "uwind", "windU");
                        v = ReadNumber(result, "v", "vwind", "windV");
                        w = ReadNumber(result, "w", "zwind", "windW");
                        got = true;
                    }
                }
                if (!got)
                    return Vector3.zero;
                if (double.IsNaN(u) || double.IsInfinity(u) || double.IsNaN(v) || double.IsInfinity(v) || double.IsNaN(w) || double.IsInfinity(w))
                    return Vector3.zero;

                Vector3 east, north, up;
                EnuBasis(body, lat, lon, out east, out north, out up);
                return east * (float)u + north * (float)v + up * (float)w;
            }
            catch (Exception e)
            {
                if (!kwpClimateWarned)
                {
                    kwpClimateWarned = true;
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Debug.LogWarning("[WindUnifier] KWP climate wind unavailable (returning zero): " + inner.GetType().Name + ": " + inner.Message);
                }
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Builds local east, north and up unit vectors by stepping 0.01 degrees in longitude and
        /// latitude on the surface and removing each step's component along the surface normal. If
        /// the east step vanishes, as at a pole, east and north both come back zero, so horizontal
        /// wind drops out. A vanishing north step is replaced by the cross product of east and the
        /// normal.
        /// </summary>
        private static void EnuBasis(CelestialBody body, double latDeg, double lonDeg, out Vector3 east, out Vector3 north, out Vector3 up)
        {
            Vector3d origin = body.GetWorldSurfacePosition(latDeg, lonDeg, 0d);
            Vector3d eastPoint = body.GetWorldSurfacePosition(latDeg, lonDeg + 0.01, 0d);
            Vector3d northPoint = body.GetWorldSurfacePosition(latDeg + 0.01, lonDeg, 0d);
            Vector3d normal = body.GetSurfaceNVector(latDeg, lonDeg);
            Vector3d e = eastPoint - origin;
            Vector3d n = northPoint - origin;
            e -= normal * Vector3d.Dot(e, normal);
            n -= normal * Vector3d.Dot(n, normal);
            if (e.sqrMagnitude > 1e-12)
            {
                e = e.normalized;
                if (n.sqrMagnitude <= 1e-12)
                    n = Vector3d.Cross(e, normal);
                n = n.normalized;
            }
            else
            {
                e = Vector3d.zero;
                n = Vector3d.zero;
            }
            east = new Vector3((float)e.x, (float)e.y, (float)e.z);
            north = new Vector3((float)n.x, (float)n.y, (float)n.z);
            up = new Vector3((float)normal.x, (float)normal.y, (float)normal.z);
        }

        /// <summary>
        /// Samples Nature's Fury at most every 0.5 s of real time and updates the cached wind and
        /// proximity. Unless its data is fresh and it reports pushing craft, every reading becomes
        /// zero, which lets an active takeover end. A takeover setting of zero or less forbids
        /// takeover outright, and only a change of mode calls SetNfTakeover.
        /// </summary>
        public static void PollNfTakeover()
        {
            if (!Active || !Cfg.enabled || nfWeather == null || !InFlight)
                return;
            float now = Time.realtimeSinceStartup;
            if (nfPollStamp >= 0f && now - nfPollStamp < NfPollSeconds)
                return;
            nfPollStamp = now;

            bool live = NfFresh() && NfPushes();
            float prox = live ? ReadNfFloat(nfVortexProxField) : 0f;
            float windNow = live ? ReadNfFloat(nfWindNowField) : 0f;
            Vector3 dir = live ? NfWindDir() : Vector3.zero;
            if (float.IsNaN(prox) || float.IsInfinity(prox))
                prox = 0f;
            if (float.IsNaN(windNow) || float.IsInfinity(windNow))
                windNow = 0f;
            nfProxNow = prox;
            nfWindNow = windNow;
            nfWindCache = windNow > 0f && dir.sqrMagnitude > 1e-06f ? dir.normalized * windNow : Vector3.zero;

            // Hysteresis: enter and exit thresholds differ.
            bool want = Cfg.nfTakeoverK > 0f && (nfTakeover
                ? prox > NfProxExit || windNow > NfWindExit
                : prox > NfProxEnter || windNow > NfWindEnter);
            // Example: with windNow 13 and low proximity, an inactive takeover stays off since 13
            // is not above 15, while an active one stays on since 13 is above 12.
            if (want != nfTakeover)
                SetNfTakeover(want, prox, windNow);
        }

        /// <summary>
        /// Logs the switch, then reroutes FAR's slot: ForceSlot installs ZeroWind during a
        /// takeover, or UnifiedWind afterwards when another source exists. With neither, the
        /// captured delegate is put back and the capture forgotten, so a later ForceSlot records
        /// the slot again.
        /// </summary>
        private static void SetNfTakeover(bool active, float prox, float wind)
        {
            nfTakeover = active;
            Debug.Log("[WindUnifier] mode=nf-takeover active=" + active.ToString() + " (vortexProx=" + prox.ToString("F3") + ", windNow=" + wind.ToString("F1") + ")");
            if (!Active || !Cfg.enabled)
                return;
            if (nfTakeover || HasWindSource())
            {
                ForceSlot();
                return;
            }
            RestoreSlot();
            slotCaptured = false;
            originalWindDelegate = null;
        }

        /// <summary>
        /// Applies the same maxTotal cap and finiteness check as UnifiedWind to the wind cached by
        /// the last poll, but no cloud gain.
        /// </summary>
        private static Vector3 NfTakeoverWind()
        {
            LastSource = "nf-takeover";
            Vector3 wind = nfWindCache;
            if (wind.sqrMagnitude < 1e-06f)
                return Vector3.zero;
            float maxTotal = Mathf.Max(0f, Cfg.maxTotal);
            float speed = wind.magnitude;
            if (maxTotal > 0f && speed > maxTotal)
                wind *= maxTotal / speed;
            if (!IsFinite(wind))
                return Vector3.zero;
            return wind;
        }

        /// <summary>
        /// The delegate ForceSlot installs in FAR's slot during a takeover; it returns zero for
        /// every position.
        /// </summary>
        public static Vector3 ZeroWind(CelestialBody body, Part part, Vector3 position)
        {
            return Vector3.zero;
        }

        private static bool NfFresh()
        {
            if (nfFreshProp == null)
                return false;
            try
            {
                return (bool)nfFreshProp.GetValue(null, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing field, null value or read error counts as pushing, so only an explicit false
        /// blocks takeover.
        /// </summary>
        private static bool NfPushes()
        {
            if (nfPushesField == null)
                return true;
            try
            {
                object value = nfPushesField.GetValue(null);
                return value == null || Convert.ToBoolean(value);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Unlike NfField this neither checks Fresh nor clamps; PollNfTakeover checks freshness
        /// itself before calling it.
        /// </summary>
        private static float ReadNfFloat(FieldInfo field)
        {
            if (field == null)
                return 0f;
            try
            {
                object value = field.GetValue(null);
                return value == null ? 0f : Convert.ToSingle(value);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Picks whichever of the unified wind and the raw Nature's Fury wind is stronger; the
        /// Nature's Fury value here is neither capped nor cloud-scaled.
        /// </summary>
        public static Vector3 VisualWind(CelestialBody body, Part part, Vector3 position)
        {
            Vector3 unified = UnifiedWind(body, part, position);
            Vector3 nf = NfWind();
            return nf.sqrMagnitude > unified.sqrMagnitude ? nf : unified;
        }

        /// <summary>
        /// Builds a one-line status string from the active vessel. The direction is where the
        /// horizontal wind comes from, in compass degrees: wind toward the east (east part 5, north
        /// part 0) gives atan2(-5, 0) = -90, shifted to 270. Any exception returns its type name
        /// instead of throwing.
        /// </summary>
        public static string DescribeWind()
        {
            try
            {
                if (!Active || !Cfg.enabled)
                    return "off";
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel == null || vessel.mainBody == null)
                    return "no-vessel";
                CelestialBody body = vessel.mainBody;
                Vector3 position = (Vector3)vessel.CoMD;
                Vector3 wind = UnifiedWind(body, vessel.rootPart, position);
                Vector3 visual = VisualWind(body, vessel.rootPart, position);
                double lat, lon, alt;
                body.GetLatLonAlt((Vector3d)position, out lat, out lon, out alt);
                Vector3 east, north, up;
                EnuBasis(body, lat, lon, out east, out north, out up);
                float we = Vector3.Dot(wind, east);
                float wn = Vector3.Dot(wind, north);
                float horizontal = Mathf.Sqrt(we * we + wn * wn);
                float from = Mathf.Atan2(-we, -wn) * Mathf.Rad2Deg;
                if (from < 0f)
                    from += 360f;
                float nfSpeed = NfWind().magnitude;
                return LastSource + " |v|=" + horizontal.ToString("F1") + "m/s " + from.ToString("F0") + "deg vis=" + visual.magnitude.ToString("F1")
                    + " nf=" + nfSpeed.ToString("F1") + " city=" + CitySpeed.ToString("F1");
            }
            catch (Exception e)
            {
                return "err:" + e.GetType().Name;
            }
        }

        /// <summary>
        /// Zero unless Fresh is true, the speed is positive and a direction exists; otherwise the
        /// direction normalized and scaled by WindNow.
        /// </summary>
        private static Vector3 NfWind()
        {
            if (nfWindNowField == null || nfFreshProp == null)
                return Vector3.zero;
            try
            {
                if (!(bool)nfFreshProp.GetValue(null, null))
                    return Vector3.zero;
                float speed = Convert.ToSingle(nfWindNowField.GetValue(null));
                Vector3 dir = NfWindDir();
                if (speed <= 0f || dir.sqrMagnitude < 1e-06f)
                    return Vector3.zero;
                return dir.normalized * speed;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Only a boxed Vector3 is accepted; any other value type or a read error gives zero.
        /// </summary>
        private static Vector3 NfWindDir()
        {
            try
            {
                object value = nfWindDirField != null ? nfWindDirField.GetValue(null)
                    : nfWindDirProp != null ? nfWindDirProp.GetValue(null, null)
                    : null;
                return value is Vector3 ? (Vector3)value : Vector3.zero;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// The bridge result is cast to Vector3d and narrowed to float; null, a different type or
        /// any error gives zero.
        /// </summary>
        private static Vector3 NwWind(Vessel v)
        {
            if (nwBridgeWind == null || v == null)
                return Vector3.zero;
            try
            {
                object result = nwBridgeWind.Invoke(null, new object[] { v });
                if (result == null)
                    return Vector3.zero;
                Vector3d wind = (Vector3d)result;
                return new Vector3((float)wind.x, (float)wind.y, (float)wind.z);
            }
            catch
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Installs UnifiedWind, or ZeroWind during a takeover, through FAR's own SetWindFunction,
        /// capturing the existing delegate the first time so RestoreSlot can return it. slotGuard
        /// stays set around the call so the SetWindPostfix it triggers returns at once. The
        /// delegate type comes from SetWindFunction's parameter.
        /// </summary>
        private static void ForceSlot()
        {
            if (farSetWind == null || slotGuard)
                return;
            if (!Active || !Cfg.enabled)
                return;
            if (!HasWindSource() && !nfTakeover)
                return;
            if (!slotCaptured)
                CaptureSlot();
            slotGuard = true;
            try
            {
                Type delegateType = farSetWind.GetParameters()[0].ParameterType;
                MethodInfo method = typeof(WindCore).GetMethod(nfTakeover ? "ZeroWind" : "UnifiedWind", BindingFlags.Static | BindingFlags.Public);
                Delegate function = Delegate.CreateDelegate(delegateType, method);
                farSetWind.Invoke(null, new object[] { function });
            }
            catch (Exception e)
            {
                if (Status != "slot-error")
                {
                    Status = "slot-error";
                    Debug.LogWarning("[WindUnifier] ForceSlot: " + e.Message);
                }
            }
            finally
            {
                slotGuard = false;
            }
        }

        /// <summary>
        /// Reads the public Function property of FAR's dispatch object; null when the property is
        /// absent or holds no delegate.
        /// </summary>
        private static Delegate ReadSlotDelegate(object dispatch)
        {
            PropertyInfo functionProp = dispatch.GetType().GetProperty("Function");
            return functionProp == null ? null : functionProp.GetValue(dispatch, null) as Delegate;
        }

        /// <summary>
        /// Marks the slot captured before reading, so even a failed read is not retried and
        /// RestoreSlot would then pass null. A delegate declared by WindCore is discarded, so
        /// restoring never reinstalls our own function.
        /// </summary>
        private static void CaptureSlot()
        {
            slotCaptured = true;
            originalWindDelegate = null;
            try
            {
                if (farWindField == null)
                    return;
                object dispatch = farWindField.GetValue(null);
                if (dispatch == null)
                    return;
                Delegate current = ReadSlotDelegate(dispatch);
                if (current != null && current.Method.DeclaringType == typeof(WindCore))
                    current = null;
                originalWindDelegate = current;
                Debug.Log("[WindUnifier] slot original captured: " + (current == null ? "null" : current.Method.DeclaringType.Name + "." + current.Method.Name));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WindUnifier] could not capture original wind delegate: " + e.Message);
            }
        }

        /// <summary>
        /// Passes the captured delegate, possibly null, back through SetWindFunction under
        /// slotGuard so the postfix does not immediately replace it again.
        /// </summary>
        private static void RestoreSlot()
        {
            if (!slotCaptured || farSetWind == null)
                return;
            slotGuard = true;
            try
            {
                farSetWind.Invoke(null, new object[] { originalWindDelegate });
                Debug.Log("[WindUnifier] slot restored: " + (originalWindDelegate == null ? "FAR default" : originalWindDelegate.Method.DeclaringType.Name + "." + originalWindDelegate.Method.Name));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WindUnifier] RestoreSlot: " + e.Message);
            }
            finally
            {
                slotGuard = false;
            }
        }

        /// <summary>
        /// Called each second in flight by Loop; reinstalls our delegate whenever the slot holds
        /// anything but the one expected for the current mode. Read errors are swallowed and the
        /// check repeats next pass.
        /// </summary>
        private static void CheckSlot()
        {
            if (!Active || !Cfg.enabled)
                return;
            if (!HasWindSource() && !nfTakeover)
                return;
            if (farWindField == null)
                return;
            try
            {
                object dispatch = farWindField.GetValue(null);
                if (dispatch == null)
                    return;
                Delegate current = ReadSlotDelegate(dispatch);
                string expected = nfTakeover ? "ZeroWind" : "UnifiedWind";
                if (current == null || current.Method.DeclaringType != typeof(WindCore) || current.Method.Name != expected)
                    ForceSlot();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wind multiplier: 1 when eveCloudGain is zero or less, otherwise recomputed at most once
        /// per real second. Inside an EVE cloud band it is 1 + eveCloudGain (0.5 gives 1.5);
        /// otherwise 1 + eveCloudGain times KWP cover (0.5 and cover 0.4 give 1.2). The EVE scan
        /// uses the active vessel's altitude.
        /// </summary>
        private static float CloudGain(Vector3 pos)
        {
            if (Cfg.eveCloudGain <= 0f)
                return 1f;
            float now = Time.realtimeSinceStartup;
            if (now - cloudStamp < 1f)
                return cloudGain;
            cloudStamp = now;
            if (cloudBroken)
            {
                cloudGain = KwpCloudGain();
                return cloudGain;
            }
            bool inBand;
            if (SampleEveBand(pos, out inBand) && inBand)
                cloudGain = 1f + Cfg.eveCloudGain;
            else
                cloudGain = KwpCloudGain();
            return cloudGain;
        }

        private static float KwpCloudGain()
        {
            return 1f + Cfg.eveCloudGain * Mathf.Clamp01(lastCloudCover);
        }

        /// <summary>
        /// Walks EVE's cloud objects for the vessel's body and checks whether its altitude lies
        /// between a layer's inner and outer radii minus the planet radius: inner 602000, outer
        /// 605000 and planet 600000 give 2000 to 5000 m. Returns true whenever the scan completes,
        /// in a band or not, and records the answer in lastEveCover. Five failures in a row latch
        /// cloudBroken.
        /// </summary>
        private static bool SampleEveBand(Vector3 pos, out bool inBand)
        {
            inBand = false;
            if (evGetList == null)
                return false;
            try
            {
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel == null || vessel.mainBody == null)
                    return false;
                IEnumerable layers = evGetList.Invoke(null, null) as IEnumerable;
                if (layers == null)
                    return false;
                foreach (object layer in layers)
                {
                    if (layer == null)
                        continue;
                    Type layerType = layer.GetType();
                    PropertyInfo bodyProp = layerType.GetProperty("Body");
                    // A layer without a Body property is not filtered by body and is checked
                    // against the current one.
                    if (bodyProp != null && !string.Equals((string)bodyProp.GetValue(layer, null), vessel.mainBody.bodyName, StringComparison.Ordinal))
                        continue;
                    PropertyInfo volumeProp = layerType.GetProperty("LayerRaymarchedVolume");
                    object volume = volumeProp == null ? null : volumeProp.GetValue(layer, null);
                    if (volume == null)
                        continue;
                    Type volumeType = volume.GetType();
                    float inner = ReadF(volumeType, volume, "InnerSphereRadius", 0f);
                    float outer = ReadF(volumeType, volume, "OuterSphereRadius", 0f);
                    float planetRadius = ReadF(volumeType, volume, "PlanetRadius", 0f);
                    // Layers with a missing planet radius or an outer radius not above the inner
                    // one are skipped.
                    if (planetRadius <= 0f || outer <= inner)
                        continue;
                    double bottom = inner - planetRadius;
                    double top = outer - planetRadius;
                    if (vessel.altitude >= bottom && vessel.altitude <= top)
                    {
                        inBand = true;
                        break;
                    }
                }
                lastEveCover = inBand ? 1f : 0f;
                cloudFail = 0;
                return true;
            }
            catch (Exception e)
            {
                cloudFail++;
                if (cloudFail >= 5 && !cloudBroken)
                {
                    cloudBroken = true;
                    Exception inner = e.InnerException != null ? e.InnerException : e;
                    Debug.LogWarning("[WindUnifier] EVE layer scan disabled after 5 failures: " + inner.GetType().Name + ": " + inner.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the fallback unless the property exists and holds a boxed float; a double or int
        /// value also gives the fallback.
        /// </summary>
        private static float ReadF(Type t, object obj, string prop, float fallback)
        {
            PropertyInfo property = t.GetProperty(prop);
            if (property == null)
                return fallback;
            object value = property.GetValue(obj, null);
            if (!(value is float))
                return fallback;
            return (float)value;
        }

        /// <summary>
        /// Runs on the host's coroutine: waits one second, then each second retries EVE binding at
        /// most once a minute, checks the slot and refreshes the city in flight, and logs state.
        /// The catch sits inside the endless loop, so an exception sets Status and the next pass
        /// still runs.
        /// </summary>
        private static IEnumerator Loop()
        {
            yield return new WaitForSeconds(1f);
            while (true)
            {
                try
                {
                    if (evGetList == null && Time.realtimeSinceStartup - lastEveTry > 60f)
                    {
                        lastEveTry = Time.realtimeSinceStartup;
                        TryResolve("EVE", ResolveEve);
                    }
                    if (InFlight)
                    {
                        CheckSlot();
                        TryRefreshCity(false);
                    }
                    LogState();
                }
                catch (Exception e)
                {
                    Status = "loop-error";
                    Debug.LogWarning("[WindUnifier] loop: " + e.Message);
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Throttled to once per 60 s of real time; the stamp advances even outside flight, where
        /// nothing is logged.
        /// </summary>
        private static void LogState()
        {
            if (Time.realtimeSinceStartup - stateStamp < 60f)
                return;
            stateStamp = Time.realtimeSinceStartup;
            try
            {
                if (!HighLogic.LoadedSceneIsFlight)
                    return;
                Vessel vessel = FlightGlobals.ActiveVessel;
                string vesselName = "-";
                string bodyName = "-";
                string altitude = "-";
                if (vessel != null)
                {
                    vesselName = vessel.vesselName;
                    if (vessel.mainBody != null)
                    {
                        bodyName = vessel.mainBody.bodyName;
                        altitude = vessel.altitude.ToString("F0");
                    }
                }
                Debug.Log("[WindUnifier] state: scene=" + HighLogic.LoadedScene.ToString()
                    + " slot=" + SlotName()
                    + " city=" + cityInjected.ToString()
                    + " status=" + Status
                    + " eveGain=" + cloudGain.ToString("F2")
                    + " nfProx=" + nfProxNow.ToString("F2")
                    + " nfWind=" + nfWindNow.ToString("F1")
                    + " hum=" + lastHum.ToString("F1")
                    + "(kwp=" + lastKwpHum.ToString("F1")
                    + " cover=" + lastCloudCover.ToString("F2")
                    + " eve=" + lastEveCover.ToString("F2")
                    + " nf=" + NfCover().ToString("F2")
                    + " rain=" + NfRain().ToString("F2")
                    + ") vessel=" + vesselName + " body=" + bodyName + " alt=" + altitude);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WindUnifier] state log failed: " + e.Message);
            }
        }

        /// <summary>
        /// Names the delegate in FAR's slot as Type.Method, or returns a marker for a missing
        /// field, dispatch, delegate or read error.
        /// </summary>
        private static string SlotName()
        {
            if (farWindField == null)
                return "no-far";
            try
            {
                object dispatch = farWindField.GetValue(null);
                if (dispatch == null)
                    return "null-dispatch";
                Delegate current = ReadSlotDelegate(dispatch);
                if (current == null)
                    return "null";
                return current.Method.DeclaringType.Name + "." + current.Method.Name;
            }
            catch
            {
                return "err";
            }
        }

        /// <summary>
        /// Builds a city-weather object from KWP at the vessel's position and stores it in Natural
        /// Weather's City override with UseCity on. Without force it skips while a failure is under
        /// 60 s old, or while the last injection is under 30 s old and the vessel has moved under
        /// 10 km. It also records cloud cover and precipitation for Humidity and CloudGain. Any
        /// error clears cityInjected and starts the 60 s backoff.
        /// </summary>
        private static void TryRefreshCity(bool force)
        {
            if (!Active || !Cfg.enabled)
                return;
            if (ovCity == null || cityType == null || kwpGetWind == null || kwpGetWx2d == null)
                return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.mainBody == null || !vessel.mainBody.atmosphere)
                return;
            if (Cfg.onlyKerbin && !string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.Ordinal))
            {
                // With onlyKerbin set, another body clears the injected flag, so CityWeightPrefix
                // stops overriding; the stored City object stays.
                cityInjected = false;
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (!force && cityFailStamp > 0f && now - cityFailStamp < 60f)
                return;
            if (!force && cityInjected && now - cityStamp < 30f && (vessel.CoMD - cityPos).magnitude < 10000d)
                return;
            try
            {
                double lat = vessel.latitude;
                double lon = vessel.longitude;
                double alt = vessel.altitude;
                object windData = kwpGetWind.Invoke(null, new object[] { lat, lon, alt });
                double u = GetD(windData, "uwind");
                double v = GetD(windData, "vwind");
                // u points east and v north, so u 3 and v 4 give 5 m/s, gusts of 6.5 m/s, and a
                // from-direction of atan2(-3, -4), about -143°, stored as 217°.
                float speed = (float)Math.Sqrt(u * u + v * v);
                double from = Math.Atan2(-u, -v) * 180d / Math.PI;
                if (from < 0d)
                    from += 360d;

                object wx = kwpGetWx2d.Invoke(null, new object[] { lat, lon });
                float cloud = (float)GetD(wx, "cloudcover");
                if (float.IsNaN(cloud) || float.IsInfinity(cloud))
                    cloud = 0f;
                lastCloudCover = Mathf.Clamp01(cloud);
                float precip = (float)GetD(wx, "precipitation_rate");
                if (float.IsNaN(precip) || float.IsInfinity(precip))
                    precip = 0f;
                lastPrecip = precip;
                float tempK = (float)GetD(wx, "temperature");
                // A missing or non-finite temperature falls back to 288.15 K.
                if (float.IsNaN(tempK) || float.IsInfinity(tempK))
                    tempK = 288.15f;

                // Created with non-public constructors allowed; the setters below skip any field
                // the type lacks.
                object city = Activator.CreateInstance(cityType, true);
                SetF(city, "WindSpeed", speed);
                SetF(city, "WindFrom", (float)from);
                SetF(city, "WindGusts", speed * 1.3f);
                SetF(city, "CloudLow", cloud);
                SetF(city, "CloudMid", cloud * 0.6f);
                SetF(city, "CloudHigh", cloud * 0.3f);
                SetF(city, "Precipitation", precip);
                // Below 273.15 K half the precipitation is also reported as snowfall; Temperature
                // is stored in Celsius.
                SetF(city, "Snowfall", tempK < 273.15f ? precip * 0.5f : 0f);
                SetF(city, "Temperature", tempK - 273.15f);
                SetF(city, "Visibility", 20000f);
                SetI(city, "Code", CodeFor(cloud, precip, tempK - 273.15f));
                SetD(city, "Latitude", lat);
                SetD(city, "Longitude", lon);
                ovCity.SetValue(null, city);
                if (ovUseCity != null)
                    ovUseCity.SetValue(null, true);

                cityInjected = true;
                cityStamp = now;
                cityPos = vessel.CoMD;
                CitySpeed = speed;
                Status = "ok " + speed.ToString("F1") + "m/s " + from.ToString("F0") + "deg";
                if (!loggedOk)
                {
                    loggedOk = true;
                    Debug.Log("[WindUnifier] climate injection ok: " + speed.ToString("F1") + "m/s " + from.ToString("F0") + "deg @" + vessel.mainBody.bodyName);
                }
            }
            catch (Exception e)
            {
                cityInjected = false;
                cityFailStamp = now;
                Status = "city-error";
                Debug.LogWarning("[WindUnifier] climate injection failed: " + e.Message);
            }
        }

        /// <summary>
        /// Precipitation above 0.05 gives 71 below 0 °C, else 65, 63 or 61 for rates above 4, above
        /// 1, or lower; otherwise cover under 0.2 gives 0, under 0.6 gives 2, and anything higher
        /// 3. Example: precipitation 2 at 5 °C gives 63.
        /// </summary>
        private static int CodeFor(float cloud, float precip, float tempC)
        {
            if (precip > 0.05f)
            {
                if (tempC < 0f)
                    return 71;
                if (precip > 4f)
                    return 65;
                if (precip > 1f)
                    return 63;
                return 61;
            }
            if (cloud < 0.2f)
                return 0;
            if (cloud < 0.6f)
                return 2;
            return 3;
        }

        /// <summary>
        /// Reads a public instance field as double; a missing object, field or value gives 0, so
        /// absent KWP fields read as calm or clear.
        /// </summary>
        private static double GetD(object obj, string field)
        {
            if (obj == null)
                return 0d;
            FieldInfo info = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            if (info == null)
                return 0d;
            object value = info.GetValue(obj);
            return value != null ? Convert.ToDouble(value) : 0d;
        }

        /// <summary>
        /// Tries each name in order as a field, then a property, public or not, and returns the
        /// first member found even when its value is null, which gives 0; 0 when no name matches.
        /// </summary>
        private static double ReadNumber(object obj, params string[] names)
        {
            if (obj == null)
                return 0d;
            Type type = obj.GetType();
            foreach (string name in names)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = field.GetValue(obj);
                    return value != null ? Convert.ToDouble(value) : 0d;
                }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = property.GetValue(obj, null);
                    return value != null ? Convert.ToDouble(value) : 0d;
                }
            }
            return 0d;
        }

        /// <summary>
        /// A field the object lacks is skipped without error.
        /// </summary>
        private static void SetF(object obj, string field, float value)
        {
            FieldInfo info = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            if (info != null)
                info.SetValue(obj, value);
        }

        private static void SetD(object obj, string field, double value)
        {
            FieldInfo info = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            if (info != null)
                info.SetValue(obj, value);
        }

        private static void SetI(object obj, string field, int value)
        {
            FieldInfo info = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            if (info != null)
                info.SetValue(obj, value);
        }

        /// <summary>
        /// Searches the game's loaded assemblies in load order and returns the first type with this
        /// full name, or null when none has it.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                if (loaded == null || loaded.assembly == null)
                    continue;
                Type type = loaded.assembly.GetType(fullName, false);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
