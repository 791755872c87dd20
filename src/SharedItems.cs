namespace HangThatBasket
{
    internal sealed partial class FurnitureTarget
    {
        // Items that share this furniture's colours would take on its new ones. Each that has no
        // colours of its own keeps the look it shows now as its saved key, and from then on
        // ItemColours keeps it.
        private void PinSharedItems(NewRoom room)
        {
            var items = Loc.spawnedInteractables;
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                Interactable it = items[i];
                if (it?.preset == null || !it.preset.shareColoursWithFurniture || ItemColours.Ours(it)) continue;
                // Null when the item's look can't be read; it is then left to share.
                Toolbox.MaterialKey look = ItemColours.Current(it);
                if (look == null) continue;
                it.mk = look;
                Plugin.Debug($"[Recolour] pinned {Plugin.CleanName(it.preset)} in {Plugin.CleanName(room)} to the colours it shows");
            }
        }
    }
}
