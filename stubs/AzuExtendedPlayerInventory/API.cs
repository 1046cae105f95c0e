// Stand-in for the API of the optional extended-inventory mod (AzuExtendedPlayerInventory), which
// is not installed here: it says so and adds no slot.
using System;

namespace AzuExtendedPlayerInventory
{
    public static class API
    {
        public static bool IsLoaded() => false;
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid, int index = -1) => false;
        public static bool RemoveSlot(string slotName) => false;
    }
}
