using System;
using System.Reflection;
using HarmonyLib;

namespace Companions
{
    // Binds vanilla InventoryGui.CanDropDragOntoItem to a grid that has no drop check yet,
    // so items can be dragged onto the companion grid the way they can onto vanilla grids.
    internal static class GridFix
    {
        private static MethodInfo _canDrop;
        private static bool _logged;

        internal static void EnsureCanDrop(InventoryGrid grid)
        {
            // An existing check is never replaced, so each grid is bound at most once.
            if (grid == null || grid.CanDropDragOntoItem != null)
            {
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                return;
            }
            if (_canDrop == null)
            {
                _canDrop = typeof(InventoryGui).GetMethod("CanDropDragOntoItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // A failed lookup stays null, so later calls retry it.
            if (_canDrop == null)
            {
                return;
            }
            // Binds to this InventoryGui instance; CreateDelegate throws if the method's signature
            // does not match.
            grid.CanDropDragOntoItem = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), gui, _canDrop);
            if (!_logged)
            {
                _logged = true;
                CompanionsPlugin.Log?.LogInfo("[GridFix] Bound vanilla InventoryGui.CanDropDragOntoItem to the companion grid.");
            }
        }
    }
}
