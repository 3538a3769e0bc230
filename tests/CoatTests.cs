using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PegasusMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class CoatTests
{
    // The map Model built from the body of the model file (the placeholder pegasus.bytes).
    static CoatMap Map => ((Lazy<CoatMap>)typeof(Model).GetField("map", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value;

    static void Wears(PegAnim a, byte[] painted, int coat)
    {
        var body = a.Skin.sharedMaterials[0];
        var tex = Assert.IsType<Texture2D>(body.GetTexture("_BaseColorMap"));
        Assert.Equal(("PegasusCoat" + coat, 512, 512, TextureFormat.RGB24), (tex.name, tex.width, tex.height, tex.format));
        Assert.Equal(painted, tex.GetRawTextureData());
        Assert.Equal(Color.white, body.GetColor("_BaseColor"));
        Assert.False(a.Skin.forceRenderingOff);
    }

    [Fact]
    public void APegasusInItsJarAndLetOutWearsItsOwnPaintedCoat()
    {
        using var h = new Host("[Jar]\nNewJarsHaveAPegasus = true\n");
        h.Run("type buy jar", "land", "face jar", "hold w 1", "face jar", "press e");
        var jar = Object.FindObjectsOfType<Jar>().Single();
        var tiny = jar.GetComponentInChildren<PegAnim>();
        int coat = Store.Get(jar.Peg).Coat;
        Assert.Equal(coat, tiny.Look.Number);
        // Every part of the body is somewhere on the map the coat is painted from.
        foreach (Region r in Enum.GetValues(typeof(Region))) Assert.Contains(r, Map.Part);

        // It is painted on another thread; the frames put it on within a few of them once it's done.
        var clock = Stopwatch.StartNew();
        while (tiny.Look.Texture == null && clock.Elapsed.TotalSeconds < 60) Frames.Step();
        var painted = new Coat(coat).Paint(Map);
        Wears(tiny, painted, coat);
        var named = $"({new Coat(coat).Describe()}, painted)";
        Assert.Contains("holds " + Store.Get(jar.Peg).Name + " (coat " + named[1..], h.Run("state"));

        h.Run("goto 10 10", "press lmb");
        var p = Pegasus.All.Single();
        Assert.Equal(coat, p.Data.Coat);
        Wears(p.Anim, painted, coat);
        Assert.Contains($"coat {coat} {named}", h.Run("state"));
    }

    [Fact]
    public void TheSameNumberAlwaysPaintsTheSameCoat()
    {
        using var h = new Host();
        // At once on two threads, as Look paints them.
        var twice = Task.WhenAll(Task.Run(() => new Coat(53).Paint(Map)), Task.Run(() => new Coat(53).Paint(Map))).Result;
        Assert.Equal(twice[0], twice[1]);
        var other = new Coat(987).Paint(Map);
        Assert.NotEqual(twice[0], other);
        // Pinned, so that a roll moved or a hash that differs from one run (or machine) to the next,
        // as .NET's string hashes do, shows here: every player must see the same coat.
        Assert.Equal("030cd36abac40463", Convert.ToHexString(SHA256.HashData(twice[0]))[..16].ToLowerInvariant());
        Assert.Equal("02fae34b461b5fc9", Convert.ToHexString(SHA256.HashData(other))[..16].ToLowerInvariant());
        Assert.Equal(new[] { "black champagne", "grey bay", "magical: rose", "bay dun tobiano" },
            new[] { 1, 2, 53, 987 }.Select(n => new Coat(n).Describe()));

        // The noise is from 0 to 1, and depends on the seed and the point alone.
        var rnd = new System.Random(1);
        for (int i = 0; i < 2000; i++)
        {
            double x = rnd.NextDouble() * 40 - 20, y = rnd.NextDouble() * 40 - 20, z = rnd.NextDouble() * 40 - 20;
            double v = BodyNoise.Value(i, x, y, z), d = BodyNoise.Cell(i, x, y, z, out double cell);
            Assert.InRange(v, 0, 1);
            Assert.InRange(cell, 0, 1);
            Assert.InRange(d, 0, Math.Sqrt(3));
            Assert.Equal(v, BodyNoise.Value(i, x, y, z));
            Assert.Equal((d, cell), (BodyNoise.Cell(i, x, y, z, out double again), again));
        }
    }
}
