using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PegasusMod
{
    // A haynet on the outside of the ship, filled with hay bought at the
    // terminal, where a hungry pegasus nearby can eat.
    internal static class Haynet
    {
        /// <summary>
        /// In ship coordinates, since the net is parented to the ship's frame; Out faces away from
        /// it.
        /// </summary>
        internal static readonly Vector3 At = new Vector3(-4.1f, 1.35f, -10.1f);
        internal static readonly Vector3 Out = Vector3.back;
        internal const float Tall = 1.15f;
        internal const float Near = 30f;
        internal const float EatSeconds = 1f;
        /// <summary>
        /// The hull's z; with At it sets the bar depth, here 0.5.
        /// </summary>
        internal const float Hull = -9.6f;

        internal static float Hay;
        internal static GameObject Root;
        static Transform hay;
        static TerminalNode node;

        internal static void Make()
        {
            Hay = 0f;
            var frame = StartOfRound.Instance.elevatorTransform;
            Root = new GameObject("PegasusHaynet");
            Root.transform.SetParent(frame, false);
            // Hung Tall below At so the top of the net sits at At.
            Root.transform.localPosition = At - Vector3.up * Tall;
            Root.transform.localRotation = Quaternion.LookRotation(Out);
            Shape.Haynet.Build(Root.transform, Tall, Root.layer);
            Shape.Haynet.Paint(Root.transform);
            hay = Root.transform.Find("Hay");
            float depth = Mathf.Abs(At.z - Hull);
            // The net is turned to face Out, so its negative z runs back to the hull; this bar
            // spans the 0.5 gap plus 0.06.
            Bar(new Vector3(0f, Tall, -depth / 2f), new Vector3(0.05f, 0.05f, depth + 0.06f));
            // A plate where the bar meets the hull.
            Bar(new Vector3(0f, Tall, -depth + 0.02f), new Vector3(0.22f, 0.3f, 0.04f));
            Set(0f);
        }

        // A bar of the frame holding the net to the hull.
        static void Bar(Vector3 at, Vector3 size)
        {
            var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the bars block nothing.
            Object.DestroyImmediate(mesh.GetComponent<Collider>());
            mesh.name = "Hook";
            mesh.transform.SetParent(Root.transform, false);
            mesh.transform.localPosition = at;
            mesh.transform.localScale = size;
            // Painted again so the new cube takes the net's colours.
            Shape.Haynet.Paint(Root.transform);
        }

        // Filling the frame with hay.
        // It has more of a pile the fuller it is, its size tracking its level.
        internal static void Set(float amount)
        {
            Hay = Mathf.Clamp01(amount);
            if (hay == null) return;
            // Below 0.004 it counts as empty, the same mark Wants uses.
            hay.gameObject.SetActive(Hay > 0.004f);
            // Half full, the pile stands 0.675 of Tall, about 0.78.
            hay.localScale = new Vector3(Tall, Tall * Mathf.Lerp(0.35f, 1f, Hay), Tall);
        }

        // The ground in front of the net, for anything standing to eat from
        // it; false when there is no ground there.
        internal static bool Stand(out Vector3 spot)
        {
            spot = Vector3.zero;
            if (Root == null) return false;
            Transform net = Root.transform;
            // Cast down from 1.75 in front of the net and 0.6 above it, reaching 8 units and
            // ignoring triggers.
            if (!Physics.Raycast(net.position + Vector3.up * 0.6f + net.forward
                * 1.75f, Vector3.down, out RaycastHit floor, 8f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
            spot = floor.point;
            return true;
        }

        // Hay in the net, a hungry tamed pegasus near enough, and a safe spot
        // to stand.
        internal static bool Wants(Pegasus p, out Vector3 spot)
        {
            spot = Vector3.zero;
            var round = StartOfRound.Instance;
            // Food below 0.9 so it does not walk over for a near-full meal.
            return Hay > 0.004f && p.Data != null && !p.Data.Wild && !p.Dying
                && p.Data.Food < 0.9f
                && round.shipHasLanded && !round.shipIsLeaving
                && Stand(out spot) && Vector3.Distance(p.transform.position, spot) <= Near
                && !Hazard.Body(spot, 0.3f);
        }

        // A meal when there is room for it; what is left stays in the net.
        internal static void Eat(Pegasus p)
        {
            // With 0.6 hay and food at 0.7 it eats 0.3 and 0.3 stays in the net.
            float got = Mathf.Min(Hay, 1f - p.Data.Food);
            if (got <= 0f) return;
            p.Data.Food += got;
            Set(Hay - got);
            Net.SendHay();
            Net.SendInfo(p);
        }

        // Buying it: filling the net to full, once landed, with the crew's
        // money.
        internal static void Buy()
        {
            Terminal term = Object.FindObjectOfType<Terminal>();
            var round = StartOfRound.Instance;
            int price = Plugin.C.HayPrice.Value;
            // Rechecked here because things may have changed since the terminal answered; above
            // 0.995 counts as full.
            if (term == null || round.shipHasLanded == false
                || round.shipIsLeaving || Hay > 0.995f
                || term.groupCredits < price) return;
            term.groupCredits -= price;
            // Every client is sent the new credit total.
            term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);
            Set(1f);
            Net.SendHay();
        }

        // What the terminal says to a request for hay, asking for the buy when
        // it can go through.
        internal static TerminalNode Answer(Terminal term)
        {
            var round = StartOfRound.Instance;
            int price = Plugin.C.HayPrice.Value;
            string text;
            if (!round.shipHasLanded || round.shipIsLeaving)
            {
                text = "You can only buy hay after landing. Any hay left in the haynet disappears when the ship leaves.";
            }
            else if (Hay > 0.995f)
            {
                text = "The haynet is already full.";
            }
            else if (term.groupCredits < price)
            {
                text = string.Format("You don't have enough credits. Hay costs ${0}, and you have ${1}.", price, term.groupCredits);
            }
            else
            {
                text = string.Format("The haynet on the outside of the ship is now full. It cost ${0}.\n\nAny hay left in it disappears when the ship leaves.", price);
                // This only asks for the buy; the charge and filling happen in Buy.
                Net.Act("hay", 0ul, 0ul);
            }
            if (node == null)
            {
                node = ScriptableObject.CreateInstance<TerminalNode>();
                node.name = "PegasusHay";
                // Made once and reused, kept across scene loads and never saved.
                node.hideFlags = HideFlags.HideAndDontSave;
            }
            node.clearPreviousText = true;
            node.maxCharactersToType = 35;
            node.displayText = "\n\n\n" + text + "\n\n";
            return node;
        }

        // Whether the typed words are "hay" or "buy hay".
        internal static bool IsHay(string typed)
        {
            // Lowercased with all but letters and spaces removed, so "Buy 2 Hay!" reads as "buy
            // hay".
            string[] words = new string((typed ?? "").ToLowerInvariant()
                .Where(ch => char.IsLetter(ch) || ch == ' ').ToArray())
                .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 1 && words[0] == "hay"
                || words.Length == 2 && words[0] == "buy" && words[1] == "hay";
        }

        // The terminal answers hay requests and lists hay in the store.
        [HarmonyPatch(typeof(Terminal))]
        internal static class TerminalPatches
        {
            [HarmonyPrefix]
            [HarmonyPatch("ParsePlayerSentence")]
            [HarmonyPriority(Priority.High)]
            static bool Buy(Terminal __instance, ref TerminalNode __result)
            {
                // Left to the game while the current node has its own options.
                if (__instance.currentNode != null && __instance.currentNode.overrideOptions) return true;
                string screen = __instance.screenText.text;
                // textAdded counts the typed characters at the end of the screen; out of range it
                // is left to the game.
                if (__instance.textAdded <= 0 || __instance.textAdded > screen.Length
                    || !IsHay(screen.Substring(screen.Length - __instance.textAdded))) return true;
                __result = Answer(__instance);
                // Returning false skips the game's own parsing.
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch("TextPostProcess")]
            static void List(ref string modifiedDisplayText)
            {
                if (modifiedDisplayText != null && modifiedDisplayText.Contains("[buyableItemsList]"))
                {
                    // The placeholder is kept so the game still fills in its list, with hay after
                    // it.
                    modifiedDisplayText = modifiedDisplayText.Replace("[buyableItemsList]",
                        "[buyableItemsList]" + string.Format("\n* Hay (fills the haynet)  //  Price: ${0}", Plugin.C.HayPrice.Value));
                }
            }
        }
    }
}
