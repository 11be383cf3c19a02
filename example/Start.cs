// The start: lays out a GameData folder from the built mod and the stand-ins (less any mods named
// after the seconds), boots the stand-in game with it, flies over Kerbin for the seconds given, then
// quits.
using System;
using System.Globalization;
using System.IO;

public static class Start
{
    public static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: <latitude> <longitude> <altitude m> <seconds> [mod to leave out ...]");
            return 2;
        }
        double[] values = Array.ConvertAll(args[..4], s => double.Parse(s, CultureInfo.InvariantCulture));
        GameHost.Boot(LayOut(Path.Combine(AppContext.BaseDirectory, "KSP"), args[4..]));
        GameHost.Run(GameHost.FrameSeconds);
        GameHost.EnterFlight(values[0], values[1], values[2]);
        GameHost.Run(values[3]);
        GameHost.Quit();
        return 0;
    }

    /// <summary>Lays out root/GameData afresh as an install of the mod and its neighbours, less those left out; returns its path.</summary>
    public static string LayOut(string root, params string[] leaveOut)
    {
        string bin = AppContext.BaseDirectory;
        string gameData = Path.Combine(root, "GameData");
        if (Directory.Exists(gameData))
            Directory.Delete(gameData, true);
        Copy(Path.Combine(bin, "GameData", "WindUnifier", "WindUnifier.cfg"), Path.Combine(gameData, "WindUnifier"));
        Copy(Path.Combine(bin, "WindUnifier.dll"), Path.Combine(gameData, "WindUnifier", "Plugins"));
        Copy(Path.Combine(bin, "0Harmony.dll"), Path.Combine(gameData, "000_Harmony"));
        foreach (string mod in new[] { "FerramAerospaceResearch", "KerbalWeatherProject", "NaturalWeather", "NaturesFury", "EVE" })
        {
            if (Array.IndexOf(leaveOut, mod) < 0)
                Copy(Path.Combine(bin, mod + ".dll"), Path.Combine(gameData, mod, "Plugins"));
        }
        return gameData;
    }

    private static void Copy(string file, string folder)
    {
        Directory.CreateDirectory(folder);
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    }
}
