/*
 * Checks TentaclePath's geometry on the plain level and on hand-made polylines: a three-hop path
 * from the waypoint nearest a position, the point farthest from the players, routes around walls,
 * walking and sampling a polyline, and a tip sliding along a wall; then the synthesized hiss and
 * how SoundVoice overlaps or spaces its clips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FogMod.Tests;

public class RuleTests
{
    [Fact]
    public void PathBuildAndFarPointOnThePlainLevel()
    {
        Host.StartLevel(1, fog: false);
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        // From z 33 the nearest waypoint is z 35; three hops along the corridor end at z 20 or z
        // 50, while the side branch ends after two hops.
        List<Vector3> path = TentaclePath.Build(new Vector3(0f, 0f, 33f));
        Assert.Equal(4, path.Count);
        Assert.Equal(new Vector3(0f, 0.8f, 35f), path[0]);
        Assert.Contains(path[3].z, new[] { 20f, 50f });
        // Starting nearest a start-room point (z 10) or the truck (z 0) gives no path.
        Assert.Null(TentaclePath.Build(new Vector3(0f, 0f, 9f)));
        Assert.Null(TentaclePath.Build(new Vector3(0f, 0f, -2f)));

        // Nobody is 100 m away: the point farthest from its nearest player, outside the start room.
        Assert.Equal(new Vector3(0f, 0.8f, 15f), TentaclePath.FarPoint(new List<Vector3> { new(0f, 0f, 45f) }, 100f));
        // From the player at z 45 above, z 15 is 30 m off against 25 m for z 70 and about 14 m for
        // the branch end, and the truck, 45 m off, is not picked; with no players there is no
        // point.
        Assert.Null(TentaclePath.FarPoint(new List<Vector3>(), 25f));

        // A chain only one hop deep around the start has nothing at depth 3.
        points[3].ConnectedPoints.Remove(points[2]);
        // Cutting the links 2 to 3 and 5 to 6 leaves points 3, 4 and 5 as an isolated chain.
        points[5].ConnectedPoints.Remove(points[6]);
        Assert.Null(TentaclePath.Build(new Vector3(0f, 0f, 20f)));
        LevelGenerator.Instance.LevelPathPoints = new List<LevelPoint>();
        Assert.Null(TentaclePath.Build(new Vector3(0f, 0f, 20f)));
    }

    [Fact]
    public void RouteGoesAroundWallsAndEndsAtTheDestination()
    {
        Host.StartLevel(1, fog: false);
        Vector3 from = new(10f, 0.8f, 35f), to = new(0f, 0.8f, 60f);
        // The branch walls block the straight line from the branch end at x 10 to the corridor at
        // z 60.
        Assert.False(TentaclePath.Passable(from, to, 0.15f));
        List<Vector3> route = TentaclePath.Route(from, to);
        Assert.Equal(from, route[0]);
        Assert.Equal(to, route[^1]);
        // Every leg of the route must clear the walls with a 0.15 m radius.
        for (int i = 1; i < route.Count; i++)
        {
            Assert.True(TentaclePath.Passable(route[i - 1], route[i], 0.15f), $"{route[i - 1]} to {route[i]}");
        }

        LevelGenerator.Instance.LevelPathPoints = new List<LevelPoint>();
        // With no waypoints the route is only the destination.
        Assert.Equal(new[] { to }, TentaclePath.Route(from, to));
    }

    [Fact]
    public void AheadAndSampleWalkThePolyline()
    {
        List<Vector3> path = new() { new(0f, 0f, 0f), new(0f, 0f, 10f), new(10f, 0f, 10f) };
        List<Vector3> ahead = TentaclePath.Ahead(path, new Vector3(1f, 0f, 2f), 12f);
        // The 12 m run ahead turns at the corner (0, 0, 10) and keeps its full length.
        Assert.Equal(new Vector3(0f, 0f, 10f), ahead[1]);
        Assert.Equal(12f, TentaclePath.Length(ahead), 0.001f);
        // From (9, 0, 10) the path ends 1 m on, so the other 4 m carry straight on past its end to
        // x 14.
        Assert.Equal(new Vector3(14f, 0f, 10f), TentaclePath.Ahead(path, new Vector3(9f, 0f, 10f), 5f)[^1]);
        // An empty route (a grab whose drag route could not be built) runs straight along world forward.
        Assert.Equal(new List<Vector3> { new(1f, 0f, 2f), new(1f, 0f, 5f) }, TentaclePath.Ahead(new List<Vector3>(), new Vector3(1f, 0f, 2f), 3f));

        Assert.Equal(path[0], TentaclePath.Sample(path, -1f));
        // Distance is clamped: -1 gives the start and 100 the end of this 20 m line, while 15 is
        // 10 along the first leg plus 5 along the second.
        Assert.Equal(new Vector3(5f, 0f, 10f), TentaclePath.Sample(path, 15f));
        Assert.Equal(path[2], TentaclePath.Sample(path, 100f));
    }

    [Fact]
    public void TipSlidesAlongAWallRatherThanThroughIt()
    {
        Host.Hunt();
        Host.Run(0.02f);
        Tentacle tentacle = Host.Tentacle;
        // The tip is put at (2, 0.8, 45) by reflection; a straight 2 m step toward (6, 0.8, 50)
        // would reach x 3.25, past the wall face.
        typeof(Tentacle).GetField("tip", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tentacle, new Vector3(2f, 0.8f, 45f));
        typeof(Tentacle).GetMethod("MoveTip", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(tentacle, new object[] { new Vector3(6f, 0.8f, 50f), 2f });
        // The corridor's right wall starts at x 3; the tip keeps its radius and a gap from it.
        Assert.InRange(Host.Tip.x, 2.75f, 2.85f);
        Assert.Equal(46.71f, Host.Tip.z, 0.05f);
    }

    [Fact]
    public void SynthesizedHissIsFixedAndBounded()
    {
        float[] hiss = SoundSynth.Hiss();
        // 1.6 seconds of samples, the same on every call, peaking between 0.1 and 0.9 either way.
        Assert.Equal(SoundSynth.Rate * 1.6f, hiss.Length, 0.5f);
        Assert.Equal(hiss, SoundSynth.Hiss());
        Assert.InRange(hiss.Max(), 0.1f, 0.9f);
        Assert.InRange(hiss.Min(), -0.9f, -0.1f);
    }

    [Fact]
    public void VoiceCrossfadesWithoutAGapAndWaitsWithOne()
    {
        Host.StartLevel(1, fog: false);
        Host.Run(0.02f);
        Transform parent = new GameObject("Voices").transform;
        AudioClip clip = AudioClip.Create("second", 44100, 1, 44100, false);
        List<AudioClip> clips = new() { clip };
        SoundVoice cross = new(parent, "Cross", clips, 1f, 10f, 0.25f, 0f, 0f) { Active = true };
        // The two voices differ only in their last two arguments, 0 for Cross and 0.5 for Gapped,
        // and play the same one-second clip.
        SoundVoice gapped = new(parent, "Gapped", clips, 1f, 10f, 0.25f, 0.5f, 0.5f) { Active = true };
        void Play(float seconds)
        {
            // Each 0.02 s frame updates both voices and then advances the engine loop; 0.9 s is 45
            // frames.
            for (int frame = Mathf.RoundToInt(seconds / 0.02f); frame > 0; frame--)
            {
                cross.Update();
                gapped.Update();
                EngineLoop.Frame(0.02f);
            }
        }

        // At 0.9 s Cross is already playing its next clip over the first while Gapped plays one;
        // by 1.2 s Cross is back to one and Gapped is silent, and by 1.6 s Gapped has started
        // again.
        Play(0.9f);
        AudioSource[] both = Host.Playing("Cross").OrderBy(s => s.time).ToArray();
        Assert.Equal(2, both.Length);
        Assert.True(both[0].volume > 0f && both[1].volume < 0.8f);
        Assert.Single(Host.Playing("Gapped"));
        Play(0.3f);
        Assert.Single(Host.Playing("Cross"));
        Assert.Empty(Host.Playing("Gapped"));
        Play(0.4f);
        Assert.Single(Host.Playing("Gapped"));

        cross.Active = false;
        // Once inactive, Cross falls silent within 0.3 s.
        Play(0.3f);
        Assert.Empty(Host.Playing("Cross"));
    }
}
