// Stand-in for UnityEngine's audio: clips hold their samples, sources keep their settings and record what played (stand-in AudioSource.Played).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum AudioRolloffMode { Linear = 1 }

public sealed class AudioClip : Object
{
    float[] data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        return new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    }
    public bool SetData(float[] data, int offsetSamples)
    {
        int o = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - o);
        if (n <= 0) return false;
        Array.Copy(data, 0, this.data, o, n); return true;
    }
}

public class AudioSource : Behaviour
{
    public float volume = 1f, pitch = 1f, spatialBlend, maxDistance = 500f;
    public bool playOnAwake = true;
    public AudioRolloffMode rolloffMode;
    public readonly List<(string Clip, float Volume, float Pitch)> Played = new();
    /// <summary>
    /// No sound plays in this stub: it only records in Played the clip's name, the source's volume
    /// times volumeScale, and the source's pitch.
    /// </summary>
    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        if (clip == null || !isActiveAndEnabled) return;
        Played.Add((clip.name, volume * volumeScale, pitch));
    }
}
