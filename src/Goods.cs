using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PegasusMod;

// Things bought at the terminal that you hand to a pegasus:
// a saddlebag to put on its back, a carrot to feed it.
internal abstract class Goods : GrabbableObject
{
    // how close a pegasus has to be for goods to be used on it
    internal const float Reach = 5f;

    // the shape built for this kind, painted on when it starts
    protected abstract Shape Looks { get; }

    /// <summary>
    /// Builds the prefab, item, icon and scan node for one kind of goods, and registers the prefab
    /// last. The id names everything: "Carrot" gives "Pegasus_Carrot", "Pegasus_CarrotItem" and the
    /// icon file "carrot_icon.png".
    /// </summary>
    protected static Item Make<T>(string id, Shape looks, float tall,
        Vector3 box, System.Action<Item> set) where T : Goods
    {
        GameObject obj = NetworkPrefabs.CreateNetworkPrefab("Pegasus_" + id);
        int layer = LayerMask.NameToLayer("Props");
        // NameToLayer gives -1 for a missing layer, so the object then keeps its default layer,
        // and that layer is what Build receives.
        if (layer >= 0)
        {
            obj.layer = layer;
        }

        obj.tag = "PhysicsProp";

        BoxCollider collider = obj.AddComponent<BoxCollider>();
        // Centred at half the height so the box rises from the pivot: a box 0.3 tall is centred at
        // 0.15 and spans 0 to 0.3.
        collider.center = new Vector3(0f, box.y / 2f, 0f);
        collider.size = box;

        MeshRenderer body = looks.Build(obj.transform, tall, obj.layer);

        AudioSource voice = obj.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.maxDistance = 20f;

        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Pegasus_" + id + "Item";
        item.spawnPrefab = obj;
        item.isScrap = false;
        item.canBeGrabbedBeforeGameStart = true;

        item.itemSpawnsOnGround = true;

        item.requiresBattery = false;
        item.syncUseFunction = false;
        item.saveItemVariable = false;
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];

        // without these arrays the game reads clinkAudios[...] on the first
        // sound it makes and bails
        item.clinkAudios = new AudioClip[0];
        item.spawnPositionTypes = new List<ItemGroup>();

        item.positionOffset = new Vector3(0.02f, 0.08f, -0.1f);
        item.rotationOffset = new Vector3(0f, 90f, -90f);
        item.restingRotation = Vector3.zero;
        item.verticalOffset = 0f;

        set(item);

        // the hotbar icon, loaded from the mod's own resources
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.name = "Pegasus_" + id + "Icon";
        tex.hideFlags = HideFlags.HideAndDontSave;
        // LoadImage resizes the 2x2 texture to the image it loads, so the sprite rect below takes
        // its size from the loaded file.
        ImageConversion.LoadImage(tex, Model.Resource(id.ToLowerInvariant() + "_icon.png"));
        item.itemIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        item.itemIcon.hideFlags = HideFlags.HideAndDontSave;

