using HarmonyLib;

namespace HangThatBasket
{
    // When furniture (re)spawns, re-apply the saved colours once it has
    // settled. Only postfixed, never replaced, so the game still sets up the
    // object however it normally would. Anything we get wrong is caught and
    // ignored, so a failure here can only mean no recolour, never a broken
    // placement.
    [HarmonyPatch(typeof(FurnitureLocation), nameof(FurnitureLocation.SpawnObject))]
    internal static class FurnitureSpawnPatch
    {
        private static void Postfix(FurnitureLocation __instance)
        {
            // Every exception is swallowed so nothing escapes into the game's SpawnObject.
            try
            {
                FurnitureColours.Queue(__instance);
                // Interactables that came with this furniture are queued here as well.
                var interactables = __instance.spawnedInteractables;
                if (interactables != null)
                    for (int i = 0; i < interactables.Count; i++)
                        ItemColours.Queue(interactables[i]);
            }
            catch { }
        }
    }

    // Items spawned on their own, outside furniture, go through this.
    [HarmonyPatch(typeof(Interactable), nameof(Interactable.SpawnObject))]
    internal static class ItemSpawnPatch
    {
        private static void Postfix(Interactable __instance)
        {
            // Same rule: a failure only means no recolour.
            try { ItemColours.Queue(__instance); }
            catch { }
        }
    }
}
