using GameNetcodeStuff;

namespace PegasusMod;

// The kidnapper fox: whether it has its tongue round a player and is dragging them off.
internal static class Fox
{
    internal static bool Has(PlayerControllerB p)
    {
        foreach (var f in UnityEngine.Object.FindObjectsOfType<BushWolfEnemy>())
            if (f.dragging && f.draggingPlayer == p) return true;
        return false;
    }
}
