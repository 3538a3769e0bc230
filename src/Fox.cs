using GameNetcodeStuff;

namespace PegasusMod;

// The kidnapper fox, which can drag a rider off its pegasus.
internal static class Fox
{
    // Whether any kidnapper fox has its tongue round this player and is dragging them off.
    internal static bool Has(PlayerControllerB p)
    {
        foreach (var f in UnityEngine.Object.FindObjectsOfType<BushWolfEnemy>())
            if (f.dragging && f.draggingPlayer == p) return true;
        return false;
    }
}
