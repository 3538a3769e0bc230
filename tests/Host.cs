using System;
using System.IO;
using Xunit;

// One world at a time: the engine, the game and the mod keep their state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A host session in a folder of its own, with the settings written to its config file first.
public sealed class Host : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "pegasus-test-" + Guid.NewGuid().ToString("N"));
    public readonly Session S;

    public Host(string settings = "", params string[] args)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        if (settings != "") File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "solnebex.pegasusinajar.cfg"), settings);
        S = new Session(args, Dir);
    }

    public string Run(params string[] lines)
    {
        var o = "";
        foreach (var l in lines) o += S.Run(l);
        return o;
    }

    public void Dispose()
    {
        S.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
