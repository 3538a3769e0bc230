// Stand-in for the small namespaces: SceneManagement (loaded scenes by name), Rendering, HDRP's HDMaterial, Input System controls, Unity.Collections.Allocator.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal string n;
        internal Scene(string name) => n = name;
        public string name => n;
        public bool isLoaded => n != null && SceneManager.loaded.Contains(n);
        public bool IsValid() => n != null;
    }
    public static class SceneManager
    {
        internal static readonly List<string> loaded = new();
        public static int sceneCount => loaded.Count;
        public static Scene GetSceneByName(string name) => loaded.Contains(name) ? new Scene(name) : default;
        public static Scene GetActiveScene() => loaded.Count > 0 ? new Scene(loaded[0]) : default;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) loaded.Clear();
            if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { loaded.Remove(sceneName); return new AsyncOperation(); }
        internal static void Reset() { loaded.Clear(); loaded.Add("SampleSceneRelay"); }
        static SceneManager() => Reset();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 0, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material != null;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool now, was;
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !was;
        public bool wasReleasedThisFrame => !now && was;
        public float ReadValue() => now ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key)
        {
            keyCode = key; name = key.ToString().ToLowerInvariant();
            string s = key.ToString();
            displayName = s.StartsWith("Digit") ? s.Substring(5) : s.StartsWith("Numpad") && s.Length == 7 ? "Num " + s[6]
                : string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) ? " " + c : c.ToString()));
        }
    }
}
