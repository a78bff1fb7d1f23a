/*
 * Checks plugin start-up in two ways: once in-process, where the start must register the tiers and
 * their log line, and once in a separate process started without a required dependency, which must
 * end with a non-zero exit code and the plugin's own error.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsAfterGunworksAndMaximAndRegistersTheTiers()
    {
        World.Started();
        string[] lines;
        // The lock keeps writers out while the shared log is copied to an array, so the assertion
        // reads a stable snapshot.
        lock (BepInEx.Logging.ManualLogSource.Lines) lines = BepInEx.Logging.ManualLogSource.Lines.ToArray();
        Assert.Contains("[Info   :Gunnr] Registered all seven Field Artillery tiers with Gunworks.", lines);
        Assert.True(Gunworks.Guns.Find("bf_maxim") != null);
    }

    [Fact]
    public void WithoutMaximTheStartStopsWithThePluginsOwnMessage()
    {
        // The `--without-maxim` flag makes the child start without the dependency.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "Example.dll")}\" --without-maxim")
            { RedirectStandardError = true, RedirectStandardOutput = true };
        using var process = Process.Start(start);
        string errors = process.StandardError.ReadToEnd();
        // Only standard error carries the expected message; standard output is read and discarded.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("InvalidOperationException: Install the original Maxim Gun 0.2.0", errors);
    }
}
