/*
 * Checks pegasus sounds in two ways. In play, each action must put its named clip on that
 * pegasus's AudioSource at the expected volumes and pitch spread, and Sounds.Played must agree
 * with what the speakers recorded. Offline, every generated clip must be long, finite, loud
 * enough, near zero at both ends and identical on every call. With Volume 0, Play records nothing.
 */
using System;
using System.Linq;
using PegasusMod;
using UnityEngine;
using Xunit;

public class SoundTests
{
    // What a pegasus's speaker has played since the last look, as (clip, volume, pitch).
    static (string Clip, float Volume, float Pitch)[] Since(Pegasus p, ref int from)
    {
        var all = p.GetComponent<AudioSource>().Played;
        var some = all.Skip(from).ToArray();
        // Moving from to the list's end makes the next call return only newer plays.
        from = all.Count;
        return some;
    }

    static void Heard(Pegasus p, ref int from, string name, float spread, params float[] volumes)
    {
        var got = Since(p, ref from).Where(s => s.Clip == "Pegasus_" + name).ToArray();
        Assert.NotEmpty(got);
        // At the code's volume times the Volume setting (0.6), with a small change of pitch.
        Assert.All(got, s => Assert.Contains(volumes, v => Math.Abs(v * 0.6f - s.Volume) < 1e-4f));
        Assert.All(volumes, v => Assert.Contains(got, s => Math.Abs(v * 0.6f - s.Volume) < 1e-4f));
        // Pitch must lie within 1 ± spread, so a spread of 0.08 allows 0.92 to 1.08.
        Assert.All(got, s => Assert.InRange(s.Pitch, 1 - spread - 1e-4f, 1 + spread + 1e-4f));
    }

    [Fact]
    public void RidingWalkingFlyingFeedingAndTamingMakeTheirSounds()
    {
        using var h = new Host("[Jar]\nNewJarsHaveAPegasus = true\n[Wild pegasi]\nMoonChances = Experimentation:100\nTameChance = 100\n");
        h.Run("type buy jar", "type buy carrot", "land", "face jar", "hold w 1", "face jar", "press e", "goto 10 10", "press lmb");
        var tame = Pegasus.All.Single(p => !p.Data.Wild);
        var wild = Pegasus.All.Single(p => p.Data.Wild);
        int Count(Pegasus p) => p.GetComponent<AudioSource>().Played.Count;
        // before is the global count less what both speakers already hold, so the last assertion
        // passes only if every later play went to these two.
        int before = Sounds.Played - Count(tame) - Count(wild), t = 0, w = 0;

        h.Run("face pegasus", "press e", "hold w 2");
        Heard(tame, ref t, "hoof", 0.12f, 0.25f, 0.55f);   // walking, then galloping
        h.Run("hold jump 2");
        Heard(tame, ref t, "flap", 0.08f, 0.7f);
        h.Run("hurt 20", "wait 0.5");
        Heard(tame, ref t, "neigh", 0.08f, 1f);
        h.Run("hold crouch 4", "press e");
        Assert.Null(tame.RiderPlayer);
        Assert.Contains($"sounds {Count(tame)}", h.Run("state"));

        // A carrot from the ship; hungry, so that it takes it and its food rises by more than a nibble.
        tame.Data.Food = 0.5f;
        h.Run("goto ship", "look 77", "hold w 1.2", "face item", "press e");
        var at = tame.transform.position;
        h.Run($"goto {at.x - 1.5f} {at.z}", "face pegasus", "press lmb", "wait 1");
        Heard(tame, ref t, "munch", 0.08f, 0.8f);

        at = wild.transform.position;
        Assert.Contains("It's tame now!", h.Run($"goto {at.x - 1.5f} {at.z}", "face pegasus", "press e"));
        Heard(wild, ref w, "snort", 0.08f, 1f);
        Assert.Equal(Sounds.Played - before, Count(tame) + Count(wild));
    }

    [Fact]
    public void EverySoundKeepsItsRulesAndVolumeZeroTurnsThemOff()
    {
        foreach (var n in Sounds.Names)
        {
            var d = Sounds.Make(n);
            Assert.True(d.Length >= 2000, n);
            Assert.DoesNotContain(d, float.IsNaN);
            Assert.InRange(d.Max(Math.Abs), 0.3f, 0.9f);
            Assert.True(d.Average(Math.Abs) >= 0.004f, n);   // not nearly silent
            // Starting and ending near zero keeps playback from beginning or cutting off with a
            // jump.
            Assert.InRange(d[0], -0.01f, 0.01f);
            Assert.InRange(d[^1], -0.01f, 0.01f);
            // Making the same sound twice must give the same samples.
            Assert.Equal(d, Sounds.Make(n));
        }

        using var h = new Host("[Sounds]\nVolume = 0\n");
        var s = Sounds.Speaker(new GameObject("Speaker"));
        int before = Sounds.Played;
        foreach (var n in Sounds.Names) Sounds.Play(s, n, 1f, 0.08f);
        Assert.Empty(s.Played);
        Assert.Equal(before, Sounds.Played);
    }
}
