// Stand-in for the small namespaces: SceneManagement (loaded scenes by name), Rendering, HDRP's HDMaterial, Input System controls, Unity.Collections.Allocator.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// LoadScene takes effect at once in this stub, so the name is listed as loaded before the call
    /// returns; Unity finishes loading in the next frame.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal string n;
        internal Scene(string name) => n = name;
        public bool isLoaded => n != null && SceneManager.loaded.Contains(n);
    }
    public static class SceneManager
    {
        internal static readonly List<string> loaded = new();
        public static Scene GetSceneByName(string name) => loaded.Contains(name) ? new Scene(name) : default;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// In this stub the name leaves the loaded list at once; Unity unloads in the background
        /// and only later reports the scene as gone.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) loaded.Clear();
            if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { loaded.Remove(sceneName); return new AsyncOperation(); }
        internal static void Reset() { loaded.Clear(); loaded.Add("SampleSceneRelay"); }
        static SceneManager() => Reset();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        /// <summary>
        /// This stub only checks for null; HDRP's version also sets up the material's keywords and
        /// passes.
        /// </summary>
        public static bool ValidateMaterial(Material material) => material != null;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool now, was;
        public bool wasPressedThisFrame => now && !was;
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
