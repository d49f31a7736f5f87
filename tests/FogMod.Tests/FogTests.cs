/*
 * Drives the fog plug-in through Host on the plain level and checks that settings and sounds load,
 * that each five-level moon cycle fogs exactly one level other than its moon change, that clients
 * take the fog level the master writes into the room's custom properties, that fog and ambient
 * light ease in over FadeInSeconds, that the banner fades in, holds and goes, and that fog levels
 * get no ordinary enemies.
 */
using System.Linq;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FogMod.Tests;

public class FogTests
{
    [Fact]
    public void LoadsSettingsSoundsAndPatches()
    {
        Host.StartLevel(2, fog: false);
        Host.Run(0.02f);

        // The value Host wrote into the settings file must win over the bound default.
        Assert.Equal(Host.FileFogEnd, Plugin.FogEnd.Value);
        Assert.Equal(8f, Plugin.FadeInSeconds.Value);
        Assert.Equal(new[] { "ambient_1", "ambient_2" }, SoundLibrary.Ambient.Select(c => c.name).OrderBy(n => n));
        Assert.Equal(new[] { "drag_1", "drag_2" }, SoundLibrary.Drag.Select(c => c.name).OrderBy(n => n));
        Assert.Empty(SoundLibrary.Hiss);
        // Level 2 is logged counted from one, as 3, with moon level 2 / 5 = 0, as
        // CalculateMoonLevel gives.
        Assert.Contains("Nivå 3, månnivå 0.", Host.Log);
    }

    [Fact]
    public void FogsOneLevelOfEachMoonCycleButNeverTheMoonChange()
    {
        for (int moon = 0; moon < 4; moon++)
        {
            // Moon m covers levels 5m to 5m + 4, e.g. 10 to 14 for moon 2; only moon 0 may fog its
            // first level.
            int[] foggy = Enumerable.Range(moon * 5, 5).Where(level =>
            {
                Host.StartLevel(level, fog: false);
                return FogState.IsFogLevel();
            }).ToArray();

            Assert.Single(foggy);
            Assert.True(moon == 0 || foggy[0] != moon * 5, $"moon {moon} fogged its moon-change level");
        }
    }

    [Fact]
    public void ClientsFogTheLevelTheMasterStoredInTheRoom()
    {
        Room room = new();
        Host.StartLevel(5, fog: false, room, master: true);
        // The master stores "1:level"; from level 5 it must pick 6 to 9, the rest of that cycle
        // after its moon change.
        string[] stored = ((string)room.CustomProperties["obridor.fog"]).Split(':');
        Assert.Equal("1", stored[0]);
        int chosen = int.Parse(stored[1]);
        Assert.InRange(chosen, 6, 9);

        Host.StartLevel(chosen, fog: false, room);
        Host.Run(0.1f);
        Assert.Contains("Dimman rullar in.", Host.Log);
        Host.StartLevel(chosen == 9 ? 8 : 9, fog: false, room);
        Assert.False(FogState.IsFogLevel());

        // Without the room property a client fogs nothing, and a wrong separator, a non-number or
        // an extra field is each rejected.
        room.CustomProperties.Clear();
        Host.StartLevel(chosen, fog: false, room);
        Assert.False(FogState.IsFogLevel());
        foreach (string malformed in new[] { "1;" + chosen, "x:y", "1:" + chosen + ":0" })
        {
            room.CustomProperties["obridor.fog"] = malformed;
            Host.StartLevel(malformed == "x:y" ? 0 : chosen, fog: false, room);
            Assert.False(FogState.IsFogLevel(), malformed);
        }
    }

    [Fact]
    public void FogRollsInEasedOverFadeInSeconds()
    {
        // TestFogEveryLevel fogs level 6, the moon change, which is never chosen.
        Host.StartLevel(5, fog: true);
        Color ambient = LevelGenerator.Instance.Level.AmbientColor;
        Host.Run(2f);
        // A quarter of the way in, eased to 0.156 of the change.
        Assert.Equal(15f + (Plugin.FogEnd.Value - 15f) * 0.156f, RenderSettings.fogEndDistance, 0.1f);
        Host.Run(2f);
        // At 4 of 8 seconds the eased share is one half: fog start 5 goes halfway to 0, giving
        // 2.5.
        Assert.Equal(2.5f, RenderSettings.fogStartDistance, 0.05f);
        Assert.Equal((15f + Plugin.FogEnd.Value) / 2f, RenderSettings.fogEndDistance, 0.05f);
        Assert.InRange(RenderSettings.fogColor.r, Plugin.FogColor.Value.r, 0.5f);
        // 0.625 is halfway from 1 to 0.25, so this assumes AmbientMultiplier is 0.25.
        Assert.Equal(ambient.g * 0.625f, RenderSettings.ambientLight.g, 0.01f);

        // 4.1 more seconds pass the 8-second fade, so the end values hold exactly.
        Host.Run(4.1f);
        Assert.Equal(Plugin.FogEnd.Value, RenderSettings.fogEndDistance);
        Assert.Equal(Plugin.FogColor.Value.b, RenderSettings.fogColor.b, 0.001f);
        Assert.Equal(ambient.r * Plugin.AmbientMultiplier.Value, RenderSettings.ambientLight.r, 0.001f);

        Host.StartLevel(5, fog: true);
        // A zero fade must reach the end values on the next frame.
        Plugin.FadeInSeconds.Value = 0f;
        Host.Run(0.02f);
        Assert.Equal(Plugin.FogEnd.Value, RenderSettings.fogEndDistance);
    }

    [Fact]
    public void BannerFadesInHoldsAndGoes()
    {
        Host.StartLevel(0, fog: true);
        Plugin.TentacleEnabled.Value = false;
        // SingleOrDefault gives null when there is no RawImage and throws if there are two.
        RawImage Banner() => Object.FindObjectsOfType<RawImage>().SingleOrDefault();

        // The banner appears between 1.96 and 2.06 s, is half faded at 7.2 s and gone by 7.86 s.
        Host.Run(1.96f);
        Assert.Null(Banner());
        Host.Run(0.1f);
        Assert.NotNull(Banner());
        Assert.Equal(150f, Banner().rectTransform.sizeDelta.y);
        Host.Run(5.14f);
        Assert.Equal(0.5f, Banner().color.a, 0.03f);
        Host.Run(0.66f);
        Assert.Null(Banner());
    }

    [Fact]
    public void FogLevelsHaveNoOrdinaryEnemies()
    {
        // Only a fog level with DisableEnemies on clears the three listed enemies.
        foreach ((bool fog, bool disable, int expected) in new[] { (true, true, 0), (false, true, 3), (true, false, 3) })
        {
            PlainLevel level = Host.StartLevel(1, fog);
            Plugin.DisableEnemies.Value = disable;
            level.Enemies.enemyList.AddRange(new[] { "Huntsman", "Robe", "Trudge" });
            level.Enemies.AmountSetup();
            Assert.Equal(expected, level.Enemies.totalAmount);
            Assert.Equal(expected, level.Enemies.enemyListCurrent.Count);
        }
    }
}
