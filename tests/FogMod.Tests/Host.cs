using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FogMod.Tests;

// Plays the host on the stand-ins: the plug-in is loaded once per run, as the mod loader does,
// with a settings file that sets FogEnd; each test starts a level of the plain level.
internal static class Host
{
    internal const float FileFogEnd = 4.5f;
    private static readonly StringWriter log = new();
    private static readonly Dictionary<object, object> loaded = new();

    static Host()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory("config");
        File.WriteAllText("config/obridor.fogmod.cfg", $"[Fog]\nFogEnd = {FileFogEnd}\n");
        Console.SetOut(log);
        GameObject loader = new("BepInEx Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Audio Manager").AddComponent<AudioManager>();
        foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
        {
            if (field.GetValue(null) is object entry && field.FieldType.Name.StartsWith("ConfigEntry"))
            {
                loaded[entry] = entry.GetType().GetProperty("Value").GetValue(entry);
            }
        }
    }

    internal static string Log => log.ToString();

    internal static PlainLevel Level { get; private set; }

    // A new level with the settings as loaded; the room and master flag are set before Setup.
    internal static PlainLevel StartLevel(int levelsCompleted, bool fog, Room room = null, bool master = false)
    {
        foreach ((object entry, object value) in loaded)
        {
            entry.GetType().GetProperty("Value").SetValue(entry, value);
        }
        Plugin.TestFogEveryLevel.Value = fog;
        PhotonNetwork.CurrentRoom = room;
        PhotonNetwork.IsMasterClient = master;
        EngineLoop.ChangeLevel();
        UnityEngine.Random.InitState(levelsCompleted);
        RunManager.instance.levelsCompleted = levelsCompleted;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        PlainLevel level = Level = PlainLevel.Build();
        RenderSettings.fogStartDistance = LevelGenerator.Instance.Level.FogStartDistance;
        RenderSettings.fogEndDistance = LevelGenerator.Instance.Level.FogEndDistance;
        RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        log.GetStringBuilder().Clear();
        level.Environment.Setup();
        return level;
    }

    // A fog level whose tentacle comes at once: Alva and Bosse together (at the truck unless
    // told), Cleo alone further in.
    internal static PlayerAvatar Hunt(float loneZ = 33f, float groupZ = 0f)
    {
        StartLevel(0, fog: true);
        Plugin.FadeInSeconds.Value = 0f;
        Plugin.FirstDelayMin.Value = Plugin.FirstDelayMax.Value = 0f;
        PlainLevel.AddPlayer("Alva", new Vector3(0f, 0f, groupZ + 1f));
        PlainLevel.AddPlayer("Bosse", new Vector3(1f, 0f, groupZ));
        return PlainLevel.AddPlayer("Cleo", new Vector3(0f, 0f, loneZ));
    }

    internal static Vector3 Tip => Get<Vector3>(Tentacle, "tip");

    internal static void Run(float seconds)
    {
        for (int frame = Mathf.RoundToInt(seconds / 0.02f); frame > 0; frame--)
        {
            EngineLoop.Frame(0.02f);
        }
    }

    // Runs frames, calling each first, until done; the game time it took.
    internal static float RunUntil(Func<bool> done, float maxSeconds = 120f, Action each = null)
    {
        float start = Time.time;
        while (!done())
        {
            Assert.True(Time.time - start < maxSeconds, "Timed out. Log:\n" + Log);
            each?.Invoke();
            EngineLoop.Frame(0.02f);
        }
        return Time.time - start;
    }

    internal static int Count(string text) => Log.Split(text).Length - 1;

    internal static Tentacle Tentacle => UnityEngine.Object.FindObjectsOfType<Tentacle>().SingleOrDefault();

    internal static string State => Get<object>(Tentacle, "state").ToString();

    internal static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    internal static AudioSource[] Playing(string objectName) =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.gameObject.name.StartsWith(objectName)).ToArray();

    // Aims a player's flashlight from a point at another, switched on.
    internal static void Shine(PlayerAvatar player, Vector3 from, Vector3 at)
    {
        player.flashlightController.LightActive = true;
        player.flashlightController.spotlight.transform.position = from;
        player.flashlightController.spotlight.transform.forward = (at - from).normalized;
    }
}
