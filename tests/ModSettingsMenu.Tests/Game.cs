/*
 * Wraps one host-started game for the tests. Each Game first removes the plug-in's Harmony
 * patches, then starts the host with a fresh temporary config folder and the chosen plug-in
 * assemblies. Tests drive it through text commands passed to Run and reach objects by
 * slash-separated scene paths. They read results back from the scene, the loaded config entries,
 * the saved .cfg files or the captured console output.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

// The host, the Harmony patches and the plug-in's controller are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModSettingsMenu.Tests;

/// <summary>A new game started by the host with the given plug-ins, driven by the host's commands.</summary>
internal sealed class Game
{
    /// <summary>
    /// Path prefix of the mod page's content rows. Tests append a row name, or trim the slash to
    /// reach the content object itself.
    /// </summary>
    public const string Page = "Canvas/Settings/Window/Mod Settings Panel/Scroll View/Viewport/Content/";
    public const string ExampleGuid = "Example.Sunkenland.ExampleMod";
    /// <summary>
    /// Each game gets a fresh folder, so saved .cfg files never carry over from one test to the
    /// next.
    /// </summary>
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "msm-tests-" + Guid.NewGuid().ToString("N"));
    public readonly Host Host;

    private Game(params string[] plugins)
    {
        // A new process would start without the patches of the previous game.
        new Harmony("tests").UnpatchAll("IxtaVex.Sunkenland.ModSettingsMenu");
        Host = Host.Start(ConfigFolder, plugins);
    }

    public static Game WithMenuOnly() => new Game(typeof(global::ModSettingsMenu.ModSettingsMenu).Assembly.Location);

    public static Game WithExample() => new Game(typeof(global::ModSettingsMenu.ModSettingsMenu).Assembly.Location, typeof(ExamplePlugin.ExamplePlugin).Assembly.Location);

    /// <summary>The example and the twelve small plug-ins of this assembly.</summary>
    public static Game WithManyMods() => new Game(typeof(global::ModSettingsMenu.ModSettingsMenu).Assembly.Location,
        typeof(ExamplePlugin.ExamplePlugin).Assembly.Location, typeof(Game).Assembly.Location);

    /// <summary>
    /// Returns the same game so that a test can chain the start, OpenPage and further commands.
    /// </summary>
    public Game Run(params string[] commands)
    {
        foreach (var command in commands) Host.Run(command);
        return this;
    }

    public Game OpenPage() => Run("click Canvas/Title Menu/Buttons/Mod Settings Button");

    public GameObject Find(string path) => Host.Find(path);
    public T Get<T>(string path) where T : Component => Host.Control<T>(path);
    public string Text(string path) => Find(path).GetComponentInChildren<TMP_Text>(true).text;

    /// <summary>
    /// Find failing with InvalidOperationException counts as not shown, the same as an inactive
    /// object or an inactive parent.
    /// </summary>
    public bool Shows(string path)
    {
        try { return Find(path).activeInHierarchy; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Reads the live entry of a loaded plug-in; Single throws unless exactly one entry has that
    /// key.
    /// </summary>
    public ConfigEntryBase Entry(string guid, string key) =>
        Chainloader.PluginInfos[guid].Instance.Config.GetConfigEntries().Single(e => e.Definition.Key == key);

    /// <summary>
    /// The line is matched by the prefix "key = ", so Enabled does not also match a key such as
    /// EnabledX. Like Entry, this throws unless exactly one line matches.
    /// </summary>
    public string SavedLine(string guid, string key) =>
        File.ReadAllLines(Path.Combine(ConfigFolder, guid + ".cfg")).Single(line => line.StartsWith(key + " = "));

    /// <summary>What the command printed, e.g. the log or OpenURL lines.</summary>
    public string Printed(string command)
    {
        // Console output is redirected only for this one command and is restored in finally, even
        // if the command throws.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { Run(command); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }
}

/// <summary>Small plug-ins with one setting each, enough tabs to overflow the tab strip.</summary>
public abstract class SmallMod : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Each small mod binds one int setting, Volume, with default 5 in section General.
    /// </summary>
    private void Awake() => Config.Bind("General", "Volume", 5, "Loudness.");
}

[BepInEx.BepInPlugin("Test.Mod01", "Mod 01", "1.0.0")] public sealed class Mod01 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod02", "Mod 02", "1.0.0")] public sealed class Mod02 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod03", "Mod 03", "1.0.0")] public sealed class Mod03 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod04", "Mod 04", "1.0.0")] public sealed class Mod04 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod05", "Mod 05", "1.0.0")] public sealed class Mod05 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod06", "Mod 06", "1.0.0")] public sealed class Mod06 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod07", "Mod 07", "1.0.0")] public sealed class Mod07 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod08", "Mod 08", "1.0.0")] public sealed class Mod08 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod09", "Mod 09", "1.0.0")] public sealed class Mod09 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod10", "Mod 10", "1.0.0")] public sealed class Mod10 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod11", "Mod 11", "1.0.0")] public sealed class Mod11 : SmallMod { }
[BepInEx.BepInPlugin("Test.Mod12", "Mod 12", "1.0.0")] public sealed class Mod12 : SmallMod { }
