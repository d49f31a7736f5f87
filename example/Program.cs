// Plays the host: loads the plug-in as the mod loader does, then plays ten levels (two moon
// cycles) on the stand-ins, 240 s of game time each at 50 frames a second.
using System;
using System.Globalization;
using FogMod;
using UnityEngine;
using UnityEngine.Audio;

// Fixes the culture and random seed, loads the plug-in on a loader object kept across level
// changes, and creates the run, director and audio managers once. Each pass then rebuilds the
// plain level, sets its starting fog, places two players together and one far off, and sets up the
// environment and enemies. It then switches the game to its main state, runs the frames and prints
// one summary line.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// A fixed seed makes each run draw the same random values.
UnityEngine.Random.InitState(2026);

GameObject loader = new("BepInEx Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();

new GameObject("Run Manager").AddComponent<RunManager>();
new GameObject("Game Director").AddComponent<GameDirector>();
new GameObject("Audio Manager").AddComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };

for (int level = 0; level < 10; level++)
{
    EngineLoop.ChangeLevel();
    // Levels completed counts from zero, so the summary prints level + 1.
    RunManager.instance.levelsCompleted = level;
    GameDirector.instance.currentState = GameDirector.gameState.Load;
    PlainLevel plain = PlainLevel.Build();
    // The game's lighting starts each level at the level's own fog.
    RenderSettings.fogStartDistance = LevelGenerator.Instance.Level.FogStartDistance;
    RenderSettings.fogEndDistance = LevelGenerator.Instance.Level.FogEndDistance;
    PlainLevel.AddPlayer("Alva", new Vector3(0f, 0f, 1f));
    PlainLevel.AddPlayer("Bosse", new Vector3(1f, 0f, 0f));
    PlayerAvatar lone = PlainLevel.AddPlayer("Cleo", new Vector3(0f, 0f, 33f));
    Vector3 loneStart = lone.transform.position;

    plain.Environment.Setup();
    plain.Enemies.enemyList.AddRange(new[] { "Huntsman", "Robe", "Trudge" });
    plain.Enemies.AmountSetup();
    GameDirector.instance.currentState = GameDirector.gameState.Main;
    for (int frame = 0; frame < 240 * 50; frame++)
    {
        EngineLoop.Frame(0.02f);
    }

    // Fog counts as present only when the fog end finished nearer than the level's own value, and
    // only then are the lone player, door and prop details added.
    bool fog = RenderSettings.fogEndDistance < LevelGenerator.Instance.Level.FogEndDistance;
    string summary = $"Level {level + 1}: fog {(fog ? "yes" : "no")}, fog end {RenderSettings.fogEndDistance:0.0} m, enemies to spawn {plain.Enemies.totalAmount}";
    if (fog)
    {
        summary += $", lone player moved {Vector3.Distance(loneStart, lone.transform.position):0.0} m, door {(plain.Door.broken ? "broken" : "whole")}, prop value {plain.Prop.impactDetector.value:0}";
    }
    Console.WriteLine(summary);
}
