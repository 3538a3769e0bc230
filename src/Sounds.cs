using System;
using System.Collections.Generic;
using UnityEngine;

namespace PegasusMod;

// The pegasus's sounds, made in code the same way every time, and played at the Volume setting.
internal static class Sounds
{
    internal static readonly string[] Names = { "flap", "hoof", "munch", "neigh", "snort" };
    internal static int Played;

    const int Rate = 22050;
    static readonly Dictionary<string, AudioClip> clips = new();
    // Its own generator for the pitch, so playing a sound never moves the game's random numbers.
    static readonly System.Random pitch = new(7);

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

    internal static void Play(AudioSource s, string name, float volume, float spread)
    {
        float v = Plugin.C.Volume.Value;
        if (s == null || v <= 0f) return;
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
        var rnd = new System.Random(which * 977 + 13);
        double len = new[] { .3, .14, .42, .95, .34 }[which];
        int n = (int)(len * Rate);
        var d = new float[n];
        double lp = 0, lp2 = 0, ph = 0, peak = 0;
        for (int i = 0; i < n; i++)
        {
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
        float gain = (float)(.8 / peak);
        for (int i = 0; i < n; i++) d[i] *= gain;
        return d;
    }
}
