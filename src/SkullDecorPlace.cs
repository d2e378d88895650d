/*
 * Handles the radial block-shape menu for the skull decoration items. Commands 40, 41 and 42
 * replace the stack in the named belt slot with necroSkull, the center decoration or the back
 * decoration, keeping the count. Every other command index goes to the game's own shape handler.
 * IsDecor checks that the slot still holds one of the two decoration items when a command arrives.
 */
using UnityEngine;

namespace NecromancerTome
{
    // череп-декорация (центр или назад) и ее колесо формы блока:
    // 40 - выход из режима декорации (обратно necroSkull), 41 - центр, 42 - назад;
    // предмет меняется в слоте пояса, который назван в контексте колеса.
    public static class SkullDecorPlace
    {
        public const string SkullItem = "necroSkull";
        public const string CenterItem = "necroSkullDecorCenter";
        public const string BackItem = "necroSkullDecorBack";

        public static bool IsDecor(ItemClass _item)
        {
            return _item != null && (_item.Name == CenterItem || _item.Name == BackItem);
        }

        public static void OnBlockMenu(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            string itemName = _commandIndex == 40 ? SkullItem : _commandIndex == 41 ? CenterItem : _commandIndex == 42 ? BackItem : null;
            if (itemName == null)
            {
                // остальное - обычные формы блока, их разбирает игра
                XUiC_Radial.handleBlockShapeCommand(_sender, _commandIndex, _context);
                return;
            }

            EntityPlayerLocal player = _sender.xui?.playerUI?.entityPlayer;
            XUiC_Radial.RadialContextHoldingSlotIndex slot = _context as XUiC_Radial.RadialContextHoldingSlotIndex;
            if (player == null || slot == null)
                return;
            ItemStack stack = player.inventory.GetItem(slot.ItemSlotIndex);
            // The slot is read again when the command arrives, because it may no longer hold a
            // decoration. A plain necroSkull is refused here too, since IsDecor accepts only the
            // center and back items.
            if (stack == null || stack.IsEmpty() || !IsDecor(stack.itemValue.ItemClass))
            {
                Debug.Log("[NecromancerTome] SkullDecorPlace: в слоте " + slot.ItemSlotIndex + " уже не череп-декорация");
                return;
            }
            ItemValue value = ItemClass.GetItem(itemName, false);
            if (value == null || value.IsEmpty())
            {
                Debug.LogWarning("[NecromancerTome] SkullDecorPlace: нет предмета " + itemName);
                return;
            }
            // A new stack built from a fresh ItemValue replaces the old one, so only the item type
            // and count carry over. For example, 5 center decorations given command 42 become 5
            // back decorations.
            player.inventory.SetItem(slot.ItemSlotIndex, new ItemStack(value, stack.count));
            Debug.Log("[NecromancerTome] SkullDecorPlace: слот " + slot.ItemSlotIndex + " - " + stack.itemValue.ItemClass.Name + " -> " + itemName + " x" + stack.count);
        }
    }
}
