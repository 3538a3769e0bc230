using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using LethalConfig;
using PegasusMod;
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
        Fresh();
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        if (settings != "") File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "solnebex.pegasusinajar.cfg"), settings);
        S = new Session(args, Dir);
    }

    // The game loads the mod once a process and its clock never starts again; each session here
    // loads it again with the clock at 0, so what the mod and the optional mods keep is cleared.
    static void Fresh()
    {
        void Set(Type t, string f, object v) => t.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, v);
        Set(typeof(CoronerSupport), "present", null);
        Set(typeof(CoronerSupport), "registered", false);
        Set(typeof(CoronerSupport), "leftAt", -100f);
        Set(typeof(CoronerSupport), "struckAt", -100f);
        Set(typeof(LethalConfigSupport), "described", false);
        ((HashSet<ConfigDefinition>)typeof(LethalConfigSupport).GetField("shown", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        Set(typeof(Hud), "sayUntil", 0f);
        LethalConfigPlugin.Items.Clear();
        LethalConfigPlugin.Skipped.Clear();
        LethalConfigPlugin.ModDescription = null;
        Coroner.API.Registered.Clear();
        Coroner.API.Causes.Clear();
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
