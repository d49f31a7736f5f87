/*
 * Plays whole hunts on the plain level through Host and checks the tentacle by its Swedish log
 * lines, its state name and its fields: whom it hunts and where it wakes, the lock, charge, grab
 * and drag, flinching from a flashlight and giving up, rescue by teammates, breaking a door and
 * shoving a prop, clients replaying the master's Photon events, its sounds, and faster, clumsier
 * later spawns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace FogMod.Tests;

public class TentacleTests
{
    [Fact]
    public void HuntsTheLonePlayerStrikesDragsAndWaitsItsCooldown()
    {
        // Cleo stands alone at z 45 and the others at z 20; equal cooldown bounds fix the wait at
        // 40 s.
        PlayerAvatar cleo = Host.Hunt(loneZ: 45f, groupZ: 20f);
        Plugin.CooldownMin.Value = Plugin.CooldownMax.Value = 40f;
        Host.RunUntil(() => Host.Log.Contains("vaknar"));
        float woke = Time.time;
        Assert.Equal("Cleo", Regex.Match(Host.Log, @"jagar (\w+)").Groups[1].Value);
        Vector3 start = Host.Get<List<Vector3>>(Host.Tentacle, "trail")[0];
        // It must wake at least 25 m from every player.
        Assert.All(GameDirector.instance.PlayerList, p => Assert.True(Vector3.Distance(start, p.transform.position) >= 25f));

        // Cleo backs off slowly once it is close, so it creeps after her and strikes.
        Host.RunUntil(() => Host.Log.Contains("Tentakeln tar"), 60f, () =>
        {
            // Runs every frame: once the tip is within 6 m, Cleo backs off at 1.3 m/s, 0.026 m per
            // 0.02 s frame.
            if (Vector3.Distance(Host.Tip, cleo.transform.position) < 6f)
            {
                cleo.transform.position += new Vector3(0f, 0f, -1.3f * 0.02f);
            }
        });
        Assert.Contains("Tentakeln har låst Cleo.", Host.Log);
        // The charge is logged after the lock and before the grab.
        Assert.InRange(Host.Log.IndexOf("laddar ett hugg"), Host.Log.IndexOf("har låst"), Host.Log.IndexOf("Tentakeln tar"));

        List<Vector3> route = new(Host.Get<List<Vector3>>(Host.Tentacle, "path"));
        // RunUntil returns the seconds it ran, so the drag must end before MaxDragSeconds.
        Assert.True(Host.RunUntil(() => Host.State == "Retract") < Plugin.MaxDragSeconds.Value);
        // Her tumble body arrives within 1.5 m of the route's end, and her avatar, which follows
        // it, lies over 10 m from the route's start.
        Assert.True(Vector3.Distance(cleo.tumble.transform.position, route[^1]) < 1.5f);
        Assert.True(Vector3.Distance(cleo.transform.position, route[0]) > 10f);
        // Retracting takes about 1.5 s and empties the line.
        Assert.InRange(Host.RunUntil(() => Host.State == "Idle"), 1.45f, 1.55f);
        Assert.Equal(0, Host.Tentacle.GetComponent<LineRenderer>().positionCount);

        Host.RunUntil(() => Host.Count("vaknar") == 2);
        // The second wake comes 40 s after the first, so the hunt itself counts toward the
        // cooldown.
        Assert.Equal(40f, Time.time - woke, 0.05f);
        Plugin.MaxDragSeconds.Value = 1f;
        // Where no drag route can be built it drags her back along its own trail.
        LevelGenerator.Instance.LevelPathPoints.ForEach(p => p.inStartRoom = true);
        Host.RunUntil(() => Host.Count("Tentakeln tar") == 2);
        // With every waypoint in the start room there is no drag route, so the path ends at the
        // trail's start and the 1 s MaxDragSeconds ends the drag.
        Assert.Equal(Host.Get<List<Vector3>>(Host.Tentacle, "trail")[0], Host.Get<List<Vector3>>(Host.Tentacle, "path")[^1]);
        Assert.InRange(Host.RunUntil(() => Host.State == "Retract"), 1f, 1.05f);
    }

    [Fact]
    public void FlashlightMakesItFlinchAndGiveUpAngrierEachTime()
    {
        PlayerAvatar cleo = Host.Hunt();
        // Zero cooldown brings it back at once, and each give-up adds AggressionStep to its anger.
        Plugin.CooldownMin.Value = Plugin.CooldownMax.Value = 0f;
        Plugin.AggressionStep.Value = 0.75f;
        Vector3 eye = cleo.transform.position + Vector3.up * 1.5f;
        Host.RunUntil(() => Host.Tentacle != null && Host.State == "Stalk" && Vector3.Distance(Host.Tip, eye) < 4f);

        float before = Vector3.Distance(Host.Tip, eye);
        // Lighting it must push the tip back over 0.5 m within a second and start the Lit Hiss
        // voice on the synthesized 1.6 s clip.
        Host.RunUntil(() => Vector3.Distance(Host.Tip, eye) > before + 0.5f, 1f, () => Host.Shine(cleo, eye, Host.Tip));
        AudioSource hiss = Host.Playing("Lit Hiss").Single();
        Assert.Equal("FogMod Hiss", hiss.clip.name);
        Assert.Equal(1.6f, hiss.clip.length, 0.001f);
        Assert.True(hiss.volume > 0f);

        // Cleo follows it with the light, 2 m off.
        void Follow() => Host.Shine(cleo, Host.Tip + (eye - Host.Tip).normalized * 2f, Host.Tip);
        // Kept lit from 2 m, it gives up and logs anger 0.75 after one step.
        Host.RunUntil(() => Host.Log.Contains("gav upp"), 10f, Follow);
        Assert.Contains("Ilska: 0.75.", Host.Log);
        cleo.flashlightController.LightActive = false;
        Host.RunUntil(() => Host.Playing("Lit Hiss").Length == 0, 1f);

        Host.RunUntil(() => Host.Count("vaknar") == 2);
        bool close = false;
        Host.RunUntil(() => Host.Count("gav upp") == 2, 60f, () =>
        {
            close |= Vector3.Distance(Host.Tip, eye) < 4f;
            if (close)
            {
                Follow();
            }
        });
        // A second step would reach 1.5 but is logged as 1.00, so anger stops at 1.
        Assert.Contains("Ilska: 1.00.", Host.Log);
    }

    [Fact]
    public void LightBehindAWallDoesNotCountButTwoSecondsFreeADraggedVictim()
    {
        PlayerAvatar cleo = Host.Hunt();
        PlayerAvatar alva = GameDirector.instance.PlayerList[0];
        Plugin.DragSpeed.Value = 1f;
        // No jolts: the stand-in's bodies pass through walls.
        Plugin.Clumsiness.Value = 0f;
        // Alva shines from behind the corridor's left wall.
        Host.RunUntil(() => Host.Log.Contains("Tentakeln tar"), 60f, () =>
        {
            if (Host.Tentacle != null)
            {
                // x -3.6 lies beyond the left wall, which spans x -3.5 to -3.0, so the wall stands
                // between the light and the tip.
                Host.Shine(alva, new Vector3(-3.6f, Host.Tip.y, Host.Tip.z), Host.Tip);
            }
        });
        Assert.DoesNotContain("ficklampa", Host.Log);
        Assert.Empty(Host.Playing("Lit Hiss"));

        // Shining on her body from 2.5 m behind frees her after 2 to 2.1 s of light.
        float lit = Host.RunUntil(() => Host.Log.Contains("släppte: ficklampa"), 5f, () =>
        {
            Vector3 body = cleo.tumble.transform.position;
            Host.Shine(alva, body + new Vector3(0f, 0f, -2.5f), body);
        });
        Assert.InRange(lit, 2f, 2.1f);
        Assert.Equal("Retract", Host.State);
    }

    [Fact]
    public void EnoughTeammatesHoldingOnRescueTheVictim()
    {
        PlayerAvatar cleo = Host.Hunt();
        Plugin.DragSpeed.Value = 0.2f;
        Host.RunUntil(() => Host.Log.Contains("Tentakeln tar"));
        List<PlayerAvatar> holding = cleo.tumble.physGrabObject.playerGrabbing;

        // One teammate holding her for 3 s does not free her; a second makes it let go about 1.5 s
        // later.
        holding.Add(GameDirector.instance.PlayerList[0]);
        Host.Run(3f);
        Assert.Equal("Grab", Host.State);
        holding.Add(GameDirector.instance.PlayerList[1]);
        Assert.InRange(Host.RunUntil(() => Host.State == "Retract"), 1.48f, 1.54f);
        Assert.Contains("Tentakeln släppte: offret räddades.", Host.Log);
    }

    [Fact]
    public void BreaksTheDoorOnceAndShovesTheProp()
    {
        // The same hunt with and without SmashObjects: only with it on does the door break exactly
        // once and lose its joint, and the prop lose value and move.
        foreach (bool smash in new[] { true, false })
        {
            Host.Hunt();
            Plugin.SmashObjects.Value = smash;
            Vector3 prop = Host.Level.Prop.transform.position;
            Host.RunUntil(() => Host.Log.Contains("Tentakeln tar"));
            Host.Run(3f);

            Assert.Equal(smash ? 1 : 0, Host.Count("Tentakeln slog sönder en dörr."));
            Assert.Equal(smash, Host.Level.Door.broken);
            Assert.Equal(smash, Host.Level.Door.joint == null);
            Assert.Equal(smash, Host.Level.Prop.impactDetector.value < 1000f);
            Assert.Equal(smash, Host.Level.Prop.transform.position != prop);
        }
    }

    [Fact]
    public void ClientsReplayTheMastersEventsAndDropMalformedOnes()
    {
        // Without master: true this instance plays a client, so the tentacle acts only on the
        // events it receives.
        Host.StartLevel(0, fog: true, new Room());
        Plugin.FadeInSeconds.Value = 0f;
        PlayerAvatar cleo = PlainLevel.AddPlayer("Cleo", new Vector3(0f, 0f, 33f));
        int view = cleo.photonView.ViewID;
        Host.Run(0.1f);
        LineRenderer line = Host.Tentacle.GetComponent<LineRenderer>();
        // Feeds a raw event straight to Photon's event handler, as if it came from the network.
        void Receive(byte code, object data) => PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, CustomData = data });

        // Code 153 with too few fields, or with an unknown view ID, is dropped and the tentacle
        // stays idle.
        Receive(153, new object[] { view, new float[0], new float[] { 0f, 0.8f, 60f } });
        Receive(153, new object[] { view + 99, new float[0], new float[] { 0f, 0.8f, 60f }, 0f });
        Host.Run(0.1f);
        Assert.Equal("Idle", Host.State);

        Receive(153, new object[] { view, new float[0], new float[] { 0f, 0.8f, 60f }, 0.5f });
        Receive(156, new[] { 0f, 0.8f, 50f, 0.5f });
        Host.Run(1f);
        Assert.Equal("Stalk", Host.State);
        // After 153 and 156 it stalks, its line of at least 48 points running from about z 50 to
        // about z 60.
        Assert.True(line.positionCount >= 48);
        Assert.Equal(50f, line.GetPosition(0).z, 0.5f);
        Assert.Equal(60f, line.GetPosition(line.positionCount - 1).z, 1f);

        // Code 157 with a position starts the tentacle's hiss; with the single value 1 it starts
        // the lit hiss.
        Receive(157, new[] { 0f, 0.8f, 50f });
        Assert.Single(Host.Playing("FogMod Tentacle Hiss"));
        Receive(157, new[] { 1f });
        Host.Run(0.1f);
        Assert.Single(Host.Playing("Lit Hiss"));

        // Code 154 carrying an object array instead of floats is ignored; the float form grabs,
        // starting the line at Cleo's z 33 without moving her avatar.
        Receive(154, new object[] { view, new object[] { 0f, 0.8f, 25f }, 0.5f });
        Host.Run(0.1f);
        Assert.Equal("Stalk", Host.State);
        Receive(154, new object[] { view, new[] { 0f, 0.8f, 35f, 0f, 0.8f, 25f }, 0.5f });
        Host.Run(0.5f);
        Assert.Equal("Grab", Host.State);
        Assert.True(Vector3.Distance(line.GetPosition(0), new Vector3(0f, 0.8f, 33f)) < 1f);
        Assert.Equal(new Vector3(0f, 0f, 33f), cleo.transform.position);

        // Code 155 with her view retracts it, and the line empties within 1.6 s; the lit hiss
        // stops 0.4 s after that.
        Receive(155, view);
        Host.Run(1.6f);
        Assert.Equal("Idle", Host.State);
        Assert.Equal(0, line.positionCount);
        Host.Run(0.4f);
        Assert.Empty(Host.Playing("Lit Hiss"));
    }

    [Fact]
    public void GrowlsFromTheFarEndWhileOutAndDragsAudibly()
    {
        Host.Hunt();
        // The ambient growl plays at the trail's first point, its far end.
        Host.RunUntil(() => Host.Playing("Ambient").Length > 0, 5f);
        Host.Run(0.5f);
        AudioSource growl = Host.Playing("Ambient").Last();
        Assert.StartsWith("ambient_", growl.clip.name);
        Assert.True(growl.volume > 0f);
        Assert.Equal(Host.Get<List<Vector3>>(Host.Tentacle, "trail")[0], growl.transform.position);

        Host.RunUntil(() => Host.Log.Contains("Tentakeln tar"));
        Host.Run(0.3f);
        // A drag clip plays during the grab and stops by Idle, and the growl ends within 0.9 s
        // after that.
        Assert.StartsWith("drag_", Host.Playing("Drag").Single().clip.name);

        Host.RunUntil(() => Host.State == "Idle");
        Assert.Empty(Host.Playing("Drag"));
        Host.Run(0.9f);
        Assert.Empty(Host.Playing("Ambient"));
    }

    [Fact]
    public void EachLaterSpawnIsFasterAndClumsier()
    {
        PlayerAvatar cleo = Host.Hunt();
        Plugin.CooldownMin.Value = Plugin.CooldownMax.Value = 0f;
        // Spawn n gets speed 1 + 0.6 (n - 1), capped at 2, and clumsiness 1 + 0.9 (n - 1), capped
        // at 3: spawn 3 gives 2.2 and 2.8, logged as 2.00 and 2.80.
        Plugin.SpeedPerSpawn.Value = 0.6f;
        Plugin.ClumsinessPerSpawn.Value = 0.9f;
        float[] speeds = new float[4];
        for (int spawn = 1; spawn <= 4; spawn++)
        {
            // Cleo is enabled for each spawn and disabled after 0.2 s of measured travel, which
            // ends the hunt and brings it back to Idle.
            cleo.isDisabled = false;
            Host.RunUntil(() => Host.Log.Contains($"gång {spawn}:"));
            Vector3 start = Host.Tip;
            Host.Run(0.2f);
            speeds[spawn - 1] = Vector3.Distance(start, Host.Tip) / 0.2f;
            cleo.isDisabled = true;
            Host.RunUntil(() => Host.State == "Idle");
        }

        Assert.Contains("gång 2: fart x1.60, klumpighet x1.90", Host.Log);
        Assert.Contains("gång 3: fart x2.00, klumpighet x2.80", Host.Log);
        Assert.Contains("gång 4: fart x2.00, klumpighet x3.00", Host.Log);
        // The first spawn moves at 6 m/s, so the multipliers give 9.6 and then 12 twice.
        Assert.Equal(new[] { 6f, 9.6f, 12f, 12f }, speeds.Select(s => (float)System.Math.Round(s, 1)));
    }
}