        // a scan node, parented so it moves with the object
        GameObject node = new GameObject("ScanNode");
        node.transform.SetParent(obj.transform, false);
        node.transform.localPosition = new Vector3(0f, box.y / 2f, 0f);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0)
        {
            node.layer = scanLayer;
        }

        BoxCollider trigger = node.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = Vector3.one * 0.5f;

        ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
        // Reads the name that set() filled in above, so set has to run before the scan node is
        // built.
        scan.headerText = item.itemName;
        scan.subText = "";
        scan.nodeType = 0;
        scan.minRange = 1;
        scan.maxRange = 20;
        scan.requiresLineOfSight = true;

        T good = obj.AddComponent<T>();
        good.grabbable = true;
        good.grabbableToEnemies = false;
        good.itemProperties = item;
        good.mainObjectRenderer = body;

        obj.AddComponent<Findable>();
        NetworkPrefabs.RegisterNetworkPrefab(obj);
        return item;
    }

    public override void Start()
    {
        base.Start();
        Looks.Paint(transform);
    }

    // the pegasus this is for : the one you're riding, or else the one
    // that's here. only called where a use of the thing would land on one
    internal static Pegasus Nearest(PlayerControllerB p)
    {
        // The ridden pegasus wins at any distance. Otherwise this picks the closest known, living
        // one with data within Reach, or null if there is none.
        return Pegasus.RiddenBy(p)
            ?? Pegasus.All
                .Where(x => x != null && x.Known && !x.Dead && x.Data != null
                    && Vector3.Distance(x.transform.position, p.transform.position) < Reach)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
                .FirstOrDefault();
    }

    // drops what you're holding and asks the host to use it on the pegasus
    protected void Use(string what, Pegasus on)
    {
        // The id is taken before the drop so the host is told which object to spend.
        ulong item = NetworkObjectId;
        playerHeldBy.DiscardHeldObject(false, null, default(Vector3), true);
        Net.Act(what, on.Id, item);
    }

    // once the dropped thing has come to rest, and is still near the
    // pegasus, it is used up and the pegasus's state is sent out
    internal static void Spend(Goods item, Pegasus p, PlayerControllerB who, System.Func<bool> use)
    {
        // The user may be up to 8 m away, wider than Reach, so a pegasus that moved a little by
        // the time the host acts still counts.
        if (item == null || p == null || p.Data == null || p.Dead || who == null
            || Vector3.Distance(who.transform.position, p.transform.position) > 8f)
        {
            return;
        }

        p.StartCoroutine(Cargo.OnceLetGo(item, () =>
        {
            // The item must come to rest within 15 m. If use() refuses, the item stays in the
            // world and is not despawned.
            if (p.Dead || Vector3.Distance(item.transform.position, p.transform.position) > 15f || !use())
            {
                return;
            }

            item.NetworkObject.Despawn(true);
            Net.SendInfo(p, null, null);
        }));
    }
}

internal class Saddlebag : Goods
{
    internal static Item Item;

    internal const float Tall = 0.3f;

    protected override Shape Looks => Shape.Bag;

    internal static void Register()
    {
        Item = Make<Saddlebag>("Saddlebag", Shape.Bag, Tall, new Vector3(0.38f, Tall, 0.24f), i =>
        {
            i.itemName = "Saddlebag";
            i.weight = 1.03f;
            i.toolTips = new string[] { "Put on pegasus : [LMB]" };
        });

        // The price is read from config once, at registration.
        Items.RegisterShopItem(Item, null, null, null, Plugin.C.BagPrice.Value);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        PlayerControllerB p = playerHeldBy;
        if (!buttonDown || !IsOwner || p == null || p != Pegasus.Local)
        {
            return;
        }

        Pegasus pegasus = Nearest(p);
        if (pegasus == null)
        {
            Hud.Say("There's no pegasus close enough");
            return;
        }

        // The wild check comes before the bag count, so a wild pegasus always gets the "tame it
        // first" message.
        if (pegasus.Data.Wild)
        {
            Hud.Say("You need to tame it first");
            return;
        }

        // eight is the most one can carry : the bag stays in your hand
        // and you're told why at once
        if (pegasus.Data.Bags >= 8)
        {
            Hud.Say("It can't carry any more saddlebags");
            return;
        }

        Use("fit", pegasus);
    }
}

internal class Carrot : Goods
{
    internal static Item Item;

    internal const float Tall = 0.36f;

    protected override Shape Looks => Shape.Carrot;

    internal static void Register()
    {
        Item = Make<Carrot>("Carrot", Shape.Carrot, Tall, new Vector3(0.14f, Tall, 0.14f), i =>
        {
            i.itemName = "Carrot";
            i.weight = 1f;
            i.toolTips = new string[] { "Feed to pegasus : [LMB]" };
        });

        Items.RegisterShopItem(Item, null, null, null, Plugin.C.CarrotPrice.Value);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        PlayerControllerB p = playerHeldBy;
        if (!buttonDown || !IsOwner || p == null || p != Pegasus.Local)
        {
            return;
        }

        Pegasus pegasus = Nearest(p);
        if (pegasus == null)
        {
            Hud.Say("There's no pegasus close enough");
            return;
        }

        // a tame one that isn't hungry refuses it - the carrot stays in
        // your hand
        if (!pegasus.Data.Wild && pegasus.Data.Food >= 0.995f)
        {
            Hud.Say("It isn't hungry");
            return;
        }

        Use("feed", pegasus);
    }
}
