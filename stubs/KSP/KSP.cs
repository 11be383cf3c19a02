// Stand-in for Kerbal Space Program's own types: a host program that is not rebuilt. It holds only
// the types and members that WindUnifier uses; GameHost plays the game's part.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero
    {
        get { return new Vector3d(0d, 0d, 0d); }
    }

    public double sqrMagnitude
    {
        get { return x * x + y * y + z * z; }
    }

    public double magnitude
    {
        get { return Math.Sqrt(sqrMagnitude); }
    }

    public Vector3d normalized
    {
        get
        {
            double length = magnitude;
            return length > 1e-15 ? this * (1d / length) : zero;
        }
    }

    public static double Dot(Vector3d a, Vector3d b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static Vector3d Cross(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static explicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static explicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum GameScenes
{
    LOADING,
    FLIGHT
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; }

    public static bool LoadedSceneIsFlight
    {
        get { return LoadedScene == GameScenes.FLIGHT; }
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; internal set; }
}

public static class Planetarium
{
    /// <summary>
    /// KSP's universal time is the save's game clock; here it is the same simulated clock that Time
    /// reads, so it always equals realtimeSinceStartup.
    /// </summary>
    public static double GetUniversalTime()
    {
        return Time.clock;
    }
}

/// <summary>A sphere centred at the world origin, latitude and longitude in degrees, Y towards the north pole.</summary>
public class CelestialBody
{
    public string bodyName;
    public bool atmosphere;
    public double Radius;

    public CelestialBody(string bodyName, double radius, bool atmosphere)
    {
        this.bodyName = bodyName;
        Radius = radius;
        this.atmosphere = atmosphere;
    }

    /// <summary>
    /// KSP turns surface vectors with the body's rotation; this sphere never rotates, so a latitude
    /// and longitude always give the same world direction.
    /// </summary>
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double latRad = lat * Math.PI / 180d;
        double lonRad = lon * Math.PI / 180d;
        return new Vector3d(Math.Cos(latRad) * Math.Cos(lonRad), Math.Sin(latRad), Math.Cos(latRad) * Math.Sin(lonRad));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return GetSurfaceNVector(lat, lon) * (Radius + alt);
    }

    public void GetLatLonAlt(Vector3d worldPos, out double lat, out double lon, out double alt)
    {
        double r = worldPos.magnitude;
        lat = r > 0d ? Math.Asin(worldPos.y / r) * 180d / Math.PI : 0d;
        lon = Math.Atan2(worldPos.z, worldPos.x) * 180d / Math.PI;
        alt = r - Radius;
    }
}

/// <summary>A vessel placed by latitude, longitude and altitude; its positions and axes follow them.</summary>
public class Vessel
{
    public string vesselName;
    public CelestialBody mainBody;
    public double latitude;
    public double longitude;
    public double altitude;
    public Part rootPart;

    public Vessel(string vesselName, CelestialBody mainBody, double latitude, double longitude, double altitude)
    {
        this.vesselName = vesselName;
        this.mainBody = mainBody;
        this.latitude = latitude;
        this.longitude = longitude;
        this.altitude = altitude;
        rootPart = new Part { vessel = this };
    }

    public Vector3d CoMD
    {
        get { return mainBody.GetWorldSurfacePosition(latitude, longitude, altitude); }
    }

    public Vector3d upAxis
    {
        get { return mainBody.GetSurfaceNVector(latitude, longitude); }
    }

    public Vector3d east
    {
        get
        {
            double lonRad = longitude * Math.PI / 180d;
            return new Vector3d(-Math.Sin(lonRad), 0d, Math.Cos(lonRad));
        }
    }

    public Vector3d north
    {
        get { return Vector3d.Cross(east, upAxis); }
    }
}

public class Part
{
    public Vessel vessel;
}

public enum ScreenMessageStyle
{
    UPPER_CENTER
}

public static class ScreenMessages
{
    /// <summary>
    /// KSP shows the text on screen and returns a ScreenMessage; this stub returns nothing and only
    /// writes one line to standard output.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[SCREEN " + style + " " + duration.ToString("F1") + "s] " + message);
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
        public Assembly assembly;

        public LoadedAssembly(string name, Assembly assembly)
        {
            this.name = name;
            this.assembly = assembly;
        }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();

    internal readonly List<ConfigNode> root = new List<ConfigNode>();

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return root.FindAll(n => n.name == typeName).ToArray();
    }
}

/// <summary>KSP's config text: `NAME { key = value }` on one line or many, nested nodes, `//` comments.</summary>
public class ConfigNode
{
    public string name;
    internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public bool HasValue(string key)
    {
        return values.Exists(v => v.Key == key);
    }

    public string GetValue(string key)
    {
        return values.Find(v => v.Key == key).Value;
    }

    /// <summary>Returns a nameless root holding the text's top-level nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode(""));
        string pending = "";
        foreach (string raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? raw.Substring(0, comment) : raw;
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n')
                    continue;
                string piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                int eq = piece.IndexOf('=');
                if (eq >= 0)
                    open.Peek().values.Add(new KeyValuePair<string, string>(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim()));
                else if (piece.Length > 0)
                    pending = piece;
                if (c == '{')
                {
                    var node = new ConfigNode(pending);
                    open.Peek().nodes.Add(node);
                    open.Push(node);
                    pending = "";
                }
                else if (c == '}' && open.Count > 1)
                {
                    open.Pop();
                }
            }
        }
        while (open.Count > 1)
            open.Pop();
        return open.Pop();
    }
}
