// The start: does the host's part and no more. It starts the stand-in game, loads Gunworks, the Maxim Gun
// and Field Artillery through the BepInEx stand-in's loader (in dependency order), wakes ObjectDB and
// ZNetScene and runs frames. `--without-maxim` leaves the Maxim Gun plug-in out.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Start(!args.Contains("--without-maxim"));
        Engine.Step(50);
        return 0;
    }

    public static void Start(bool withMaxim = true)
    {
        StockWorld.Create();
        var plugins = withMaxim ? new[] { "Gunworks", "Maxim", "FieldArtillery" } : new[] { "Gunworks", "FieldArtillery" };
        BepInEx.Chainloader.Load(plugins.Select(name => Path.Combine(AppContext.BaseDirectory, name + ".dll")));
        StockWorld.Wake();
    }
}
