using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PegasusMod;

// what you're told : the stamina bar while riding, the hints or tips
// line, food and health of a tame pegasus, short messages in the middle
// of the screen, and after a scan a marker over each tame pegasus.
internal class Hud : MonoBehaviour
{
    /// <summary>
    /// Both are Time.time deadlines; the hint and the markers show while the clock is below them.
    /// </summary>
    internal static float RideHint;
    internal static float ScanUntil;
    private static string say;
    private static float sayUntil;
    private GUIStyle label;
    private GUIStyle marker;

    // a message in the middle of the screen where it can't be walked
    // past, kept up for a couple of seconds
    internal static void Say(string text)
    {
        say = text;
        sayUntil = Time.time + 2.5f;
    }

    private void Update()
    {
        CompanyStay.Tick();
        Cargo.Keys();
    }

    private void OnGUI()
    {
        // OnGUI runs for several events each frame, so drawing only on Repaint puts each label on
        // screen once.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        PlayerControllerB p = Pegasus.Local;
        if (p == null || p.gameplayCamera == null)
        {
            return;
        }

        // GUI.skin can only be read inside OnGUI, so the styles are made here on first use.
        if (label == null)
        {
            label = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            marker = new GUIStyle(label);
        }

        // Sizes follow a 1080-line screen: at 1440 lines the scale is 1.33 and the label font is
        // 29.
        float scale = Screen.height / 1080f;
        label.fontSize = Mathf.RoundToInt(22f * scale);
        marker.fontSize = Mathf.RoundToInt(20f * scale);

        Pegasus ridden = Pegasus.RiddenBy(p);
        if (ridden != null && !p.isPlayerDead)
        {
            Rect bar = new Rect(Screen.width / 2f - 150f * scale, Screen.height - 130f * scale,
                300f * scale, 10f * scale);
            Fill(bar, new Color(0f, 0f, 0f, 0.55f));
            // The fill width assumes Stamina runs 0 to 1. At 0.2 or below it turns orange.
            Fill(new Rect(bar.x, bar.y, bar.width * ridden.Stamina, bar.height), ridden.Stamina > 0.2f
                ? new Color(0.65f, 0.85f, 1f, 0.9f) : new Color(1f, 0.45f, 0.25f, 0.95f));

            // falling off shows first
            if (ridden.Break != Breaking.None)
            {
                Text(new Rect(0f, bar.y - 42f * scale, Screen.width, 34f * scale),
                    "Hold on!    E: jump off while it's still low",
                    label, Color.white);
            }
            else if (Time.time < RideHint)
            {
                Text(new Rect(0f, bar.y - 42f * scale, Screen.width, 34f * scale),
                    "Jump: take off / rise    Crouch: sink / land    E: get off",
                    label, Color.white);
            }
            else
            {
                // The tips may run over several lines; they are flattened onto the single hint
                // line.
                string tips = Cargo.Tips(p, ridden).Trim('\n').Replace("\n", "    ");
                if (tips.Length > 0)
                {
                    Text(new Rect(0f, bar.y - 42f * scale, Screen.width, 34f * scale),
                        tips, label, Color.white);
                }
            }

            if (ridden.Data != null && !ridden.Data.Wild)
            {
                Text(new Rect(0f, bar.yMax + 4f * scale, Screen.width, 30f * scale),
                    State(ridden) + (ridden.Data.Bags > 0
                        ? $"    Bags {ridden.Bagged.Count}/{ridden.Data.Bags}" : ""), marker, Color.white);
            }
        }

        if (Time.time < sayUntil)
        {
            Text(new Rect(0f, Screen.height * 0.62f, Screen.width, 34f * scale),
                say, label, Color.white);
        }

        if (Time.time < ScanUntil && !p.isPlayerDead)
        {
            foreach (Pegasus other in Pegasus.All)
            {
                if (other == null || other == ridden || other.Dead || other.Data == null || other.Data.Wild)
                {
                    continue;
                }

                Vector3 at = other.transform.position + Vector3.up * 2.4f;
                Vector3 point = p.gameplayCamera.WorldToViewportPoint(at);
                string text = $"{other.Data.Name ?? "Pegasus"}\n{Vector3.Distance(p.transform.position, other.transform.position):0} m\n{State(other)}";

                // A negative z means the point is behind the camera, where x comes out mirrored.
                if (point.z < 0f)
                {
                    // behind the camera : pinned to the opposite edge
                    point.x = point.x < 0.5f ? 1f : 0f;
                    point.y = 0.5f;
                }

                // The clamps keep a marker on screen. y is flipped because viewport y grows upward
                // and GUI y grows downward.
                float wx = Mathf.Clamp(point.x, 0.06f, 0.94f) * Screen.width;
                float wy = (1f - Mathf.Clamp(point.y, 0.1f, 0.9f)) * Screen.height;
                Text(new Rect(wx - 120f * scale, wy - 45f * scale, 240f * scale, 90f * scale),
                    text, marker, new Color(0.65f, 0.9f, 1f));
            }
        }
    }

    // how hungry, and how badly hurt
    private static string State(Pegasus p)
    {
        // Rounded up, so any food or health above zero shows at least 1%.
        return $"Food {Mathf.CeilToInt(p.Data.Food * 100f)}%    Health {Mathf.CeilToInt(p.Data.Health * 100f)}%";
    }

    private static void Fill(Rect r, Color c)
    {
        Color was = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = was;
    }

    // black first, then the text over it : any backdrop it's left on
    // won't wash it out, and neither will a pale coat
    private static void Text(Rect r, string s, GUIStyle style, Color c)
    {
        // This changes the shared style's colour and leaves it at c.
        style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), s, style);
        style.normal.textColor = c;
        GUI.Label(r, s, style);
    }

    // a scan that went through shows the tame pegasus markers for a while
    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    internal static class ScanPatch
    {
        /// <summary>
        /// Records the value before the original runs, so the postfix can tell whether the scan
        /// went through.
        /// </summary>
        private static void Prefix(HUDManager __instance, out float __state)
        {
            __state = __instance.playerPingingScan;
        }

        private static void Postfix(HUDManager __instance, float __state)
        {
            // only on a successful scan : a refused or cooling-down one
            // must not bring the markers up
            if (__instance.playerPingingScan > __state && __instance.playerPingingScan > 0f)
            {
                ScanUntil = Time.time + 5f;
            }
        }
    }
}
