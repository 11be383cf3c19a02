// Stand-in for the game's part of Kerbal Space Program: boots from a GameData folder, creates the
// KSPAddon behaviours, runs frames on a simulated clock, enters flight over Kerbin and quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class GameHost
{
    public const float FrameSeconds = 0.02f;

    private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

    public static List<MonoBehaviour> Behaviours
    {
        get { return behaviours; }
    }

    /// <summary>
    /// Loads every DLL under gameData (named by file name) and every .cfg into GameDatabase, then
    /// creates each KSPAddon(Instantly) behaviour on its own GameObject and calls its Awake.
    /// </summary>
    public static void Boot(string gameData)
    {
        HighLogic.LoadedScene = GameScenes.LOADING;
        FlightGlobals.ActiveVessel = null;
        behaviours.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
        GameDatabase.Instance.root.Clear();
        foreach (string path in Sorted(gameData, "*.dll"))
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Path.GetFileNameWithoutExtension(path), Load(path)));
        foreach (string path in Sorted(gameData, "*.cfg"))
            GameDatabase.Instance.root.AddRange(ConfigNode.Parse(File.ReadAllText(path)).nodes);
        foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies.ToArray())
        {
            foreach (Type type in la.assembly.GetTypes())
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != KSPAddon.Startup.Instantly || !typeof(MonoBehaviour).IsAssignableFrom(type))
                    continue;
                var behaviour = (MonoBehaviour)Activator.CreateInstance(type);
                behaviour.gameObject = new GameObject(type.Name);
                behaviours.Add(behaviour);
                Call(behaviour, "Awake");
            }
        }
    }

    /// <summary>Switches to FLIGHT with an active vessel over Kerbin, which the caller may move.</summary>
    public static Vessel EnterFlight(double latitude, double longitude, double altitude)
    {
        var kerbin = new CelestialBody("Kerbin", 600000d, true);
        FlightGlobals.ActiveVessel = new Vessel("Stand-in Vessel", kerbin, latitude, longitude, altitude);
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        return FlightGlobals.ActiveVessel;
    }

    /// <summary>Runs frames of FrameSeconds: Start before a behaviour's first Update, then its coroutines.</summary>
    public static void Run(double seconds)
    {
        for (long frame = (long)Math.Round(seconds / FrameSeconds); frame > 0; frame--)
        {
            Time.deltaTime = FrameSeconds;
            Time.clock += FrameSeconds;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
                behaviour.StepCoroutines();
            }
        }
    }

    public static void Quit()
    {
        foreach (MonoBehaviour behaviour in behaviours)
            Call(behaviour, "OnDestroy");
        behaviours.Clear();
        FlightGlobals.ActiveVessel = null;
    }

    private static string[] Sorted(string folder, string pattern)
    {
        string[] paths = Directory.GetFiles(folder, pattern, SearchOption.AllDirectories);
        Array.Sort(paths, StringComparer.Ordinal);
        return paths;
    }

    /// <summary>One copy of each assembly per process: one the process already holds is used as it is.</summary>
    private static Assembly Load(string path)
    {
        AssemblyName name = AssemblyName.GetAssemblyName(path);
        foreach (Assembly held in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (held.GetName().Name == name.Name)
                return held;
        }
        return Assembly.LoadFrom(path);
    }

    private static void Call(MonoBehaviour behaviour, string message)
    {
        MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (method != null)
            method.Invoke(behaviour, null);
    }
}
