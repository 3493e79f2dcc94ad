using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;
using StraftatTelemetry;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The bot mod's marker component, found by type name on a body's root.
public class BotMarker : MonoBehaviour { }

// Loads the plugin as the chainloader does, in a folder of its own, and plays frames on the
// stand-in host; Dispose quits the game.
public abstract class PluginTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "telemetry-test-" + Guid.NewGuid().ToString("N"));
    protected string Recordings => Path.Combine(Root, "StraftatTelemetry", "recordings");
    protected PauseManager Pause;
    protected FirstPersonController Me;

    // config: "Section.Key=value" settings written to the plugin's config file first.
    protected void Start(params string[] config)
    {
        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, TelemetryPlugin.Guid + ".cfg"),
            config.SelectMany(c => new[] { "[" + c.Substring(0, c.IndexOf('.')) + "]", c.Substring(c.IndexOf('.') + 1) }));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<TelemetryPlugin>();
    }

    // A map scene with the managers, a floor, the local player at the origin facing +z, and more.
    protected void LoadMap(string name, Action more = null) => SceneManager.LoadScene(name, () =>
    {
        Pause = World.Managers();
        World.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        Me = World.Player(1, "Me", Vector3.zero, 0f, local: true);
        more?.Invoke();
    });

    protected static void Play(float seconds, Action each = null)
    {
        for (float t = 0f; t < seconds; t += 1f / 60f) { each?.Invoke(); Host.Frame(); }
    }

    protected static void Press(KeyCode key) { Host.Press(key); Host.Frame(); }

    protected string LiveFolder() => Directory.GetDirectories(Recordings, "_recording_*").SingleOrDefault();

    // Quits the game (the match ends and is zipped at once) and reads the zip's files.
    protected Dictionary<string, string> Quit()
    {
        Application.Quit();
        return Read(Directory.GetFiles(Recordings, "*.zip").Single());
    }

    protected static Dictionary<string, string> Read(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        return z.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    protected static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    protected string WaitForZip()
    {
        for (int i = 0; i < 100 && (LiveFolder() != null || Directory.GetFiles(Recordings, "*.zip").Length == 0); i++) System.Threading.Thread.Sleep(50);
        return Directory.GetFiles(Recordings, "*.zip").Single();
    }

    public void Dispose()
    {
        Application.Quit();
        new Harmony(TelemetryPlugin.Guid).UnpatchAll(TelemetryPlugin.Guid);
        try { Directory.Delete(Root, true); } catch { }
    }
}
