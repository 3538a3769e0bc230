/*
 * A shop item that can carry one pegasus. Register builds the prefab, collider, scan node and
 * audio in code and registers it with LethalLib, and Borrow later copies an icon and sounds from
 * the game's own items. When a jar spawns, the host settles what is inside in Decide, while
 * clients poll with Ask until Peg is no longer zero. Set caches the name, coat and bag count, and
 * Show refreshes the scan text and the tiny pony model. Using the jar asks the host either to open
 * it or to close it around the nearest tame pegasus.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod;

/// <summary>A jar that holds one pegasus, or nothing</summary>
internal class Jar : GrabbableObject
{
    /// <summary>
    /// Created by Register. Borrow writes onto it, so Register has to run first.
    /// </summary>
    internal static Item Item;
    /// <summary>
    /// Distance in world units within which a pegasus can be caught.
    /// </summary>
    internal const float Reach = 6f;
    /// <summary>
    /// Jar height, shared by the collider, its center and the scan node.
    /// </summary>
    internal const float Tall = 0.42f;

    /// <summary>0 not decided yet, -1 empty. The host decides</summary>
    internal int Peg;
    /// <summary>The pegasus let out of this jar, kept in the save</summary>
    internal int HomeOf;
    /// <summary>
    /// pegName, coat and bags are filled by Set and read by Show. They stay null or 0 while the jar
    /// is empty.
    /// </summary>
    private string pegName;
    private int coat;
    private int bags;
    /// <summary>
    /// The miniature pegasus shown inside. Show creates it when the jar is full and destroys it
    /// when it is empty.
    /// </summary>
    private GameObject tiny;

    internal static void Register()
    {
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("Pegasus_Jar");
        // NameToLayer gives -1 for an unknown layer, so the prefab then keeps its default layer.
        int props = LayerMask.NameToLayer("Props");
        if (props >= 0)
        {
            prefab.layer = props;
        }

        prefab.tag = "PhysicsProp";
        BoxCollider col = prefab.AddComponent<BoxCollider>();
        // A center at half height puts the box between y 0 and 0.42, resting on the pivot.
        col.center = new Vector3(0, Tall / 2, 0);
        col.size = new Vector3(0.315f, Tall, 0.315f);

        // Runs after the layer is chosen, because the model is built on prefab.layer.
        MeshRenderer mr = Model.BuildJar(prefab.transform, Tall, prefab.layer);

        GameObject scan = new GameObject("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        scan.transform.localPosition = new Vector3(0, Tall / 2, 0);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0)
        {
            scan.layer = scanLayer;
        }

        // This trigger is the collider the scanner hits. It is shown from 1 to 20 units away.
        BoxCollider trigger = scan.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = Vector3.one * 0.5f;
        ScanNodeProperties sc = scan.AddComponent<ScanNodeProperties>();
        sc.headerText = "Jar";
        sc.subText = "";
        sc.nodeType = 0;
        sc.minRange = 1;
        sc.maxRange = 20;
        sc.requiresLineOfSight = true;

        AudioSource bump = prefab.AddComponent<AudioSource>();
        bump.playOnAwake = false;
        bump.spatialBlend = 1f;
        bump.rolloffMode = AudioRolloffMode.Linear;
        bump.maxDistance = 20f;

        Item = ScriptableObject.CreateInstance<Item>();
        Item.name = "Pegasus_JarItem";
        Item.itemName = "Pegasus jar";
        Item.spawnPrefab = prefab;
        Item.weight = 1.02f;
        Item.isScrap = false;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.itemSpawnsOnGround = true;
        // Lets the single int from GetItemDataToSave be stored with the item.
        Item.saveItemVariable = true;
        Item.syncUseFunction = false;
        Item.requiresBattery = false;
        Item.positionOffset = new Vector3(0.02f, 0.1f, -0.12f);
        Item.rotationOffset = new Vector3(0, 90, -90);
        Item.restingRotation = Vector3.zero;
        Item.verticalOffset = 0f;
        Item.toolTips = ["Open / catch : [LMB]"];
        Item.meshVariants = [];
        Item.materialVariants = [];
        Item.clinkAudios = [];
        Item.spawnPositionTypes = [];

        Jar comp = prefab.AddComponent<Jar>();
        comp.grabbable = true;
        comp.grabbableToEnemies = false;
        comp.itemProperties = Item;
        comp.mainObjectRenderer = mr;

        prefab.AddComponent<Findable>();
        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        // The price is read from config once, at registration.
        Items.RegisterShopItem(Item, price: Plugin.C.JarPrice.Value);
    }

    internal static void Borrow()
    {
        // The null-conditionals let this return quietly when no item list exists yet.
        List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
        // Prefers the pickle jar. Failing that, it takes the first item that has any icon.
        Item src = all?.FirstOrDefault(i => i != null && i.itemName == "Jar of pickles")
            ?? all?.FirstOrDefault(i => i != null && i.itemIcon != null);
        if (src == null)
        {
            return;
        }

        // Only the jar takes the icon, but all three items take its sounds.
        Item.itemIcon = src.itemIcon;
        foreach (Item it in new[] { Item, Saddlebag.Item, Carrot.Item })
        {
            it.pocketSFX = src.pocketSFX;
            it.throwSFX = src.throwSFX;
            it.grabSFX = src.grabSFX;
            it.dropSFX = src.dropSFX;
        }

        // When the fish or the duck exists, the saddlebag and carrot get their softer grab and
        // drop sounds. This overrides the sounds set just above, and the jar keeps the pickle-jar
        // ones.
        Item soft = all.FirstOrDefault(i => i != null && i.itemName == "Plastic fish")
            ?? all.FirstOrDefault(i => i != null && i.itemName == "Rubber Ducky");
        if (soft != null)
        {
            foreach (Item it in new[] { Saddlebag.Item, Carrot.Item })
            {
                it.grabSFX = soft.grabSFX;
                it.dropSFX = soft.dropSFX;
            }
        }
    }

    public override void Start()
    {
        base.Start();
        Model.PaintJar(transform);
        // Shows whatever Peg holds right now, before the host has decided.
        Show();
        StartCoroutine(Net.IsHost ? Decide() : Ask());
    }

    private IEnumerator Decide()
    {
        // Peg is read only after this wait, so a value loaded from the save during that second is
        // the one that gets checked.
        yield return new WaitForSeconds(1f);
        if (Peg > 0)
        {
            Jar dup = Object.FindObjectsOfType<Jar>().FirstOrDefault(j => j != this && j.Peg == Peg);
            // Stops one pegasus being in two places. If two jars both claim id 5, the first to run
            // sees the other and empties itself (-1). The second then sees -1 and keeps id 5.
            if (Pegasus.All.Any(p => p.Data?.Id == Peg) || dup != null)
            {
                Plugin.Log.LogWarning($"{Store.Get(Peg).Name} is already somewhere else, so this jar is empty");
                Peg = -1;
            }
        }
        if (Peg > 0)
        {
            // it's in this jar now. It's not following anyone anymore ^^;
            PegData carried = Store.Get(Peg);
            carried.Stays = carried.Kept = false;
        }

        if (Peg == 0)
        {
            // 0 means a fresh jar. With FullJars on, Store.New makes a new pegasus for it;
            // otherwise the jar is empty.
            Set(Plugin.C.FullJars.Value ? Store.New().Id : -1, null);
        }
        else
        {
            Set(Peg, null);
        }
        // Sends the result, so clients' Ask loops stop once their Peg is no longer 0.
        Net.SendJar(this);
    }

    /// <summary>A client asks. The host decides</summary>
    private IEnumerator Ask()
    {
        // keeps asking until the host has answered
        while (Peg == 0)
        {
            yield return new WaitForSeconds(1.5f);
            // Checked again after the wait, since the answer may have come in during it. The
            // action needs a spawned NetworkObjectId.
            if (Peg == 0 && IsSpawned)
            {
                Net.Act("askjar", NetworkObjectId, 0);
            }
        }
    }

    internal void Set(int peg, PegData data)
    {
        Peg = peg;
        // Only the host reads Store. A client passing null data gets no name and coat 0, so its
        // scan header falls back to "Pegasus".
        if (peg > 0 && data == null && Net.IsHost)
        {
            data = Store.Get(peg);
        }
        pegName = peg > 0 ? data?.Name : null;
        coat = peg > 0 && data != null ? data.Coat : 0;
        bags = peg > 0 && data != null ? data.Bags : 0;
        Show();
    }

    private void Show()
    {
        ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
        if (scan != null)
        {
            scan.headerText = Peg > 0 ? pegName ?? "Pegasus" : "Jar";
            scan.subText = Peg > 0 ? "In its jar" : "Empty";
        }

        // There are three cases. A full jar without a model builds one at scale 0.0504, lifted
        // 0.126. An empty jar with a model destroys it. A full jar with a model only recolors it.
        if (Peg > 0 && tiny == null)
        {
            PegAnim anim = Model.Build(transform, 0.0504f, gameObject.layer, coat);
            anim.transform.localPosition = new Vector3(0, 0.126f, 0);
            anim.Play("hover", 1.3f, 0f);
            tiny = anim.gameObject;
        }
        else if (Peg <= 0 && tiny != null)
        {
            Destroy(tiny);
            tiny = null;
        }
        else if (tiny != null)
        {
            tiny.GetComponent<PegAnim>().SetCoat(coat);
        }
        if (tiny != null)
        {
            tiny.GetComponent<PegAnim>().SetBags(bags);
            if (mainObjectRenderer != null)
            {
                // Matches the jar's current visibility, so a pony doesn't appear for a jar whose
                // meshes are hidden.
                ShowTiny(mainObjectRenderer.enabled);
            }
        }
    }

    // the tiny pony lives under the jar, so hiding the jar has to hide it as well
    public override void EnableItemMeshes(bool enable)
    {
        base.EnableItemMeshes(enable);
        ShowTiny(enable);
    }

    // every renderer under it, inactive ones too
    private void ShowTiny(bool show)
    {
        if (tiny == null)
        {
            return;
        }
        foreach (Renderer r in tiny.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = show;
        }
    }

    // outside, landed
    internal static bool CanOpen(PlayerControllerB p)
    {
        // Also requires a living player, outside the ship room, not riding anything.
        return StartOfRound.Instance.shipHasLanded
            && !StartOfRound.Instance.shipIsLeaving
            && !p.isInsideFactory
            && !p.isInHangarShipRoom
            && !p.isPlayerDead
            && Pegasus.RiddenBy(p) == null;
    }

    // top of the screen, and tells the host
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        PlayerControllerB p = playerHeldBy;
        // Acts only on the press itself, and only for the local player who owns and holds the jar.
        if (!buttonDown || !IsOwner || p == null || p != Pegasus.Local)
        {
            return;
        }
        if (Pegasus.RiddenBy(p) != null)
        {
            Hud.Say("Get off first");
            return;
        }
        if (Peg > 0)
        {
            if (!CanOpen(p))
            {
                Hud.Say("You can only open it outdoors, on a moon");
                return;
            }
            // The host does the actual opening. Locally the jar is dropped right away.
            Net.Act("open", NetworkObjectId, 0);
            if (p.currentlyHeldObjectServer == this)
            {
                // drops the jar
                p.DiscardHeldObject();
            }
            return;
        }
        // Picks the nearest pegasus within Reach that is known, has data, is alive and not dying,
        // and has no rider (Rider < 0).
        Pegasus nearby = Pegasus.All
            .Where(x => x.Known && x.Data != null && !x.Dead && !x.Dying && x.Rider < 0
                && Vector3.Distance(x.transform.position, p.transform.position) < Reach)
            .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
            .FirstOrDefault();
        if (nearby == null)
        {
            Hud.Say("There's no pegasus close enough");
            return;
        }
        if (nearby.Data.Wild)
        {
            Hud.Say("You need to tame it first");
            return;
        }
        if (nearby.Bagged.Count > 0)
        {
            Hud.Say("Empty its saddlebags first");
            return;
        }
        // Sends the pegasus Id so the host knows which one to put in the jar.
        Net.Act("close", NetworkObjectId, nearby.Id);
    }

    public override int GetItemDataToSave()
    {
        // A full jar saves its pegasus id. An empty jar whose released pegasus still exists saves
        // -(HomeOf+1), for example HomeOf 7 becomes -8. The +1 keeps that value below -1, the
        // plain empty marker.
        if (Peg <= 0 && HomeOf > 0 && Store.All.ContainsKey(HomeOf))
        {
            return -(HomeOf + 1);
        }
        return Peg;
    }

    public override void LoadItemSaveData(int saveData)
    {
        // Reverses the encoding: -8 gives Peg -1 and HomeOf 7. A saved 0 or -1 comes back as is
        // with HomeOf 0, and 0 lets Decide treat the jar as new.
        Peg = saveData < -1 ? -1 : saveData;
        HomeOf = saveData < -1 ? -saveData - 1 : 0;
    }
}
