using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace FogMod
{
    /// <summary>
    /// Which level has fog, chosen once per moon cycle: a uniformly random level of
    /// the cycle, never the moon-change level itself.
    /// The host picks and syncs the choice to the room, so clients see the same level.
    /// </summary>
    internal static class FogState
    {
        private static int chosenMoon = -1;
        private static int chosenLevel = -1;     // levelsCompleted value
        private const string RoomKey = "obridor.fog";

        private static bool foggy;
        private static bool active;              // this is a playable level
        private static float levelTimer;
        private static float levelStart;
        private static float levelEnd;

        internal static void OnLevelSetup()
        {
            levelTimer = 0f;
            foggy = false;
            active = SemiFunc.RunIsLevel();
            FogBanner.Hide();
            if (!active)
            {
                return;
            }

            Level level = LevelGenerator.Instance.Level;
            levelStart = level.FogStartDistance;
            levelEnd = level.FogEndDistance;

            int levelsCompleted = RunManager.instance.levelsCompleted;
            // Must be decided before enemies spawn, so this is on the master/host.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                ChooseIfNeeded(levelsCompleted);
            }
            Plugin.Log.LogInfo(string.Format("Nivå {0}, månnivå {1}.", levelsCompleted + 1, Moon(levelsCompleted)));
        }

        private static int Moon(int levelsCompleted)
        {
            return RunManager.instance.CalculateMoonLevel(levelsCompleted);
        }

        private static void ChooseIfNeeded(int levelsCompleted)
        {
            int moon = Moon(levelsCompleted);

            // The first and last level that share this moon level.
            int firstLevel = levelsCompleted;
            while (firstLevel > 0 && Moon(firstLevel - 1) == moon)
            {
                firstLevel--;
            }
            int lastLevel = levelsCompleted;
            // Scans forward until the moon level changes; this relies on CalculateMoonLevel
            // eventually returning a different value.
            while (Moon(lastLevel + 1) == moon)
            {
                lastLevel++;
            }

            // Never on the month-change level itself: for moons 1+ that is the first
            // level of the month; moon 0 has no moon-change level in its month.
            int earliest = moon > 0 ? firstLevel + 1 : firstLevel;

            ReadChoice(out int syncedMoon, out int syncedLevel);

            // If we are still in a month we already chose for, keep the choice.
            if (levelsCompleted != firstLevel && syncedMoon == moon)
            {
                return;
            }

            // Picking from no earlier than the current level keeps a late pick from landing on a
            // level already played. The upper bound of Range is exclusive, hence lastLevel + 1.
            int level = UnityEngine.Random.Range(Mathf.Max(earliest, levelsCompleted), lastLevel + 1);
            chosenMoon = moon;
            chosenLevel = level;
            Plugin.Log.LogInfo(string.Format("Måncykel {0}: dimma på nivå {1} (av {2}-{3}).",
                moon, level + 1, earliest + 1, lastLevel + 1));

            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable props = new Hashtable();
                // Stored as "moon:level" in a room property so clients that read it later still
                // get the choice.
                props.Add(RoomKey, string.Format("{0}:{1}", moon, level));
                room.SetCustomProperties(props);
            }
        }

        private static void ReadChoice(out int moon, out int level)
        {
            moon = chosenMoon;
            level = chosenLevel;
            if (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient())
            {
                return;
            }
            // Clients discard their local values and use only the room property; a missing or
            // malformed value leaves -1, which never matches a moon, so there is no fog.
            moon = level = -1;
            if (PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value)
                && value is string s)
            {
                string[] parts = s.Split(':');
                // A failed parse writes 0, so either half failing drops both.
                if (parts.Length == 2 && !(int.TryParse(parts[0], out moon) & int.TryParse(parts[1], out level)))
                {
                    moon = level = -1;
                }
            }
        }

        internal static bool IsFogLevel()
        {
            if (Plugin.TestFogEveryLevel.Value)
            {
                return true;
            }
            int levelsCompleted = RunManager.instance.levelsCompleted;
            ReadChoice(out int moon, out int level);
            return moon == Moon(levelsCompleted) && level == levelsCompleted;
        }

        internal static void Update(EnvironmentDirector director)
        {
            if (!active || !director.SetupDone || GameDirector.instance.currentState < GameDirector.gameState.Main)
            {
                return;
            }
            // Fog can only switch on during the first 5 s, so a choice synced late never fogs a
            // level partway through.
            if (!foggy && levelTimer < 5f && IsFogLevel())
            {
                foggy = true;
                Plugin.Log.LogInfo("Dimman rullar in.");
            }
            levelTimer += Time.deltaTime;
            if (!foggy)
            {
                return;
            }

            ApplyFog(director);
            FogBanner.Tick(levelTimer);
            if (Plugin.TentacleEnabled.Value && levelTimer >= Plugin.FadeInSeconds.Value)
            {
                Tentacle.Create();
            }
        }

        private static void ApplyFog(EnvironmentDirector director)
        {
            // 0 at level start, 1 once fully foggy; smoothstep so it eases in and out.
            float fade = Plugin.FadeInSeconds.Value;
            float t = fade > 0f ? Mathf.Clamp01(levelTimer / fade) : 1f;
            // Smoothstep: t = 0.5 stays 0.5, t = 0.25 becomes 0.156.
            t = t * t * (3f - 2f * t);

            float start = Mathf.Lerp(levelStart, Plugin.FogStart.Value, t);
            float end = Mathf.Lerp(levelEnd, Plugin.FogEnd.Value, t);
            director.OverrideFogDistance(new Vector2(start, end), 0.2f);
            // Lerps from the current fog colour each frame, so the colour keeps creeping toward
            // the target, not from a fixed start.
            director.OverrideFogColor(Color.Lerp(RenderSettings.fogColor, Plugin.FogColor.Value, t), 0.2f);

            // Turn the ambient light down as the fog rolls in.
            float ambient = Mathf.Lerp(1f, Plugin.AmbientMultiplier.Value, t);
            // Multiplies the live ambient light every frame rather than setting it, so the result
            // compounds with whatever the scene writes each frame.
            RenderSettings.ambientLight *= ambient;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EnvironmentDirector), nameof(EnvironmentDirector.Setup))]
    internal static class EnvironmentSetupPatch
    {
        private static void Postfix()
        {
            FogState.OnLevelSetup();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EnvironmentDirector), nameof(EnvironmentDirector.Update))]
    internal static class EnvironmentUpdatePatch
    {
        private static void Postfix(EnvironmentDirector __instance)
        {
            FogState.Update(__instance);
        }
    }

    /// <summary>Fog levels have no ordinary enemies.</summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
    internal static class EnemyAmountPatch
    {
        private static void Postfix(EnemyDirector __instance)
        {
            // Runs on every peer, but on clients IsFogLevel depends on the room property having
            // arrived.
            if (Plugin.DisableEnemies.Value && SemiFunc.RunIsLevel() && FogState.IsFogLevel())
            {
                // Clearing the list and zeroing the total together leaves the director with
                // nothing to spawn.
                __instance.enemyListCurrent.Clear();
                __instance.totalAmount = 0;
                Plugin.Log.LogInfo("Dimnivå: inga vanliga fiender.");
            }
        }
    }
}
