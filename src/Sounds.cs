using System;
using System.Collections.Generic;
using UnityEngine;

namespace PegasusMod;

// The pegasus's sounds, made in code the same way every time, and played at the Volume setting.
internal static class Sounds
{
    // The sounds by name; a name's place in this list is how Make tells them apart.
    internal static readonly string[] Names = { "flap", "hoof", "munch", "neigh", "snort" };
    // How many sounds have played, on every speaker together.
    internal static int Played;

    // Samples a second.
    const int Rate = 22050;
    // Each sound is made the first time it plays, and kept.
    static readonly Dictionary<string, AudioClip> clips = new();
    // Its own generator for the pitch, so playing a sound never moves the game's random numbers.
    static readonly System.Random pitch = new(7);

    // The object's audio source (added if it has none), set up as a sound in the world that fades
    // to nothing at 30 m.
    internal static AudioSource Speaker(GameObject on)
    {
        var s = on.GetComponent<AudioSource>();
        if (s == null) s = on.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.maxDistance = 30f;
        return s;
    }

    // Plays a sound at this volume times the Volume setting, at a random pitch within spread of 1.
    internal static void Play(AudioSource s, string name, float volume, float spread)
    {
        float v = Plugin.C.Volume.Value;
        // With no speaker, or the Volume setting at 0, nothing is played, made or counted.
        if (s == null || v <= 0f) return;
        // A sound not played before is made now.
        if (!clips.TryGetValue(name, out var clip))
        {
            var d = Make(name);
            clip = AudioClip.Create("Pegasus_" + name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            clips[name] = clip;
        }
        s.pitch = 1f + (float)(pitch.NextDouble() * 2 - 1) * spread;
        s.PlayOneShot(clip, volume * v);
        Played++;
    }

    /// <summary>The samples of one sound, mono at 22050 Hz, peaking at 0.8 and fading in and out.</summary>
    internal static float[] Make(string name)
    {
        int which = Array.IndexOf(Names, name);
        // Each sound's noise has a seed of its own, so it comes out the same every time.
        var rnd = new System.Random(which * 977 + 13);
        // Its length in seconds, in the order of Names.
        double len = new[] { .3, .14, .42, .95, .34 }[which];
        int n = (int)(len * Rate);
        var d = new float[n];
        // Two smoothed copies of the noise, the phase of the tone, and the loudest sample so far.
        double lp = 0, lp2 = 0, ph = 0, peak = 0;
        for (int i = 0; i < n; i++)
        {
            // t is the time in seconds, k how far through the sound from 0 to 1.
            double t = (double)i / Rate, k = (double)i / n, noise = rnd.NextDouble() * 2 - 1, v;
            switch (which)
            {
                case 0: // a whoosh of air under the wing
                    lp += (noise - lp) * (.08 + .2 * k);
                    v = lp * Math.Pow(Math.Sin(Math.PI * k), 2);
                    break;
                case 1: // a dull thud with a little grit
                    ph += 2 * Math.PI * (140 - 60 * k) / Rate;
                    v = Math.Sin(ph) * Math.Exp(-k * 7) + noise * Math.Exp(-k * 30) * .4;
                    break;
                case 2: // four crunchy bites
                    lp += (noise - lp) * .35;
                    v = lp * Math.Pow(Math.Max(0, Math.Sin(k * Math.PI * 8)), 3);
                    break;
                case 3: // a falling, wavering whinny
                    ph += 2 * Math.PI * (700 - 380 * k + 40 * Math.Sin(2 * Math.PI * 8 * t)) / Rate;
                    v = (Math.Sin(ph) + .5 * Math.Sin(2 * ph) + .25 * Math.Sin(3 * ph)) * Math.Sqrt(Math.Sin(Math.PI * k)) + noise * .06;
                    break;
                default: // a breathy blow through the nose
                    lp += (noise - lp) * .25;
                    lp2 += (lp - lp2) * .3;
                    v = lp2 * Math.Exp(-k * 3.5) * (1 - Math.Exp(-k * 40));
                    break;
            }
            // 4 ms fades keep both ends at zero.
            v *= Math.Min(1, Math.Min(i, n - 1 - i) / 90.0);
            d[i] = (float)v;
            peak = Math.Max(peak, Math.Abs(v));
        }
        // Scaled so the loudest sample is 0.8.
        float gain = (float)(.8 / peak);
        for (int i = 0; i < n; i++) d[i] *= gain;
        return d;
    }
}
