/*
 * Sets up a single Unity addon at game start and keeps it across scene changes. In Start it loads
 * Settings into the static Cfg and passes itself to WindCore.Init, and on destroy it calls
 * WindCore.Shutdown. Every frame it polls WindCore.PollNfTakeover. In flight with an active
 * vessel, it refreshes WindCore.Status about once per second. On the first flight-scene frame it
 * logs the versions of a fixed list of related assemblies, and does this only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WindUnifier
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class WindUnifierAddon : MonoBehaviour
    {
        public static WindUnifierAddon Instance;

        /// <summary>
        /// Holds defaults until Start replaces them with the loaded config, so anything reading Cfg
        /// earlier sees the default values.
        /// </summary>
        public static Settings Cfg = new Settings();

        bool dumped;
        float msgTimer;

        public void Awake()
        {
            Instance = this;
            // Keeping this object alive across scenes also keeps the dumped flag and msgTimer, so
            // the dependency dump happens once per game session.
            DontDestroyOnLoad(gameObject);
        }

        public void Start()
        {
            Cfg = Settings.Load();
            WindCore.Init(this);
            Debug.Log("[WindUnifier] v1.4 started (NW -> KWP fallback, guarded FAR slot, NF takeover)");
        }

        public void OnDestroy()
        {
            WindCore.Shutdown();
        }

        public void Update()
        {
            WindCore.PollNfTakeover();
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
            {
                msgTimer += Time.deltaTime;
                if (msgTimer >= 1f)
                {
                    // Resetting to zero drops any overshoot: frames of 0.6 s and 0.5 s reach 1.1
                    // s, trigger one refresh, and the count restarts from 0.
                    msgTimer = 0f;
                    // Status is refreshed whether or not debugHud is set. The flag only decides
                    // whether the status is shown on screen.
                    WindCore.Status = WindCore.DescribeWind();
                    if (Cfg.debugHud)
                        ScreenMessages.PostScreenMessage("[WindUnifier] " + WindCore.Status, 1.1f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            if (dumped) return;
            if (!HighLogic.LoadedSceneIsFlight) return;
            dumped = true;
            DumpDependencies();
        }

        static void DumpDependencies()
        {
            var found = new List<string>();
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                // Names must match exactly. Any assembly not listed here is ignored.
                switch (la.name)
                {
                    case "KerbalWeatherProject": found.Add("KWP " + la.assembly.GetName().Version); break;
                    case "NaturalWeather":       found.Add("NaturalWeather " + la.assembly.GetName().Version); break;
                    case "KerbalWind":           found.Add("KerbalWind " + la.assembly.GetName().Version); break;
                    case "NaturesFury":          found.Add("NaturesFury " + la.assembly.GetName().Version); break;
                    case "FerramAerospaceResearch": found.Add("FAR " + la.assembly.GetName().Version); break;
                }
            }
            Debug.Log("[WindUnifier] dependencies: " + (found.Count == 0 ? "none" : string.Join(", ", found.ToArray())));
        }
    }
}
