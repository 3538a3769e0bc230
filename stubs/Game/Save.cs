// Stand-in for the game's save library (ES3): a save file of keys and JSON values, kept on disk in Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    static readonly JsonSerializer json = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new V3() } });

    static string PathOf(string file) => Path.Combine(Application.persistentDataPath, file);
    static JObject Read(string file) => File.Exists(PathOf(file)) ? JObject.Parse(File.ReadAllText(PathOf(file))) : new JObject();
    static void Write(string file, JObject o)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(file)));
        File.WriteAllText(PathOf(file), o.ToString());
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var o = Read(filePath);
        // Each value is stored as plain JSON with no type data, unlike ES3, which wraps every
        // value with its "__type", so files from one are not read the same way by the other.
        o[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, json);
        Write(filePath, o);
    }
    public static T Load<T>(string key, string filePath)
        => Read(filePath).TryGetValue(key, out var t) ? t.ToObject<T>(json) : throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\"");
    public static T Load<T>(string key, string filePath, T defaultValue)
        => Read(filePath).TryGetValue(key, out var t) ? t.ToObject<T>(json) : defaultValue;
    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);
    public static void DeleteKey(string key, string filePath) { var o = Read(filePath); if (o.Remove(key)) Write(filePath, o); }

    // Vector3 is written as [x, y, z].
    sealed class V3 : JsonConverter<Vector3>
    {
        public override void WriteJson(JsonWriter w, Vector3 v, JsonSerializer s) => new JArray(v.x, v.y, v.z).WriteTo(w);
        public override Vector3 ReadJson(JsonReader r, Type t, Vector3 e, bool has, JsonSerializer s)
        {
            var a = JArray.Load(r);
            return new Vector3((float)a[0], (float)a[1], (float)a[2]);
        }
    }
}
